using System.Collections.Generic;

namespace PELDATIX
{
    /// <summary>
    /// 61903板卡: opened once per board number and shared by every task on it, with its line
    /// reservations, port configuration words and figures.
    /// </summary>
    internal sealed class PELDATIXDevice
    {
        /// <summary>
        /// Card type passed to UD_Register_Card.
        /// </summary>
        private const ushort CardType = 61903;

        private static readonly Dictionary<ushort, PELDATIXDevice> _instances = new Dictionary<ushort, PELDATIXDevice>();

        private PELDATIXDevice(ushort cardId)
        {
            CardID = cardId;
        }

        /// <summary>
        /// Returns the board's shared instance, opening it on first use; null when the driver
        /// refuses the board.
        /// </summary>
        public static PELDATIXDevice GetInstance(ushort boardNum)
        {
            lock (_instances)
            {
                if (!_instances.TryGetValue(boardNum, out var device))
                {
                    short cardId = USB61903Import.UD_Register_Card(CardType, boardNum);
                    if (cardId < 0)
                        return null;
                    device = new PELDATIXDevice((ushort)cardId);
                    _instances.Add(boardNum, device);
                }
                return device;
            }
        }

        /// <summary>
        /// 驱动返回的卡号
        /// </summary>
        public ushort CardID { get; }

        /// <summary>
        /// DI线占用标志
        /// </summary>
        public bool[] DILineReserved { get; } = new bool[8];

        /// <summary>
        /// DO线占用标志
        /// </summary>
        public bool[] DOLineReserved { get; } = new bool[4];

        /// <summary>
        /// 端口1、端口2配置字
        /// </summary>
        public ushort wPart1Cfg;
        public ushort wPart2Cfg;

        /// <summary>
        /// AO被任务占用
        /// </summary>
        public bool AOReserved { get; set; }

        /// <summary>
        /// 板卡时钟 40 MHz
        /// </summary>
        public double BoardClkRate { get; } = 40e6;

        /// <summary>
        /// AO block sizes with and without double buffering, in samples.
        /// </summary>
        public uint AODBFBlockSize { get; } = 512;
        public uint AONDBFBlockSize { get; } = 512;

        public int AOChannelCount { get; } = 2;

        public double MaxUpdateRateSingleChannel { get; } = 1e6;

        /// <summary>
        /// False: the channels share the single-channel update rate.
        /// </summary>
        public bool IsAOSync { get; } = false;
    }
}
