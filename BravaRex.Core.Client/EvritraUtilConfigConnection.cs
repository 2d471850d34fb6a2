using System;
using System.Diagnostics.CodeAnalysis;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceModel;
using System.Threading;
using BravaRex.Common;

namespace BravaRex.Core.Client
{
    /// <summary>
    /// Client connection interface for the EvritraUtilConfig service.
    /// The service this class connects to exposes the Evritra related configuration variables and handles notification of state changes of the overclocking service config.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", Justification = "Lifetime of this connection is for the entire application")]
    public class EvritraUtilConfigConnection : IEvritraUtilConfigConnection
    {
        /// <summary>
        /// The Global\ prefix places the event in the machine-wide namespace so that the service
        /// and this session share it.
        /// </summary>
        private const string ConfigChangeEventName = @"Global\EvritraAppConfigChangeEvent";
        private const string ConfigChangeEventThreadName = @"EvritraStateChangeEventWatch";
        private readonly ChannelFactory<IEvritraUtilConfig> evritraConfigChanFactory;
        private readonly IEvritraUtilConfig configConnection;

        /// <summary>
        /// Triggered when the service or the user has changed something about the underlying state - we handle this on the global level, but I didn't want multiple threads in UI spinning up separate watch threads.
        /// Brokering the event in this class allows us to centralize the watch for UI but broadcast via weak-reference to anyone who cares.
        /// </summary>
        public event Action OcStateChanged = () => { };

        /// <summary>
        /// Initializes a new instance of the EvritraUtilConfigConnection class.
        /// </summary>
        public EvritraUtilConfigConnection()
        {
            var binding = new NetNamedPipeBinding();
            // Creating the channel does not connect; a missing service only shows up when a
            // property below is first read.
            this.evritraConfigChanFactory = new ChannelFactory<IEvritraUtilConfig>(binding, new EndpointAddress(@"net.pipe://localhost/ExtremeTuningUtility/EvritraUtilConfig"));
            this.configConnection = this.evritraConfigChanFactory.CreateChannel();
            // Background thread so that its endless wait never keeps the process alive at exit.
            var thread = new Thread(this.StateChangeNotificationProc) { Name = ConfigChangeEventThreadName, IsBackground = true };
            thread.Start();
        }

        /// <summary>
        /// Low-level accessor, verifies that the evritra OC utility has been detected AND the GPIO is enabled.  For use with the PRO branded application.
        /// </summary>
        public bool EvritraUtilitySupported
        {
            get
            {
                return this.configConnection.GetEvritraUtilitySupported();
            }
        }

        /// <summary>
        /// Low level accessor, gets the WatchDog recovery flag.  For use with the PRO branded application.
        /// </summary>
        public bool WatchdogRecovery
        {
            get
            {
                return this.configConnection.GetWatchdogRecoveryFlag();
            }
        }

        /// <summary>
        /// Low level accessor, sets the OC level of which to operate at when the system is NOT in powersaver mode.  For use with the PRO branded application.
        /// </summary>
        public int OcProfileLevel
        {
            get
            {
                return this.configConnection.GetSelectedProfileLevel();
            }

            set
            {
                this.configConnection.SetSelectedProfileLevel(value);
            }
        }

        /// <summary>
        /// Low level accessor, gets the OC enabled state.  For use with the PRO branded application.
        /// </summary>
        public bool OverclockingEnabled
        {
            get
            {
                return this.configConnection.GetOverclockingEnabled();
            }
        }

        /// <summary>
        /// Low level accessor, gets the max OC multiplier profile the platform can operate at.  For use with the PRO branded application.
        /// </summary>
        public int MaximumProfileLevel
        {
            get
            {
                return this.configConnection.GetMaximumProfileLevel();
            }
        }

        /// <summary>
        /// Low level accessor, calculates the tuned CPU frequency (recalculated every time it is requested).  For use with the PRO branded application.
        /// </summary>
        public decimal CpuFrequency
        {
            get
            {
                return this.configConnection.GetCurrentCpuFrequency();
            }
        }

        /// <summary>
        /// Watches for state changes and triggers the OcStateChanged event to anyone who cares.  The UI should care.
        /// </summary>
        private void StateChangeNotificationProc()
        {
            Log.LogInformation("Evritra state change event watch thread started");
            var localSystemSid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            var administratorsSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);

            var securityNotification = new EventWaitHandleSecurity();
            // Only LocalSystem and Administrators get access rights, and those apply only if this
            // process is the one that creates the event.
            securityNotification.AddAccessRule(new EventWaitHandleAccessRule(localSystemSid, EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize, AccessControlType.Allow));
            securityNotification.AddAccessRule(new EventWaitHandleAccessRule(administratorsSid, EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize, AccessControlType.Allow));

            bool createdNew = false;
            try
            {
                // A manual-reset event stays signalled until it is reset, so the loop must reset
                // it itself or it would fire over and over.
                using (var configChangeEvent = new EventWaitHandle(false, EventResetMode.ManualReset, EvritraUtilConfigConnection.ConfigChangeEventName, out createdNew, securityNotification))
                {
                    while (configChangeEvent.WaitOne())
                    {
                        Log.LogInformation("Evritra tuning state change event triggered");
                        // Resetting before the handlers run keeps a signal that arrives while they
                        // run for the next wait.
                        configChangeEvent.Reset();
                        // Handlers run on the watch thread, so UI subscribers must marshal to
                        // their own thread.
                        this.OcStateChanged();
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure ends the thread for good, and no further change notifications
                // arrive.
                Log.LogError(e + "Exception caught in event watch thread. Application already running?");
            }

            Log.LogInformation("Evritra state change event watch thread exited");
        }
    }
}
