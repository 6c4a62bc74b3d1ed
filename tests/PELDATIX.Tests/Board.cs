/*
 * Gives the tests direct access to the USB61903 library's Sim entry points, which report a
 * channel's AO voltage and position and a counter's setup. It also provides assertion helpers that
 * match a JYDriverException by the error kind at the start of its Message, or by an exact "Error
 * code N" message.
 */
using System;
using System.Runtime.InteropServices;
using PELDATIX;
using Xunit;

namespace PELDATIX.Tests
{
    /// <summary>
    /// What the stand-in board (stubs/USB61903.c) shows of itself, and the checks on the errors
    /// the library throws.
    /// </summary>
    internal static class Board
    {
        [DllImport("USB61903")]
        public static extern double USB61903Sim_AOVoltage(ushort card, ushort channel, out uint position);

        [DllImport("USB61903")]
        public static extern short USB61903Sim_GPTCSetup(ushort card, ushort counter, out ushort mode, out uint lReg1, out uint lReg2, out uint pulseCount);

        public static void Throws(JYDriverExceptionPublic kind, Action action)
        {
            var e = Assert.Throws<JYDriverException>(action);
            // Both JYDriverExceptionPublic constructors start the Message with the kind's name.
            Assert.StartsWith(kind.ToString(), e.Message);
        }

        public static void ThrowsCode(int code, Action action)
        {
            var e = Assert.Throws<JYDriverException>(action);
            // The exact match holds only for the code constructor that takes no extra text.
            Assert.Equal("Error code " + code, e.Message);
        }
    }
}
