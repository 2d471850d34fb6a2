/*
 * Gathers the monitors of every hardware monitor service and polls each one about once a second on
 * a background thread, caching the latest values for readers. Initialize must run before Start,
 * because it sets the service list that Start, Stop and polling use. Start starts the services and
 * then the thread. Stop clears the running flag, waits for the thread and then stops the services.
 * The value cache is shared between the polling thread and readers through a lock on the
 * dictionary.
 */
using BravaRex.Common;
using BravaRex.HardwareAccessInterfaces;
using Unity;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace BravaRex.XtuApplication
{
    public class XtuMonitoring : IMonitoring
    {
        /// <summary>
        /// Checked once per polling pass, so clearing it ends polling only after the current pass
        /// and its one-second sleep.
        /// </summary>
        private bool monitorRunning;
        private Thread runThread;
        /// <summary>
        /// Each Initialize call appends to this list.
        /// </summary>
        private List<HardwareMonitorData> monitorList = new List<HardwareMonitorData>();
        private IEnumerable<IHardwareMonitorAccess> hardwareAccessMonitors;
        private SystemClocks sysClocks;
        /// <summary>
        /// Written by the polling thread under its own lock; CurrentValues returns a copy taken
        /// under the same lock.
        /// </summary>
        private Dictionary<uint, decimal> curValues = new Dictionary<uint, decimal>();

        public XtuMonitoring()
        {
        }

        public IEnumerable<HardwareMonitorData> AvailableControls
        {
            // Returns the live list, not a copy.
            get { return monitorList; }
        }

        public Dictionary<uint, decimal> CurrentValues
        {
            // The copy is taken under the polling lock, so callers can enumerate it while polling
            // continues.
            get { lock (curValues) return new Dictionary<uint, decimal>(curValues); }
        }

        public bool IsRunning
        {
            get { return monitorRunning; }
        }

        /// <summary>
        /// If resolution throws, the error is logged and an empty list is passed on, so no monitors
        /// exist. If only SystemClocks construction throws, the resolved services are kept but
        /// sysClocks stays null.
        /// </summary>
        [InjectionMethod]
        public void Initialize()
        {
            var hardwareMonitorAccess = new List<IHardwareMonitorAccess>();

            try
            {
                hardwareMonitorAccess = IoC.TryResolveAll<IHardwareMonitorAccess>().ToList();

                sysClocks = new SystemClocks();
            }
            catch (Exception e)
            {
                Log.LogError(e, "Exception resolving IHardwareMonitorAccess");
            }

            Initialize(hardwareMonitorAccess);
        }

        public void Initialize(IEnumerable<IHardwareMonitorAccess> hardwareMonitors)
        {
            Contract.Assert(hardwareMonitors != null, "hardwareMonitors must not be null");
            Log.LogInformation("Initializing all monitors");

            // ToList snapshots the services so later enumeration cannot differ.
            hardwareAccessMonitors = hardwareMonitors.ToList();

            foreach (var monitorAccess in hardwareAccessMonitors)
            {
                Contract.Assert(monitorAccess.AvailableMonitors != null, "Available monitors collection must not be null");
                Log.LogInformation("Aggregating monitors from {0} hardware monitor service", monitorAccess);
                monitorList.AddRange(monitorAccess.AvailableMonitors);
            }

            Contract.Assert(hardwareAccessMonitors != null, "Hardware monitor access enumeration must not be null");

            Log.LogInformation("Monitor aggregation initialization completed");
        }

        public void Start()
        {
            try
            {
                monitorRunning = true;
                // The thread is only created here and started after every service has started; an
                // exception from StartMonitors skips the thread start.
                runThread = new Thread(() => Run()) { IsBackground = true };

                Log.LogInformation("Attempting to start monitoring");

                foreach (var monitorAccess in hardwareAccessMonitors)
                {
                    monitorAccess.StartMonitors();
                }

                if (runThread != null)
                {
                    runThread.Start();
                }
            }
            catch (Exception e)
            {
                Log.LogError(e, "Failed to start monitoring.");
            }
        }

        public void Stop()
        {
            try
            {
                monitorRunning = false;

                // If Start never ran, runThread is null and Join throws; the error is logged and
                // the services are not stopped.
                runThread.Join();

                Log.LogInformation("Attempting to stop monitoring");

                foreach (var monitorAccess in hardwareAccessMonitors)
                {
                    monitorAccess.StopMonitors();
                }
            }
            catch (Exception e)
            {
                Log.LogError(e, "Failed to stop monitoring.");
            }
        }

        private void Run()
        {
            while (monitorRunning)
            {
                // A failing monitor is logged and keeps its previous cached value; the other
                // monitors are still read in the same pass.
                foreach (HardwareMonitorData curMonitor in monitorList)
                {
                    try
                    {
                        var value = GetValue(curMonitor.MonitorId);
                        lock (curValues) curValues[curMonitor.MonitorId] = value;
                    }
                    catch (Exception e)
                    {
                        Log.LogError(e, string.Format("Failed to get the current value of monitor id = {0}", curMonitor.MonitorId));
                    }
                }

                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Asks every service that lists the id. If several do, the last one's value wins; if none
        /// does, the result is 0.
        /// </summary>
        private decimal GetValue(uint id)
        {
            var monVal = 0M;

            foreach (IHardwareMonitorAccess curMonAcc in hardwareAccessMonitors)
            {
                if (curMonAcc.AvailableMonitors.Select(v => v.MonitorId).ToList().Contains(id))
                {
                    monVal = curMonAcc.GetMonitorCurrentValue(id);

                    // Adjust BCLK control
                    if (id == 6)
                    {
                        // Example: raw value 2 with ReferenceClock 100 gives 2 × 100 × 0.5 = 100.
                        // If sysClocks is null this throws, and Run logs the error.
                        monVal = monVal * sysClocks.ReferenceClock * 0.5M;
                    }
                }
            }

            return monVal;
        }
    }
}
