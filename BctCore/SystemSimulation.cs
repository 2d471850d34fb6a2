using BravaRex.Common;
using BravaRex.HardwareServices.SystemSimulator;
using System.IO;
using System.ServiceProcess;

namespace BctCore
{
    /// <summary>
    /// Interface used by service to communicate simulation state to all interested parties
    /// </summary>
    public static class SystemSimulation
    {
        /// <summary>
        /// This object stores the extended information about our target system, to enable simulating
        /// features which require that information.
        /// </summary>
        private static BasicSystemSimulator simulator = null;

        /// <summary>
        /// Store simultor so that it can be accessed later
        /// </summary>
        /// <param name="sim">Simulator to use</param>
        public static void OverloadSimulator(BasicSystemSimulator sim)
        {
            simulator = sim;
        }

        /// <summary>
        /// Get the current SimulationOptions instance that defines the current system's extended configuration
        /// </summary>
        /// <returns>Simuliton options from file</returns>
        public static SimulationOptions GetSimulationOptions()
        {
            if (simulator != null)
            {
                return simulator.GetSimulationOptions();
            }

            return null;
        }

        /// <summary>
        /// Helper for windows determined if the simulator is currently active
        /// </summary>
        /// <returns>Whether or not a system simulator is active</returns>
        public static bool IsSimulatorActive()
        {
            // Checking activity also triggers the lazy load, so this call may touch the file
            // system.
            LoadSimulator();
            if (simulator == null)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// This function checks for a simulation text file saved in the application data directory and
        /// loads the system definition from its contents.
        /// </summary>
        /// <returns>Generated basic simulator</returns>
        public static BasicSystemSimulator LoadSimulator()
        {
            // The first simulator found is cached for the life of the process; later calls never
            // reread the file, so edits to it take effect only after restart.
            if (simulator != null)
            {
                return simulator;
            }

            // Any read or parse failure is swallowed and treated as no simulator being active.
            try
            {
                // The simulation file must be named system.txt in the application data directory;
                // without it the real system is assumed.
                var filename = Path.Combine(FileSystemCommon.IntelAppDataDirectory, "system.txt");
                if (!File.Exists(filename))
                {
                    Log.LogInformation("No System text simulation file located");
                    return null;
                }

                using (StreamReader file = File.OpenText(filename))
                {
                    string configContents = file.ReadToEnd();

                    BasicSystemSimulator sim = new BasicSystemSimulator();
                    // A file that fails to load leaves the cached simulator null, so the file is
                    // read again on the next call.
                    if (sim.Load(configContents))
                    {
                        simulator = sim;
                    }

                    return simulator;
                }
            }
            catch (System.Exception e)
            {
                Log.LogError(e, "Failed to load the simulation file");
            }

            return null;
        }
    }
}
