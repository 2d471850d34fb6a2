/*
 * Runs as the XTUBETSERVICE Windows service: Main starts logging into the BET log directory and
 * hands the service to the service controller.
 */
using System.ServiceProcess;
using BravaRex.Common;

namespace BctServiceCore
{
    /// <summary>
    /// XTUBETSERVICE, which SystemInitialization starts: it hosts the driver wrappers of
    /// BctServiceCore while it runs.
    /// </summary>
    public class BctService : ServiceBase
    {
        private BctServiceCore core;

        public BctService()
        {
            this.ServiceName = "XTUBETSERVICE";
        }

        public static void Main()
        {
            Log.Initialize("BETService", FileSystemCommon.BetLogDataDirectory);
            ServiceBase.Run(new BctService());
        }

        protected override void OnStart(string[] args)
        {
            // Each start builds a new core and registers its hosts.
            this.core = new BctServiceCore();
            this.core.RegisterHosts();
        }

        protected override void OnStop()
        {
            // The null-conditional covers a stop that came with no core built, and clearing the
            // field lets a later start build a fresh one.
            this.core?.Dispose();
            this.core = null;
        }
    }
}
