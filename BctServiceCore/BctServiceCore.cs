/*
 * Publishes two WCF services over named pipes, one for the ACPI driver wrapper and one for the
 * watchdog driver wrapper, both exposing IDriverWrapper at fixed local pipe addresses.
 * RegisterHosts opens them, and Dispose later closes whichever hosts were created.
 */
using System;
using System.ServiceModel;
using BravaRex.Common;

namespace BctServiceCore
{
    public class BctServiceCore : IDisposable
    {
        private ServiceHost acpiDriverServiceHost = null;
        private ServiceHost watchdogDriverServiceHost = null;

        public BctServiceCore()
        {
        }

        public void RegisterHosts()
        {
            // One binding instance is shared by both endpoints.
            NetNamedPipeBinding binding = new NetNamedPipeBinding();
            // Keeps an idle client session from being dropped by the binding's receive timeout.
            binding.ReceiveTimeout = TimeSpan.MaxValue;

            // Each host gets its own try block, so a failure with the ACPI host does not stop the
            // watchdog host from opening.
            try
            {
                Log.LogInformation("Initializing ACPI driver wrapper service host");
                // If the constructor throws, the field stays null and Dispose skips it. If Open
                // throws, the field is already set, so Dispose still reaches it.
                acpiDriverServiceHost = new ServiceHost(typeof(AcpiDriverWrapper));
                acpiDriverServiceHost.AddServiceEndpoint(
                    typeof(IDriverWrapper),
                    binding,
                    "net.pipe://localhost/BiosEnablementTool/AcpiDriverWrapper"
                    );
                acpiDriverServiceHost.Open();
            }
            catch (Exception ex)
            {
                // The exception is only logged, and RegisterHosts returns normally even when
                // neither host opened.
                Log.LogError(ex + "Failed to open ACPI driver service host");
            }

            try
            {
                Log.LogInformation("Initializing watchdog driver service host");
                watchdogDriverServiceHost = new ServiceHost(typeof(WatchdogDriverWrapper));
                watchdogDriverServiceHost.AddServiceEndpoint(
                    typeof(IDriverWrapper),
                    binding,
                    "net.pipe://localhost/BiosEnablementTool/WatchdogDriverWrapper"
                    );
                watchdogDriverServiceHost.Open();
            }
            catch (Exception ex)
            {
                Log.LogError(ex + "Failed to open Watchdog driver service host");
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // With disposing false, nothing is released.
            if (disposing)
            {
                // The null checks cover Dispose being called before RegisterHosts, or after a host
                // constructor failed.
                if (acpiDriverServiceHost != null)
                {
                    CloseHost(acpiDriverServiceHost);
                }

                if (watchdogDriverServiceHost != null)
                {
                    CloseHost(watchdogDriverServiceHost);
                }
            }
        }

        /// <summary>
        /// Close throws on a host whose Open failed and left it faulted, so that one is aborted.
        /// </summary>
        private static void CloseHost(ServiceHost host)
        {
            if (host.State == CommunicationState.Faulted)
            {
                host.Abort();
            }
            else
            {
                host.Close();
            }
        }
    }
}
