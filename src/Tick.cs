namespace PELDATIX
{
    /// <summary>
    /// 设置输出脉冲时钟信号有多少个时钟周期
    /// </summary>
    public sealed class Tick
    {
        /// <summary>
        /// Default is 40000 ticks per level. Values are truncated to whole ticks and must be above
        /// 0.
        /// </summary>
        internal Tick()
        {
            High = 40000;
            Low  = 40000;
        }

        /// <summary>
        /// 脉冲高电平持续的时钟周期个数
        /// </summary>
        public double High { set; get; }

        /// <summary>
        /// 脉冲低电平持续的时钟周期个数
        /// </summary>
        public double Low { set; get; }
    }
}
