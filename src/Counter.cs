/*
 * Holds the counting settings for the counter input task. These are the clock source and edge, the
 * gate source and polarity, the count direction and its polarity, and the starting count. The task
 * turns them into mode and polarity bits only in ConfigCI during Start, so changes made while it
 * runs apply on the next start.
 */
namespace PELDATIX
{
    /// <summary>
    /// 计数器任务类
    /// </summary>
    public sealed class Counter
    {
        /// <summary>
        /// The defaults give an up-counter that starts at zero, with internal clock and gate, a
        /// rising edge and high-active signals. Measure mode also passes InitialCount to the
        /// hardware.
        /// </summary>
        internal Counter()
        {
            InitialCount    = 0;
            ClockSource     = CIClockSource.Internal;
            ClockEdge       = CIClockEdge.Rising;

            GateSource      = CIGateSource.Internal;
            GatePolarity    = CIPolarity.HighActive;

            CountDirection  = CountDirection.Up;
            DirectionPolarity = CIPolarity.HighActive;
        }

        /// <summary>
        /// 时钟信号触发边沿
        /// </summary>
        public CIClockEdge ClockEdge { set; get; }

        /// <summary>
        /// 时钟信号源
        /// </summary>
        public CIClockSource ClockSource { set; get; }

        /// <summary>
        /// 计数方向
        /// </summary>
        public CountDirection CountDirection { set; get; }
        /// <summary>
        /// 计数方向信号极性（当计数方向使用外部CIAUX信号时有效）
        /// </summary>
        public CIPolarity DirectionPolarity { set; get; }
        /// <summary>
        /// 计数器gate信号极性
        /// </summary>
        public CIPolarity GatePolarity { set; get; }
        /// <summary>
        /// 计数器gate源类型
        /// </summary>
        public CIGateSource GateSource { set; get; }
        /// <summary>
        /// 初始计数值
        /// </summary>
        public uint InitialCount { set; get; }
    }
}
