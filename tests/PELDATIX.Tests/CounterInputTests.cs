/*
 * Tests PELDATIXCITask on board 0. The counter tests read the count twice around a sleep and
 * compare the rise with the elapsed time at the 40 MHz board clock or a 10 kHz pulse train from
 * counter 1. Counting down from a set initial count is checked separately. One test measures the
 * period of counter 1's default output. The last test covers reads in the wrong order or mode, a
 * bad measure clock, and counters that cannot be inputs.
 */
using System.Diagnostics;
using System.Threading;
using PELDATIX;
using Xunit;

namespace PELDATIX.Tests
{
    public class CounterInputTests
    {
        private static uint Read(PELDATIXCITask ci)
        {
            uint value = 0;
            ci.ReadCounter(ref value);
            return value;
        }

        /// <summary>
        /// How much the count rose between two reads about milliseconds apart, and the seconds
        /// that bracket both reads.
        /// </summary>
        private static (uint rise, double seconds) RiseDuring(PELDATIXCITask ci, int milliseconds)
        {
            var watch = Stopwatch.StartNew();
            uint first = Read(ci);
            Thread.Sleep(milliseconds);
            uint second = Read(ci);
            // uint subtraction wraps, so the rise stays correct if the count rolls over once
            // between the two reads.
            return (second - first, watch.Elapsed.TotalSeconds);
        }

        [Fact]
        public void CountingTheInternalClockRisesByTheTicksElapsed()
        {
            var ci = new PELDATIXCITask(0, 0);
            ci.Start();
            try
            {
                var (rise, seconds) = RiseDuring(ci, 50);
                // Both reads fall inside the stopwatch interval, so the ticks counted cannot
                // exceed it; 20 ms of slack covers the read delays. For example, 50 ms gives about
                // 2,000,000 ticks.
                Assert.InRange(rise / 40e6, seconds - 0.02, seconds);
            }
            finally
            {
                ci.Stop();
            }
        }

        [Fact]
        public void CountingDownFallsFromTheInitialCount()
        {
            var ci = new PELDATIXCITask(0, 2);
            ci.Counter.CountDirection = CountDirection.Down;
            // 100,000,000 ticks is 2.5 s at 40 MHz, so 10 ms removes about 400,000.
            ci.Counter.InitialCount = 100000000;
            ci.Start();
            try
            {
                uint first = Read(ci);
                Thread.Sleep(10);
                // The first read must come within 0.25 s (10,000,000 ticks) of Start.
                Assert.InRange(first, 90000000u, 99999999u);
                // The second read must be lower than the first but within 0.5 s of Start.
                Assert.InRange(Read(ci), 80000000u, first - 1);
            }
            finally
            {
                ci.Stop();
            }
        }

        [Fact]
        public void AnExternalClockCountsThePulsesOfCounter1()
        {
            var co = new PELDATIXCOTask(0, 1) { Mode = COMode.ContGatedPulseGenPWM };
            co.Pulse.DutyCycleFrequency.Frequency = 10000;
            var ci = new PELDATIXCITask(0, 0);
            // With an external clock, the count follows counter 1's pulses rather than the 40 MHz
            // clock.
            ci.Counter.ClockSource = CIClockSource.External;
            co.Start();
            ci.Start();
            try
            {
                var (rise, seconds) = RiseDuring(ci, 100);
                double pulses = seconds * 10000;
                // One extra pulse allows for a partial edge, and 200 fewer allow 20 ms of lag at
                // 10 kHz.
                Assert.InRange(rise, pulses - 200, pulses + 1);
            }
            finally
            {
                ci.Stop();
                co.Stop();
            }
        }

        [Fact]
        public void MeasurementGivesThePeriodOfCounter1()
        {
            var co = new PELDATIXCOTask(0, 1) { Mode = COMode.ContGatedPulseGenPWM };
            co.Start();
            try
            {
                var ci = new PELDATIXCITask(0, 0) { Mode = CIMode.Measure };
                double period = 0;
                ci.ReadMeasure(ref period);
                // Counter 1's default output is expected to have a 1 ms period, compared to 9
                // decimal places.
                Assert.Equal(0.001, period, 9);
            }
            finally
            {
                co.Stop();
            }
        }

        [Fact]
        public void CallsOutOfOrderOrWithBadSettingsAreRefused()
        {
            var ci = new PELDATIXCITask(0, 2);
            uint count = 0;
            double period = 0;
            // Reading before Start is out of order, and ReadMeasure is refused in Counter mode.
            Board.Throws(JYDriverExceptionPublic.IncorrectCallOrder, () => ci.ReadCounter(ref count));
            Board.Throws(JYDriverExceptionPublic.CannotCall, () => ci.ReadMeasure(ref period));

            ci.Mode = CIMode.Measure;
            ci.Measure.ClockSource = CIClockSource.External;
            // Measure mode refuses an external clock source.
            Board.Throws(JYDriverExceptionPublic.ErrorParam, () => ci.ReadMeasure(ref period));

            // The test expects counters 1 and 3 to be refused as inputs.
            Board.Throws(JYDriverExceptionPublic.InitializeFailed, () => new PELDATIXCITask(0, 1));
            Board.Throws(JYDriverExceptionPublic.InitializeFailed, () => new PELDATIXCITask(0, 3));
        }
    }
}
