/*
 * Wraps an AD channel number, which the private setter fixes at construction.
 */
using System;
using PELDATIX;

namespace PELDATIX
{
    public sealed class AIChannel
    {
        /// <summary>
        /// AD channel number.
        /// </summary>
        public Int32 ChannelID { get; private set; }

        /// <summary>
        /// Accepts any int without a range check.
        /// </summary>
        public AIChannel(int channelId)
        {
            this.ChannelID = channelId;
        }
    }
}
