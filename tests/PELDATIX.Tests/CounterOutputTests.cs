/*
 * Tests drive counter-output tasks on a simulated board and check what reaches the hardware layer
 * and what it refuses. Programmed starts a task, reads the counter setup back through
 * Board.USB61903Sim_GPTCSetup as a mode, two tick registers and a count, then stops it.
 * MeasurePeriod reads a period through a measuring input task on counter 0. The remaining tests
 * cover restarting with new settings, rejected pulse settings, and the rule that one running task
 * at a time holds a counter's lines.
 */
using PELDATIX;
using Xunit;

namespace PELDATIX.Tests
{
    public class CounterOutputTests
    {
        /// <summary>
        /// Starts the task, returns what the board's counter was programmed with, and stops it.
        /// </summary>
        private static (ushort mode, uint lReg1, uint lReg2, uint count) Programmed(PELDATIXCOTask co, ushort counter)
        {
            co.Start();
            try
            {
                Assert.Equal(0, Board.USB61903Sim_GPTCSetup(0, counter, out ushort mode, out uint lReg1, out uint lReg2, out uint count));
                return (mode, lReg1, lReg2, count);
            }
            finally
            {
                // Stopping in finally frees the counter even when an assert fails, so the next
                // Programmed call can start the same task without being refused as reserved.
                co.Stop();
            }
        }

        private static double MeasurePeriod()
        {
            double period = 0;
            // ReadMeasure fills the ref argument with one measured period in seconds.
            new PELDATIXCITask(0, 0) { Mode = CIMode.Measure }.ReadMeasure(ref period);
            return period;
        }

        [Fact]
        public void EachPulseTypeReachesTheBoardAsTicks()
        {
            var co = new PELDATIXCOTask(0, 1) { Mode = COMode.ContGatedPulseGenPWM };
            co.Pulse.Type = COPulseType.HighLowTime;
            Assert.Equal(((ushort)11, 20000u, 20000u, 0u), Programmed(co, 1));

            co.Pulse.Type = COPulseType.DutyCycleFrequency;
            co.Pulse.DutyCycleFrequency.DutyCycle = 0.25;
            // At duty 0.25 the 40000-tick period from the previous case splits into 30000 and
            // 10000, so lReg2 carries the high ticks.
            Assert.Equal(((ushort)11, 30000u, 10000u, 0u), Programmed(co, 1));

            co.Mode = COMode.SingleTrigPulseGen;
            co.Pulse.InitialDelay = 100;
            co.Pulse.Tick.High = 500;
            // InitialDelay and Tick.High reach lReg1 and lReg2 unchanged.
            Assert.Equal(((ushort)5, 100u, 500u, 0u), Programmed(co, 1));

            co.Mode = COMode.MultipleGatedPulseGen;
            co.Pulse.Count = 7;
            Assert.Equal(((ushort)17, 100u, 500u, 7u), Programmed(co, 1));
        }

        [Fact]
        public void ApplyParamRestartsARunningTaskWithItsNewSettings()
        {
            var co = new PELDATIXCOTask(0, 1) { Mode = COMode.ContGatedPulseGenPWM };
            // ApplyParam is refused before Start.
            Board.Throws(JYDriverExceptionPublic.IncorrectCallOrder, co.ApplyParam);
            co.Start();
            try
            {
                // The default setup measures a 1 ms period; setting the frequency to 2000 and
                // applying it gives 0.5 ms.
                Assert.Equal(0.001, MeasurePeriod(), 9);
                co.Pulse.DutyCycleFrequency.Frequency = 2000;
                co.ApplyParam();
                Assert.Equal(0.0005, MeasurePeriod(), 9);
                // Starting an already running task is refused.
                Board.Throws(JYDriverExceptionPublic.HardwareResourceReserved, co.Start);
            }
            finally
            {
                co.Stop();
            }
        }

        [Fact]
        public void PulsesTheCounterCannotMakeAreRefused()
        {
            var external = new PELDATIXCOTask(0, 1) { Mode = COMode.ContGatedPulseGenPWM };
            external.Clock.Source = COClockSource.External;
            Board.ThrowsCode(JYErrorCode.ErrorParam, external.Start);

            // A Start that fails after ConfigCO reserved the lines releases them again.
            var fullDuty = new PELDATIXCOTask(0, 3) { Mode = COMode.ContGatedPulseGenPWM };
            fullDuty.Pulse.DutyCycleFrequency.DutyCycle = 1;
            Board.ThrowsCode(JYErrorCode.ErrorParam, fullDuty.Start);
            fullDuty.Pulse.DutyCycleFrequency.DutyCycle = 0.5;
            // This Start succeeds after the failed one.
            fullDuty.Start();
            fullDuty.Stop();
        }

        [Fact]
        public void ACountersLinesServeOneRunningTaskAtATime()
        {
            var ci = new PELDATIXCITask(0, 0);
            var co0 = new PELDATIXCOTask(0, 0);
            ci.Start();
            try
            {
                // A running input task on counter 0 blocks an output task on that counter until it
                // stops.
                Board.ThrowsCode(JYErrorCode.HardwareResourceReserved, co0.Start);
            }
            finally
            {
                ci.Stop();
            }
            co0.Start();
            co0.Stop();

            var first = new PELDATIXCOTask(0, 1);
            first.Start();
            try
            {
                Board.ThrowsCode(JYErrorCode.HardwareResourceReserved, new PELDATIXCOTask(0, 1).Start);
            }
            finally
            {
                first.Stop();
            }
        }
    }
}
