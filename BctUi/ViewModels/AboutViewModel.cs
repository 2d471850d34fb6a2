/*
 * Gathers three version strings for an about display when the view model is built: the executing
 * assembly version, the BIOS version from a WMI query, and the version reported by a resolved MSR
 * service. Each value is set once and announced through NotifyPropertyChanged so bindings pick it
 * up. Failures in resolving the service or in querying WMI are logged rather than rethrown, so
 * construction still completes.
 */
namespace BctUi.ViewModels
{
    using System;
    using BravaRex.Common;
    using BravaRex.HardwareServices;

    public class AboutViewModel : ViewModelBase<AboutViewModel>
    {
        private IMsrService msrService;

        public AboutViewModel()
        {
            Initialize();
        }

        public string ApplicationVersion { get; protected set; }

        public string BiosVersion { get; protected set; }

        public string DriverVersion { get; protected set; }

        private void Initialize()
        {
            // If resolving the service or reading its version fails, only the driver version is
            // skipped and DriverVersion stays null; the app and BIOS versions below are still
            // filled in.
            try
            {
                this.msrService = IoC.Resolve<IMsrService>();
                this.InitializeDriverVersion();
            }
            catch (Exception ex)
            {
                Log.LogError(ex + "Exception getting MSR Service");
            }

            this.InitializeAppVersion();
            this.InitializeBiosVersion();
        }

        private void InitializeAppVersion()
        {
            System.Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            this.ApplicationVersion = version.ToString(4);
            this.NotifyPropertyChanged(x => x.ApplicationVersion);
        }

        private void InitializeBiosVersion()
        {
            try
            {
                using (var searcher = new System.Management.ManagementObjectSearcher("root\\CIMV2", "SELECT SMBIOSBIOSVersion FROM Win32_BIOS"))
                {
                    var queryCollection = searcher.Get();

                    // If several BIOS rows come back, the last one wins; if none come back,
                    // BiosVersion stays null.
                    foreach (var service in queryCollection)
                    {
                        this.BiosVersion = service["SMBIOSBIOSVersion"].ToString();
                    }
                }
            }
            catch (System.Management.ManagementException ex)
            {
                this.BiosVersion = "Unknown";
                Log.LogError(ex + "An error occurred while querying for WMI data.");
            }

            this.NotifyPropertyChanged(x => x.BiosVersion);
        }

        private void InitializeDriverVersion()
        {
            // Try our best to display the version if it's found
            this.DriverVersion = this.msrService.Version;
            this.NotifyPropertyChanged(x => x.DriverVersion);
        }
    }
}
