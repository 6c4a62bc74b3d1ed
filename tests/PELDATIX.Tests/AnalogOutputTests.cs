/*
 * Exercises PELDATIXAOTask against board 0 and reads the outputs back through Board. The helpers
 * build voltage ramps and convert them to signed 16-bit codes. They also reshape arrays into
 * one-column 2-D arrays and pin arrays for the IntPtr overloads, so that every WriteData and
 * WriteRawData form is covered. The tests cover channel bookkeeping, single-point output, finite
 * runs, regenerated and streamed continuous output, refused settings, and AO reservation across
 * tasks.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using PELDATIX;
using Xunit;

namespace PELDATIX.Tests
{
    public class AnalogOutputTests
    {
        /// <summary>
        /// The 20 V span divided over 65536 codes is about 0.305 mV per code, so 0.002 V allows
        /// roughly six codes of error.
        /// </summary>
        private const double Margin = 0.002; // a few codes of 0.3 mV

        private static PELDATIXAOTask Channel0Task(AOMode mode)
        {
            var ao = new PELDATIXAOTask(0) { Mode = mode, UpdateRate = 100000 };
            ao.AddChannel(0, -10, 10);
            return ao;
        }

        private static double[] Ramp(double from, double to, int samples)
        {
            // Dividing by samples - 1 makes the last element equal to; for example, Ramp(0, 1, 3)
            // gives 0, 0.5 and 1. With one sample the division becomes 0.0/0, which yields NaN.
            return Enumerable.Range(0, samples).Select(i => from + (to - from) * i / (samples - 1)).ToArray();
        }

        private static short[] Codes(double[] volts)
        {
            // Maps -10..10 V onto 0..65535, truncating, and then shifts by -32768. So -10 V
            // becomes -32768, 0 V becomes 32767 - 32768 = -1, and 10 V becomes 32767.
            return volts.Select(v => (short)((ushort)((v + 10) / 20 * ushort.MaxValue) + short.MinValue)).ToArray();
        }

        private static T[,] Column<T>(T[] values)
        {
            var column = new T[values.Length, 1];
            // BlockCopy copies raw bytes, so n values fill the n-by-1 array row by row in their
            // original order.
            Buffer.BlockCopy(values, 0, column, 0, Buffer.ByteLength(values));
            return column;
        }

        private static void Pinned(Array values, Action<IntPtr> write)
        {
            // Pinning keeps the address valid while write reads from it, and the finally frees the
            // handle even if write throws.
            var handle = GCHandle.Alloc(values, GCHandleType.Pinned);
            try { write(handle.AddrOfPinnedObject()); }
            finally { handle.Free(); }
        }

        private static void AssertVolts(double expected, ushort channel)
        {
            Assert.InRange(Board.USB61903Sim_AOVoltage(0, channel, out _), expected - Margin, expected + Margin);
        }

        [Fact]
        public void ChannelsAreAddedAndRemovedWithinTheBoardsLimits()
        {
            var ao = new PELDATIXAOTask(0) { Mode = AOMode.Single };
            // Channel -1 adds every channel, 0 and 1 on this board; RemoveChannel(-1) later clears
            // them all.
            ao.AddChannel(-1, -10, 10);
            Assert.Equal(new[] { 0, 1 }, ao.Channels.Select(c => c.ChannelID));
            ao.RemoveChannel(0);
            Assert.Equal(new[] { 1 }, ao.Channels.Select(c => c.ChannelID));
            ao.RemoveChannel(-1);
            // The channels keep the order given, here 1 then 0.
            ao.AddChannel(new[] { 1, 0 }, -5, 5);
            Assert.Equal(new[] { 1, 0 }, ao.Channels.Select(c => c.ChannelID));

            // The test expects refusals for a limit beyond ±10 V, a minimum above the maximum,
            // channel 2, and an array that includes channel 2.
            Board.Throws(JYDriverExceptionPublic.ErrorParam, () => ao.AddChannel(0, -10.5, 10));
            Board.Throws(JYDriverExceptionPublic.ErrorParam, () => ao.AddChannel(0, 5, -5));
            Board.Throws(JYDriverExceptionPublic.ErrorParam, () => ao.AddChannel(2, -10, 10));
            Board.Throws(JYDriverExceptionPublic.ErrorParam, () => ao.AddChannel(new[] { 0, 2 }, -10, 10));
            ao.RemoveChannel(0);
            Board.Throws(JYDriverExceptionPublic.ErrorParam, () => ao.RemoveChannel(0));

            ao.Start();
            try
            {
                // Channel changes are refused while the task runs.
                Board.Throws(JYDriverExceptionPublic.IncorrectCallOrder, () => ao.AddChannel(0, -10, 10));
                Board.Throws(JYDriverExceptionPublic.IncorrectCallOrder, () => ao.RemoveChannel(-1));
            }
            finally
            {
                ao.Stop();
            }
        }

        [Fact]
        public void SinglePointsSetTheChannelsVoltages()
        {
            var ao = new PELDATIXAOTask(0) { Mode = AOMode.Single };
            ao.AddChannel(-1, -10, 10);
            try
            {
                // Takes one value per channel, in channel order.
                ao.WriteSinglePoint(new[] { 1.5, -2.5 });
                AssertVolts(1.5, 0);
                AssertVolts(-2.5, 1);
                // A single value for a two-channel task is refused.
                Board.Throws(JYDriverExceptionPublic.CannotCall, () => ao.WriteSinglePoint(1.0));
            }
            finally
            {
                ao.Stop();
            }

            ao.RemoveChannel(0);
            try
            {
                ao.WriteSinglePoint(7.25);
                AssertVolts(7.25, 1);
            }
            finally
            {
                ao.Stop();
            }

            Board.Throws(JYDriverExceptionPublic.CannotCall, () => Channel0Task(AOMode.Finite).WriteSinglePoint(1.0));
        }

        [Fact]
        public void EachFiniteWriteRunsToItsLastSample()
        {
            var ao = Channel0Task(AOMode.Finite);
            ao.SamplesToUpdate = 1000;
            var writes = new Action<double[]>[]
            {
                volts => ao.WriteData(volts),
                volts => ao.WriteData(Column(volts)),
                volts => Pinned(volts, buffer => ao.WriteData(buffer, volts.Length)),
                volts => ao.WriteRawData(Codes(volts)),
                volts => ao.WriteRawData(Column(Codes(volts))),
                volts => Pinned(Codes(volts), buffer => ao.WriteRawData(buffer, volts.Length)),
            };

            // Every run is a new one on the same task, so each wait must last until its own end.
            for (int run = 0; run < writes.Length; run++)
            {
                // Each run ends at a different voltage (1, 2 … 6 V), so a value left from the
                // previous run would fail AssertVolts.
                double last = run + 1;
                writes[run](Ramp(0, last, 1000));
                ao.Start();
                try
                {
                    Assert.True(ao.WaitUntilDone(2000));
                    Board.USB61903Sim_AOVoltage(0, 0, out uint played);
                    // The expected position is 1024, two whole 512-sample blocks, not the 1000
                    // samples written.
                    Assert.Equal(1024u, played);
                    AssertVolts(last, 0);
                }
                finally
                {
                    ao.Stop();
                }
            }
        }

        [Theory]
        [InlineData(1000)] // not whole 512-sample blocks: the writer thread cycles it
        [InlineData(1024)] // whole blocks: the board replays it
        public void ARegeneratedWaveformRepeats(int samples)
        {
            var ao = Channel0Task(AOMode.ContinuousWrapping);
            var wave = Ramp(-5, 5, samples);
            ao.WriteData(wave);
            ao.Start();
            try
            {
                // At 100 kHz a 1000-sample wave lasts 10 ms, so 300 ms covers about 30
                // repetitions.
                Thread.Sleep(300);
                for (int i = 0; i < 20; i++)
                {
                    double volts = Board.USB61903Sim_AOVoltage(0, 0, out uint position);
                    // position modulo samples picks the wave sample that should be on the output
                    // at that moment.
                    Assert.InRange(volts, wave[position % samples] - Margin, wave[position % samples] + Margin);
                    // A 7 ms spacing does not divide the 10 ms or 10.24 ms period, so the 20 reads
                    // land at varying phases.
                    Thread.Sleep(7);
                }
                // A regenerated wave cannot be rewritten while it plays.
                Board.Throws(JYDriverExceptionPublic.IncorrectCallOrder, () => ao.WriteData(wave));
            }
            finally
            {
                ao.Stop();
            }
        }

        [Fact]
        public void StreamedWritesWaitForRoomAndReachTheOutput()
        {
            var ao = Channel0Task(AOMode.ContinuousNoWrapping);
            ao.BufLenInSamples = 40960;
            ao.UpdateRate = 100000; // keeps the buffer length set before it
            // Leaves 10240 of the 40960 places free, too few for the next 40000 samples until the
            // writer thread moves data out.
            ao.WriteData(Enumerable.Repeat(1.0, 30720).ToArray());
            ao.Start();
            try
            {
                // The ring has room for this only once the writer thread moved a half to the board.
                ao.WriteData(Enumerable.Repeat(-2.0, 40000).ToArray(), 1000);
                // A second 40000 samples cannot find room within 50 ms.
                Board.Throws(JYDriverExceptionPublic.TimeOut, () => ao.WriteData(Enumerable.Repeat(3.0, 40000).ToArray(), 50));

                uint position;
                // Polls until the -2.0 V data reaches the output or the position passes 40000.
                while (Board.USB61903Sim_AOVoltage(0, 0, out position) > 0 && position < 40000)
                    Thread.Sleep(1);
                // The first -2.0 V sample follows the 30720 samples of 1.0 V, so the switch should
                // come soon after position 30720.
                Assert.InRange(position, 30720u, 34000u);
                AssertVolts(-2.0, 0);
            }
            finally
            {
                ao.Stop();
            }
        }

        [Fact]
        public void WritesAndRatesTheModeCannotPlayAreRefused()
        {
            Board.Throws(JYDriverExceptionPublic.CannotCall, () => Channel0Task(AOMode.Single).WriteData(new double[1024]));

            var finite = Channel0Task(AOMode.Finite);
            finite.SamplesToUpdate = 1000;
            // 999 rows do not match SamplesToUpdate of 1000.
            Board.Throws(JYDriverExceptionPublic.UserBufferError, () => finite.WriteRawData(new short[999, 1]));

            var streamed = Channel0Task(AOMode.ContinuousNoWrapping);
            streamed.WriteData(new double[20480]);
            Board.Throws(JYDriverExceptionPublic.UserBufferError, streamed.Start);

            var fast = new PELDATIXAOTask(0) { UpdateRate = 30000 };
            // 40e6 / 30000 = 1333.3 is truncated to a divisor of 1333, so the rate becomes about
            // 30007.5 Hz.
            Assert.Equal(40e6 / 1333, fast.UpdateRate);
            fast.AddChannel(-1, -10, 10);
            // Two channels at 800000 each need 1.6 MS/s, above the 1 MS/s they share; Start fails
            // with "Error code -1".
            fast.UpdateRate = 800000; // two channels share 1 MS/s
            fast.WriteData(new double[2048]);
            Board.ThrowsCode(JYErrorCode.ErrorParam, fast.Start);
        }

        [Fact]
        public void ASecondTaskCannotStartWhileTheBoardsOutputRuns()
        {
            var first = Channel0Task(AOMode.Single);
            var second = Channel0Task(AOMode.Single);
            first.Start();
            try
            {
                // AO is reserved per board, so the second task is refused until the first stops.
                Board.Throws(JYDriverExceptionPublic.HardwareResourceReserved, second.Start);
            }
            finally
            {
                first.Stop();
            }
            second.Start();
            second.Stop();
        }
    }
}
