namespace PELDATIX
{
    /// <summary>
    /// AO Channel
    /// </summary>
    public sealed class AOChannel
    {
        /// <summary>
        /// Only code inside this library can create a channel. The range limits stay writable
        /// afterwards, and nothing here checks that low is below high.
        /// </summary>
        internal AOChannel(int channelId, double rangeLow, double rangeHigh)
        {
            ChannelID = channelId;
            RangeLow  = rangeLow;
            RangeHigh = rangeHigh;
        }

        /// <summary>
        /// 通道ID
        /// </summary>
        public int ChannelID { get; private set; }
        /// <summary>
        ///  电压下限
        /// </summary>
        public double RangeLow { set; get; }
        /// <summary>
        /// 电压上限
        /// </summary>
        public double RangeHigh { set; get; }  
    }
}
