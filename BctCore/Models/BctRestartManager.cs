using BravaRex.Common;

namespace BctCore.Models
{
    public class BctRestartManager : IRestartManager
    {
        private const string PerfTuneTaskKey = "PTBCT";
        private TaskScheduler scheduler;

        // Store the fact that we know that we need to apply on reboot as long as we've encountered
        // that situation in this session.
        private bool applyRestartRequired = false;

        public BctRestartManager()
        {
            scheduler = new TaskScheduler(PerfTuneTaskKey);
        }

        public void StartOnReboot(bool restartRequiredApply)
        {
            // Once set the flag is never cleared here, so one apply that needs a reboot keeps the
            // restart task for the rest of the session.
            if (restartRequiredApply)
            {
                applyRestartRequired = true;
            }

            // PTBCT app does not rely on AC change strings. Hence not inserting any AC Change task.
            this.scheduler.PrepareAppForRestartOnOsLoad();
        }

        public void CleanupReboot()
        {
            this.scheduler.EndAppRestartOnOsLoad();
        }

        public void CleanupRebootIfNecessary()
        {
            // The scheduled restart is kept whenever a reboot-required apply has happened in this
            // session.
            if (!applyRestartRequired)
            {
                this.scheduler.EndAppRestartOnOsLoad();
            }
        }
    }
}
