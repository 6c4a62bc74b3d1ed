/*
 * Holds the measurement settings for the counter input task: the measurement type, the clock
 * source and edge, and the external clock rate. When the clock is external, the task divides the
 * settled tick count by this rate.
 */
using System;

namespace PELDATIX
{
    /// <summary>
    /// 计数器测量任务类
    /// </summary>
    public sealed class Measure
    {
        internal Measure(
            MeasureType type         = MeasureType.SinglePeriodMSR, 
            CIClockEdge edge         = CIClockEdge.Rising, 
            CIClockSource source     = CIClockSource.Internal)
        {
            Type               = type;
            ClockEdge          = edge;
            ClockSource        = source;
            // The rate starts at 0, which ReadMeasure refuses while the clock is external. It must
            // be set before an external-clock measurement.
            ExternalClockRate  = 0;
        }

        /// <summary>
        /// 当计数时钟源选择为外部时钟时有效
        /// </summary>
        public CIClockEdge ClockEdge { set; get; }
        /// <summary>
        /// 计数时钟源
        /// </summary>
        public CIClockSource ClockSource { set; get; }
        /// <summary>
        ///当计数时钟源选择为外部时钟时有效，该时钟频率
        /// </summary>
        public double ExternalClockRate { set; get; }
        /// <summary>
        /// 测量方式
        /// </summary>
        public MeasureType Type { set; get; }
    }
}
