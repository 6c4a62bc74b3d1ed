namespace PELDATIX
{
    /// <summary>
    /// 设置脉冲输出任务的高低电平时间
    /// </summary>
    public sealed class Time
    {
        /// <summary>
        /// Times are in seconds, 0.0005 s each by default. Both must be above 0.
        /// </summary>
        internal Time()
        {
            PulseHighTime = 0.0005;
            PulseLowTime  = 0.0005;
        }

        /// <summary>
        /// 脉冲高时间
        /// </summary>
        public double PulseHighTime { set; get; }

        /// <summary>
        /// 脉冲低时间
        /// </summary>
        public double PulseLowTime { set; get; }
    }
}
