/*
 * Groups the settings for a counter output pulse: a timing form, an initial delay and a pulse
 * count. There are three timing forms: duty cycle with frequency, high and low times, and high and
 * low ticks. All three exist at once, and the output task reads only the one that Type selects.
 */
using System;

namespace PELDATIX
{
    /// <summary>
    /// 脉冲输出任务类
    /// </summary>
    public sealed class COPulse
    {
        internal COPulse(
            COPulseType type = COPulseType.HighLowTick,
            double initialDelay = 0,
            uint count = 0
            )
        {
            InitialDelay        = initialDelay;
            Type                = type;

            // Each timing object is created with its own defaults. Type can then be switched later
            // without also building the matching settings object.
            DutyCycleFrequency  = new DutyCycleFrequency();
            Time                = new Time();
            Tick                = new Tick();

            Count               = count;
        }

        /// <summary>
        /// 脉冲输出任务初始延迟时间
        /// </summary>
        public double InitialDelay { set; get; }
        
        /// <summary>
        /// 脉冲输出定义类型
        /// </summary>
        public COPulseType Type { set; get; }
        /// <summary>
        /// 设置脉冲输出任务的占空比和频率
        /// </summary>
        public DutyCycleFrequency DutyCycleFrequency { set; get; }
        /// <summary>
        /// 设置脉冲输出任务的高低电平时间
        /// </summary>
        public Time Time { set; get; }
        /// <summary>
        /// 设置输出脉冲时钟信号有多少个时钟周期
        /// </summary>
        public Tick Tick { set; get; }
        /// <summary>
        /// 脉冲输出任务中输出脉冲个数
        /// </summary>
        public uint Count { set; get; }
    }
}
