/*
 * Initializes the overclocking library and then loops: each round raises tuning controls 29 to 32
 * by one step each, prints their new values, waits, and checks throttling through the monitoring
 * library. The static ocSupported flag carries the tuning result back to Main. The loop ends when
 * the last control could not be raised, or when any of the three monitored values is above zero or
 * cannot be read. Otherwise it prints a status line and waits before the next round. Initialize is
 * called before MonitoringLib and TuningLib are read.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using Intel.Overclocking.SDK;
using Intel.Overclocking.SDK.Monitoring;
using Intel.Overclocking.SDK.Tuning;

namespace XtuSkdDemo
{
    class Program
    {
        /// <summary>
        /// Monitoring ids read by ReportThrottling and DisplayThrottling; any value above zero
        /// counts as throttling.
        /// </summary>
        private const uint CurrentLimitThrottlingId = 23;
        private const uint PowerLimitThrottlingId = 22;
        private const uint ThermalThrottlingId = 3;

        /// <summary>
        /// Every TuneCoreBySteps call overwrites this flag.
        /// </summary>
        private static bool ocSupported = false;

        static void Main(string[] args)
        {
            IntelOverclockingLibrary xtu = new IntelOverclockingLibrary();
            xtu.Initialize();
            IMonitoringLibrary mLib = xtu.MonitoringLib;
            ITuningLibrary tLib = xtu.TuningLib;

            ocSupported = false;
            while (true)
            {
                // i running from 0 to 3 gives control ids 29, 30, 31 and 32.
                for (int i = 0; i < 4; i++)
                {
                    TuneCoreBySteps(tLib, (uint)(i + 29));
                }
                Thread.Sleep(2000);
                // ocSupported reflects only the last TuneCoreBySteps call, so the loop stops when
                // control 32 cannot be raised, even if controls 29 to 31 were tuned.
                if (!ocSupported || ReportThrottling(mLib))
                {
                    break;
                }
                Console.WriteLine("All Fine :)");
                Thread.Sleep(3000);
            }
        }

        /// <summary>
        /// Raises the control by exactly 1 only when it exists, is enabled and is below its
        /// maximum: an active value of 40 with a maximum of 45 becomes 41, while 45 is left
        /// unchanged and the flag is set false. The ocReset output is not used.
        /// </summary>
        private static void TuneCoreBySteps(ITuningLibrary tuningLibrary, uint id)
        {
            var availableControls = tuningLibrary.GetAvailableControls();
            var control = availableControls.FirstOrDefault(v => v.Id == id);
            if (control != null && control.Enabled &&
                control.ActiveValue < Convert.ToDecimal(control.GetMaxPossibleValue()))
            {
                bool ocReset;
                tuningLibrary.Tune(id, control.ActiveValue + 1, out ocReset);
                DisplayCoreValue(tuningLibrary, id);
                ocSupported = true;
            }
            else
            {
                ocSupported = false;
                Console.WriteLine("System is not supported for overclocking");
            }
        }

        private static void DisplayCoreValue(ITuningLibrary tuningLibrary, uint id)
        {
            // The controls are queried again instead of reusing the earlier object, so the printed
            // value is the one the library reports after Tune.
            var availableControls = tuningLibrary.GetAvailableControls();
            var control = availableControls.FirstOrDefault(v => v.Id == id);
            if (control != null)
                Console.WriteLine(control.Name + ":" + control.ActiveValue + control.Units);


        }


        private static bool ReportThrottling(IMonitoringLibrary monitoringLibrary)
        {
            // An exception from the monitoring calls is printed and treated as throttling, so the
            // loop stops.
            try
            {
                DisplayThrottling(monitoringLibrary);
                // The || short-circuits, so later ids are not read once one value is above zero.
                if(monitoringLibrary.GetValue(CurrentLimitThrottlingId)> 0 ||
                   monitoringLibrary.GetValue(PowerLimitThrottlingId) > 0 ||
                   monitoringLibrary.GetValue(ThermalThrottlingId) > 0)
                {
                    Console.WriteLine("Throttling is been reported");
                    return true;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Throttling could not be read: " + e.Message);
                return true;
            }
            return false;
        }

        private static void DisplayThrottling(IMonitoringLibrary monitoringLibrary)
        {
            // Each value is multiplied by 100 and shown as a percent, so 0.25 prints as 25%. These
            // reads are separate from the ones ReportThrottling tests, so the printed and tested
            // values can differ.
            Console.WriteLine("Current Limit Throttling:" + monitoringLibrary.GetValue(CurrentLimitThrottlingId) * 100 + "%");
            Console.WriteLine("Power Limit Throttling:" + monitoringLibrary.GetValue(PowerLimitThrottlingId) * 100 + "%");
            Console.WriteLine("Thermal Throttling:" + monitoringLibrary.GetValue(ThermalThrottlingId) * 100 + "%");
        }
    }


}
