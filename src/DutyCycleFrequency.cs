namespace PELDATIX
{
    /// <summary>
    /// 设置脉冲输出任务的占空比和频率
    /// </summary>
    public sealed class DutyCycleFrequency
    {
        /// <summary>
        /// Defaults: 50 percent duty cycle at 1000 Hz. Duty cycle must stay strictly between 0 and
        /// 1, and frequency must be above 0.
        /// </summary>
        internal DutyCycleFrequency()
        {
            DutyCycle = 0.5;
            Frequency = 1000;
        }

        /// <summary>
        /// 占空比
        /// </summary>
        public double DutyCycle { set; get; }

        /// <summary>
        /// 频率
        /// </summary>
        public double Frequency { set; get; }
    }
}
