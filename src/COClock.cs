namespace PELDATIX
{
    /// <summary>
    /// 计数器时钟设置
    /// </summary>
    public sealed class COClock
    {
        /// <summary>
        /// Defaults: internal clock, rising edge. Only Tick-type pulses work with an external
        /// clock.
        /// </summary>
        internal COClock()
        {
            Edge    = COSignalEdge.Rising;
            Source  = COClockSource.Internal;
        }

        /// <summary>
        /// 时钟有效边沿
        /// </summary>
        public COSignalEdge Edge { set; get;}

        /// <summary>
        /// 时钟源
        /// </summary>
        public COClockSource Source { set; get;} 
    }
}
