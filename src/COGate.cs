namespace PELDATIX
{
    /// <summary>
    /// 控制Gate
    /// </summary>
    public sealed class COGate
    {
        /// <summary>
        /// Defaults: internal, high-active gate, which Start opens by software.
        /// </summary>
        internal COGate()
        {
            Polarity    = COPolarity.HighActive;
            Source      = COGateSource.Internal;
        }

        /// <summary>
        /// Gate信号极性
        /// </summary>
        public COPolarity Polarity { set; get; }

        /// <summary>
        /// Gate信号源类型
        /// </summary>
        public COGateSource Source { set; get; }
    }
}
