/*
 * Declares the native USB61903 entry points through P/Invoke, each returning a short status.
 * UD_Register_Card turns a board number into the card number that every other call takes. The
 * UD_GPTC calls set up, control and read the general-purpose counters. The UD_AO calls configure
 * analog output, choose double buffering, start a continuous multi-channel write, check or clear
 * it, move buffer halves, and set one channel's voltage.
 */
using System.Runtime.InteropServices;

namespace PELDATIX
{
    /// <summary>
    /// 61903驱动接口. Every call returns the driver's status: negative on failure.
    /// </summary>
    internal static class USB61903Import
    {
        private const string DllName = "USB61903";

        /// <summary>
        /// A negative result means the board is refused; PELDATIXDevice.GetInstance then returns
        /// null.
        /// </summary>
        [DllImport(DllName)]
        public static extern short UD_Register_Card(ushort cardType, ushort boardNum);

        [DllImport(DllName)]
        public static extern short UD_DIO_1902_Config(ushort cardNumber, ushort part1Cfg, ushort part2Cfg);

        /// <summary>
        /// mode takes a counter mode code such as a COMode or MeasureType value.
        /// </summary>
        [DllImport(DllName)]
        public static extern short UD_GPTC_Setup_N(ushort cardNumber, ushort counter, ushort mode, ushort srcCtrl, ushort polarity, uint lReg1, uint lReg2, uint pulseCount);

        /// <summary>
        /// paramId 0: software gate, 1: direction, 2: enable.
        /// </summary>
        [DllImport(DllName)]
        public static extern short UD_GPTC_Control(ushort cardNumber, ushort counter, ushort paramId, ushort value);

        [DllImport(DllName)]
        public static extern short UD_GPTC_Read(ushort cardNumber, ushort counter, out uint value);

        [DllImport(DllName)]
        public static extern short UD_AO_1902_Config(ushort cardNumber, ushort trigMode, ushort config, uint reTriggerCount, uint trigDelay, uint wrapTimer);

        /// <summary>
        /// With default marshalling, each bool is passed as a 4-byte Win32 BOOL.
        /// </summary>
        [DllImport(DllName)]
        public static extern short UD_AO_AsyncDblBufferMode(ushort cardNumber, bool enable, bool retrigger);

        [DllImport(DllName)]
        public static extern short UD_AO_ContWriteMultiChannels(ushort cardNumber, ushort numChans, ushort[] chans, short[] buffer, uint writeCount, uint iterations, uint scanInterval, ushort definite, ushort syncMode);

        /// <summary>
        /// Reports through out parameters whether the asynchronous output has stopped and how many
        /// samples it has accessed.
        /// </summary>
        [DllImport(DllName)]
        public static extern short UD_AO_AsyncCheck(ushort cardNumber, out byte stopped, out uint accessCount);

        [DllImport(DllName)]
        public static extern short UD_AO_AsyncClear(ushort cardNumber, out uint accessCount, ushort stopMode);

        [DllImport(DllName)]
        public static extern short UD_AO_AsyncDblBufferHalfReady(ushort cardNumber, out byte halfReady);

        /// <summary>
        /// half selects which half of the double buffer receives the block of ushort codes.
        /// </summary>
        [DllImport(DllName)]
        public static extern short UD_AO_AsyncDblBufferTransfer(ushort cardNumber, ushort half, ushort[] buffer);

        [DllImport(DllName)]
        public static extern short UD_AO_VWriteChannel(ushort cardNumber, ushort channel, double volts);
    }
}
