/*
 * Runs board 0 through the library's public task types. It takes a frequency and a voltage from
 * the arguments, using invariant culture, or the defaults. It starts a pulse train on counter 1,
 * measures its period with a separate Measure-mode task on counter 0, and counts the internal
 * clock on counter 2 for about 100 ms. It then sets AO 0 to one voltage and plays a 1000-sample
 * finite ramp on the same task. A JYDriverException prints its message and returns 1, and the
 * finally block stops all three tasks either way.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using PELDATIX;

namespace PELDATIX.Example
{
    /// <summary>
    /// Uses board 0 as a caller would: measures a pulse train, counts the clock and drives AO 0.
    /// Arguments: a frequency in Hz (default 1000) and a voltage (default 2.5).
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            double frequency = args.Length > 0 ? double.Parse(args[0], CultureInfo.InvariantCulture) : 1000;
            double volts = args.Length > 1 ? double.Parse(args[1], CultureInfo.InvariantCulture) : 2.5;
            var pulses = new PELDATIXCOTask(0, 1) { Mode = COMode.ContGatedPulseGenPWM };
            var counter = new PELDATIXCITask(0, 2);
            var output = new PELDATIXAOTask(0) { Mode = AOMode.Single };
            try
            {
                // On a real board, counter 1's output is wired to counter 0's gate.
                pulses.Pulse.DutyCycleFrequency.Frequency = frequency;
                pulses.Start();
                double period = 0;
                // ReadMeasure writes the measured period, in seconds, into period.
                new PELDATIXCITask(0, 0) { Mode = CIMode.Measure }.ReadMeasure(ref period);
                Console.WriteLine("Counter 1 at {0} Hz; counter 0 measured a period of {1} s", frequency, period);

                uint count = 0;
                counter.Start();
                Thread.Sleep(100);
                // The board clock is 40 MHz, so about 100 ms of counting gives roughly 4,000,000
                // ticks.
                counter.ReadCounter(ref count);
                Console.WriteLine("Counter 2 counted {0} ticks of the 40 MHz clock in about 100 ms", count);

                output.AddChannel(0, -10, 10);
                output.WriteSinglePoint(volts);
                Console.WriteLine("AO 0 set to {0} V", volts);
                // The task is stopped after the single-point write so that its mode and rate can
                // change before the finite run.
                output.Stop();
                output.Mode = AOMode.Finite;
                output.UpdateRate = 100000;
                output.SamplesToUpdate = 1000;
                // Dividing by 999 makes the last sample equal volts; for 2.5 V, sample 1 is about
                // 0.0025 V.
                output.WriteData(Enumerable.Range(0, 1000).Select(i => volts * i / 999).ToArray());
                output.Start();
                // The 1000 samples at 100 kHz take about 10 ms, well inside the 1000 ms that
                // WaitUntilDone allows.
                Console.WriteLine("AO 0 ramp up to {0} V, WaitUntilDone: {1}", volts, output.WaitUntilDone(1000));
                return 0;
            }
            catch (JYDriverException e)
            {
                Console.WriteLine("Error: " + e.Message);
                return 1;
            }
            finally
            {
                output.Stop();
                counter.Stop();
                pulses.Stop();
            }
        }
    }
}
