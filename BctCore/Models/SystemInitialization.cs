/*
 * Brings up the hardware access layer at startup and tears it down at shutdown. Initialize starts
 * the XTUBETSERVICE Windows service, then SetupServiceLayer picks, per hardware area, a simulator,
 * a driver-backed service or a null/stub service and registers it in the IoC container. Only after
 * that are the tuning, access and model singletons registered on top of those services. Drivers
 * come either from an in-process MSR wrapper or from WCF named-pipe channels, whose factories are
 * kept in fields so Dispose can close them. Dispose closes those factories, signals shutdown
 * through the state notifier and then tries to stop the service.
 */
using System;
namespace BctCore.Models
{
    public class SystemInitialization : BctCore.Interfaces.ISystemInitialization, IDisposable
    
    {
        /// <summary>
        /// Factory for the ACPI driver pipe; Dispose closes it, and SetupAcpiDriver aborts it when
        /// no usable channel is obtained.
        /// </summary>
        private System.ServiceModel.ChannelFactory<BravaRex.Common.IDriverWrapper> acpiChannelFactory;

        /// <summary>
        /// Factory for the watchdog driver pipe; Dispose closes it.
        /// </summary>
        private System.ServiceModel.ChannelFactory<BravaRex.Common.IDriverWrapper> watchdogChannelFactory;

        /// <summary>
        /// In-process MSR driver wrapper; set only when the wrapper reports IsValid, so it stays
        /// null on failure or when every area that uses it is simulated.
        /// </summary>
        private BravaRex.Common.IDriverWrapper iocBiosDriver;

        /// <summary>
        /// Named-pipe proxy to the ACPI driver; assigned only after the remote IsValid check
        /// succeeds.
        /// </summary>
        private BravaRex.Common.IDriverWrapper acpiDriver;

        /// <summary>
        /// Named-pipe proxy to the watchdog driver; assigned only when IsValid is true.
        /// </summary>
        private BravaRex.Common.IDriverWrapper watchdogDriver;

        /// <summary>
        /// Created and registered in SetupServiceLayer; Dispose notifies subscribers of shutdown
        /// before disposing it.
        /// </summary>
        private BravaRex.Common.ServiceStateNotification stateNotifier;

        /// <summary>
        /// Created at the start of SetupServiceLayer, before any driver setup, because the driver
        /// setup methods write their status messages here.
        /// </summary>
        private BctCore.Interfaces.ISystemLog systemLogs;

        /// <summary>
        /// Assigned only when simulation is active; each branch that registers it for an area
        /// depends on an option that is read only in that case.
        /// </summary>
        private BravaRex.HardwareServices.SystemSimulator.BasicSystemSimulator simulator;

        


        /// <summary>
        /// True when the ACPI channel is valid or ACPI tables are simulated.
        /// </summary>
        public bool AcpiDriverLoaded { get; private set; }

        /// <summary>
        /// True when the watchdog driver is valid or the watchdog is simulated.
        /// </summary>
        public bool WatchdogLoaded { get; private set; }

        /// <summary>
        /// True when the MSR driver wrapper is valid, or when MSRs or the OC mailbox are simulated.
        /// </summary>
        public bool IocBiosLoaded { get; private set; }



        /// <summary>
        /// Order matters: SetupServiceLayer registers the hardware services and the restart manager
        /// that the access and model singletons below build on, and that the CleanupReboot call
        /// resolves.
        /// </summary>
        public void Initialize()
        {
            BravaRex.Common.Log.LogInformation("*** Starting system initialization ***");
            BravaRex.Common.Log.Initialize("BET", BravaRex.Common.FileSystemCommon.BetLogDataDirectory);
            // The bool result is discarded, so initialization continues even if the service did
            // not reach Running within 10 seconds.
            SystemInitialization.TryStartService();
            this.SetupServiceLayer();
            BravaRex.Common.IoC.RegisterSingleton<BravaRex.HardwareAccess.IWriteSteppingConfiguration, BravaRex.HardwareAccess.WriteSteppingConfiguration>();
            BravaRex.Common.IoC.RegisterSingleton<BravaRex.HardwareAccess.IWriteStepping, BravaRex.HardwareAccess.WriteStepping>();
            BravaRex.Common.IoC.RegisterSingleton<BravaRex.HardwareAccess.IAcpiHwInit, BravaRex.HardwareAccess.AcpiHwInit>();
            // Several implementations share IHardwareAccessDevice and differ only by name ("Acpi",
            // "Smi", "SnbRealTimeTurbo", "SnbERealTimeTurbo"), so consumers must resolve them by
            // that name.
            BravaRex.Common.IoC.RegisterSingleton<BravaRex.HardwareAccessInterfaces.IHardwareAccessDevice, BravaRex.HardwareAccess.AcpiTuning>("Acpi");
            BravaRex.Common.IoC.RegisterSingleton<BravaRex.HardwareAccessInterfaces.IHardwareAccessDevice, BravaRex.HardwareAccess.SmiTuning>("Smi");
            BravaRex.Common.IoC.RegisterSingleton<BravaRex.HardwareAccessInterfaces.IHardwareAccessDevice, BravaRex.HardwareAccess.RealTimeTurboOverrideAccess>("SnbRealTimeTurbo");
            BravaRex.Common.IoC.RegisterSingleton<BravaRex.HardwareAccessInterfaces.IHardwareAccessDevice, BravaRex.HardwareAccess.SnbERealTimeTurbo>("SnbERealTimeTurbo");
            BravaRex.Common.IoC.RegisterSingleton<BravaRex.HardwareAccess.IIccTuningAccess, BravaRex.HardwareAccess.IccTuning>();
            BravaRex.Common.IoC.RegisterSingleton<BravaRex.HardwareAccessInterfaces.IMsrAccess, BravaRex.HardwareAccess.MsrAccess>();
            BravaRex.Common.IoC.RegisterSingleton<BravaRex.HardwareAccess.IOcMailboxAccess, BravaRex.HardwareAccess.OcMailboxAccess>();
            BravaRex.Common.IoC.RegisterSingleton<BravaRex.HardwareAccess.IPlatformInformation, BravaRex.HardwareAccess.PlatformInformation>();
            BravaRex.Common.IoC.RegisterSingleton<BravaRex.HardwareAccess.IXmpDataAccess, BravaRex.HardwareAccess.XmpDataAccess>();
            BravaRex.Common.IoC.RegisterSingleton<BravaRex.HardwareAccess.IAuxiliaryWatchdogFlag, BravaRex.HardwareAccess.AuxiliaryWatchdogFlag>();
            BravaRex.Common.IoC.RegisterSingleton<BravaRex.HardwareAccess.IWatchdogAccess, BravaRex.HardwareAccess.XtuWatchdogAccess>();
            BravaRex.Common.IoC.RegisterSingleton<BravaRex.HardwareAccess.MsrValueConversion, BravaRex.HardwareAccess.MsrValueConversion>();
            BravaRex.Common.IoC.RegisterSingleton<BravaRex.HardwareAccess.OcMailboxValueConversion, BravaRex.HardwareAccess.OcMailboxValueConversion>();
            BravaRex.Common.IoC.RegisterSingleton<BravaRex.HardwareAccessInterfaces.IHardwareMonitorAccess, BravaRex.HardwareAccess.MsrMonitorAccess>("Msr");
            BravaRex.Common.IoC.RegisterSingleton<BctCore.Interfaces.IAcpiRealtimeControlsModel, AcpiRealtimeControlsModel>();
            BravaRex.Common.IoC.RegisterSingleton<BctCore.Interfaces.ISmiModel, SmiModel>();
            BravaRex.Common.IoC.RegisterSingleton<BctCore.Interfaces.IMsrModel, MsrModel>();
            BravaRex.Common.IoC.RegisterSingleton<BctCore.Interfaces.IOcMailboxModel, OcMailboxModel>();
            BravaRex.Common.IoC.RegisterSingleton<BctCore.Interfaces.IRunTimeTurboModel, RunTimeTurboModel>();
            BravaRex.Common.IoC.RegisterSingleton<BctCore.Interfaces.IIccControlsModel, IccControlsModel>();
            BravaRex.Common.IoC.RegisterSingleton<BctCore.Interfaces.IXmpProfilesModel, XmpProfilesModel>();
            BravaRex.Common.IoC.RegisterSingleton<BctCore.Interfaces.ITunableControlsModel, TunableControlsModel>();
            try
            {
                // Resolves the BctRestartManager singleton registered in SetupServiceLayer; any
                // exception is logged and swallowed so the completion message is still written.
                BravaRex.Common.IoC.Resolve<BravaRex.Common.IRestartManager>().CleanupReboot();
            }
            catch (Exception e)
            {
                BravaRex.Common.Log.LogError(e + "Exception cleaning up restart manager");
            }
            BravaRex.Common.Log.LogInformation("*** Done with System Initialization *** ");
        }

        /// <summary>
        /// Runs the same cleanup as Dispose, because Dispose(bool) never reads its flag; the only
        /// difference is that Dispose also calls GC.SuppressFinalize.
        /// </summary>
        public void Destroy()
        {
            this.Dispose(false);
        }


        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Each resource is set to null after release so a repeated call skips it. Close failures
        /// on the factories are ignored. A failure from the state notifier is logged and rethrown,
        /// which skips TryStopService. TryStopService runs on every call that gets past the try
        /// block, including repeated ones.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            try
            {
                if (acpiChannelFactory != null)
                {
                    try
                    {
                        acpiChannelFactory.Close();
                    }
                    catch
                    {
                    }
                    acpiChannelFactory = null;
                }
                if (watchdogChannelFactory != null)
                {
                    try
                    {
                        watchdogChannelFactory.Close();
                    }
                    catch
                    {
                    }
                    watchdogChannelFactory = null;
                }
                if (stateNotifier != null)
                {
                    // Subscribers are told about the shutdown while the notifier is still usable;
                    // disposing it first would leave nothing to notify through.
                    stateNotifier.NotifyServiceShutDown();
                    stateNotifier.Dispose();
                    stateNotifier = null;
                }
            }
            catch (Exception e)
            {
                BravaRex.Common.Log.LogError(e + "Exception cleaning up Service Factories");
                throw;
            }
            // Runs after the factories are released so the service stops only once its client
            // channels are closed.
            SystemInitialization.TryStopService();
        }

        /// <summary>
        /// Starts the service only if it is Stopped; in any other state, such as StartPending or
        /// Running, it just waits. WaitForStatus throws after 10 seconds without Running, and that,
        /// like a missing service, ends up in the catch and returns false.
        /// </summary>
        private static bool TryStartService()
        {
            using (System.ServiceProcess.ServiceController serviceController = new System.ServiceProcess.ServiceController("XTUBETSERVICE"))
            {
                bool result;
                try
                {
                    if (serviceController.Status == System.ServiceProcess.ServiceControllerStatus.Stopped)
                    {
                        serviceController.Start();
                    }
                    // Returns at once when the service is already Running, so no separate check is
                    // needed for that case.
                    serviceController.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, TimeSpan.FromSeconds(10.0));
                    result = true;
                }
                catch (Exception e)
                {
                    BravaRex.Common.Log.LogError(e + "Could not start XTUBETSERVICE.");
                    result = false;
                }
                return result;
            }
        }

        /// <summary>
        /// Mirror of TryStartService: stops only a Running service, then waits up to 10 seconds for
        /// Stopped; any exception yields false.
        /// </summary>
        private static bool TryStopService()
        {
            using (System.ServiceProcess.ServiceController serviceController = new System.ServiceProcess.ServiceController("XTUBETSERVICE"))
            {
                bool result;
                try
                {
                    if (serviceController.Status == System.ServiceProcess.ServiceControllerStatus.Running)
                    {
                        serviceController.Stop();
                    }
                    serviceController.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10.0));
                    result = true;
                }
                catch (Exception e)
                {
                    BravaRex.Common.Log.LogError(e + "Could not stop XTUBETSERVICE.");
                    result = false;
                }
                return result;
            }
        }

        /// <summary>
        /// Every simulation flag defaults to false, so without an active simulator every area tries
        /// real hardware. For each area a null or stub service is the fallback. The simulator
        /// replaces it when that area is simulated. Otherwise a driver-backed service replaces it,
        /// for some areas only when the matching driver is present. Registration order matters
        /// because later services take earlier ones, and AcpiMonitorAccess is built and initialized
        /// here.
        /// </summary>
        private void SetupServiceLayer()
        {
            bool simulateMsr = false;
            bool simulateSmi = false;
            bool simulateAcpiTables = false;
            bool simulateWatchdog = false;
            bool simulateAcpiMonitoring = false;
            bool simulateMchBarOffsetData = false;
            bool simulatePciData = false;
            bool simulatePlatformDetect = false;
            bool simulateIcc = false;
            bool simulateRestart = false;
            bool simulateOcMailbox = false;

            // Options are copied only when the simulator is active and returns non-null options;
            // otherwise all flags stay false.
            if (SystemSimulation.IsSimulatorActive())
            {
                simulator = SystemSimulation.LoadSimulator();
                var options = SystemSimulation.GetSimulationOptions();
                if (options != null)
                {
                    simulateMsr = options.SimulateMsr;
                    simulateSmi = options.SimulateSmi;
                    simulateAcpiTables = options.SimulateAcpiTables;
                    simulateWatchdog = options.SimulateWatchdog;
                    simulateAcpiMonitoring = options.SimulateAcpiMonitoring;
                    simulateMchBarOffsetData = options.SimulateMchBarOffsetData;
                    simulatePciData = options.SimulatePciData;
                    simulatePlatformDetect = options.SimulatePlatformDetect;
                    simulateIcc = options.SimulateIcc;
                    simulateRestart = options.SimulateRestart;
                    simulateOcMailbox = options.SimulateOcMailbox;
                }
            }
            // Registered first so the driver setup methods below can log to it.
            systemLogs = new SystemLog();
            BravaRex.Common.IoC.RegisterInstance<BctCore.Interfaces.ISystemLog>(systemLogs);
            stateNotifier = new BravaRex.Common.ServiceStateNotification();
            BravaRex.Common.IoC.RegisterInstance<BravaRex.Common.IServiceStateNotification>(stateNotifier);
            BravaRex.Common.IoC.RegisterType<BravaRex.Common.Privileges.IPrivilege, BravaRex.Common.Privileges.Privilege>();
            BravaRex.Common.IoC.RegisterSingleton<BravaRex.Common.IRegistryAbstraction, BravaRex.Common.RegistryAbstraction>();
            BravaRex.Common.IoC.RegisterSingleton<BravaRex.Common.IRestartManager, BctRestartManager>();
            // Chooses a simulated or real ISystemMethods for restart handling.
            if (simulateRestart)
            {
                BravaRex.Common.IoC.RegisterSingleton<BravaRex.Common.ISystemMethods, BravaRex.HardwareServices.SystemSimulator.SimulatedSystemMethods>();
            }
            else
            {
                BravaRex.Common.IoC.RegisterSingleton<BravaRex.Common.ISystemMethods, BravaRex.Common.SystemMethods>();
            }
            if (simulateIcc)
            {
                BravaRex.Common.IoC.RegisterInstance<BravaRex.HardwareServices.IIccHardwareService>(simulator);
            }
            else
            {
                BravaRex.Common.IoC.RegisterSingleton<Interop.IccProxy.IIccProxyClockManipulations, Interop.IccProxy.IccProxyClockManipulationsClass>();
                BravaRex.Common.IoC.RegisterSingleton<BravaRex.HardwareServices.IIccHardwareService, BravaRex.HardwareServices.IccProxyService>();
            }
            if (simulatePlatformDetect)
            {
                BravaRex.Common.IoC.RegisterInstance<PlatformDetection.IPlatformDetect>(simulator);
            }
            else
            {
                BravaRex.Common.IoC.RegisterSingleton<PlatformDetection.IPlatformDetect, PlatformDetection.PlatformDetect>();
            }
            BravaRex.Common.IoC.RegisterSingleton(typeof(BravaRex.Common.INativeMethodsWrapper), typeof(BravaRex.Common.NativeMethodsWrapper));
            // The MSR driver wrapper is loaded if any of the five areas that can use it is not
            // simulated. For example, if MSR, SMI, MCHBAR, OC mailbox and PCI are all simulated,
            // the driver is skipped and iocBiosDriver stays null.
            if (!simulateMsr || !simulateSmi || !simulateMchBarOffsetData || !simulateOcMailbox || !simulatePciData)
            {
                this.SetupIocBiosDriver();
            }
            if (!simulateAcpiTables)
            {
                this.SetupAcpiDriver();
            }
            if (!simulateWatchdog)
            {
                InitializeWatchdogDriver();
            }
            // Stays a NullWatchdogService when the watchdog is neither simulated nor backed by a
            // driver, and WatchdogLoaded then stays false.
            BravaRex.HardwareServices.IWatchdogService watchdogService = new BravaRex.HardwareServices.NullWatchdogService();
            if (simulateWatchdog)
            {
                systemLogs.LogSystemMessage(BctCore.DataStructures.StatusType.Info, "Watchdog is being simulated");
                watchdogService = simulator;
                // A simulated watchdog counts as loaded for callers checking WatchdogLoaded.
                WatchdogLoaded = true;
            }
            else if (watchdogDriver != null)
            {
                systemLogs.LogSystemMessage(BctCore.DataStructures.StatusType.Info, "Attempting to create PCH Watchdog service");
                watchdogService = new BravaRex.HardwareServices.PchWatchdogService(watchdogDriver);
            }
            BravaRex.Common.IoC.RegisterInstance<BravaRex.HardwareServices.IWatchdogService>(watchdogService);
            // MCHBAR and PCI services need both a non-null and a valid MSR driver; otherwise their
            // null services are registered.
            BravaRex.HardwareServices.IMchBarService mchBarService = new BravaRex.HardwareServices.NullMchbarService();
            if (simulateMchBarOffsetData)
            {
                mchBarService = simulator;
            }
            else if (iocBiosDriver != null && iocBiosDriver.IsValid)
            {
                mchBarService = new BravaRex.HardwareServices.MchBarHardwareService(iocBiosDriver);
            }
            BravaRex.Common.IoC.RegisterInstance<BravaRex.HardwareServices.IMchBarService>(mchBarService);
            BravaRex.HardwareServices.IPciHardwareService pciService = new BravaRex.HardwareServices.NullPciService();
            if (simulatePciData)
            {
                pciService = simulator;
            }
            else if (iocBiosDriver != null && iocBiosDriver.IsValid)
            {
                pciService = new BravaRex.HardwareServices.PciHardwareService(iocBiosDriver);
            }
            BravaRex.Common.IoC.RegisterInstance<BravaRex.HardwareServices.IPciHardwareService>(pciService);


            // The null default is always replaced, by the simulator or by an MsrService.
            BravaRex.HardwareServices.IMsrService msrService = new BravaRex.HardwareServices.NullMsrService();
            if (simulateMsr)
            {
                // Simulated MSRs count as the MSR driver being loaded.
                IocBiosLoaded = true;
                systemLogs.LogSystemMessage(BctCore.DataStructures.StatusType.Info, "MSRs are being simulated");
                msrService = simulator;
            }
            else
            {
                // Receives iocBiosDriver in whatever state SetupIocBiosDriver left it, including
                // null if the driver failed to load.
                msrService = new BravaRex.HardwareServices.MsrService(iocBiosDriver);
            }
            BravaRex.Common.IoC.RegisterInstance(typeof(BravaRex.HardwareServices.IMsrService), msrService);
            BravaRex.HardwareServices.IOcMailboxService ocMailboxService = new BravaRex.HardwareServices.NullOcMailboxService();
            if (simulateOcMailbox)
            {
                IocBiosLoaded = true;
                systemLogs.LogSystemMessage(BctCore.DataStructures.StatusType.Info, "OcMailbox is being simulated");
                ocMailboxService = simulator;
            }
            else
            {
                // Takes the msrService chosen just above, so the MSR registration has to happen
                // before this one.
                ocMailboxService = new BravaRex.HardwareServices.OcMailboxService(iocBiosDriver, msrService);
            }
            BravaRex.Common.IoC.RegisterInstance<BravaRex.HardwareServices.IOcMailboxService>(ocMailboxService);
            // The stub is always overwritten by one of the branches below.
            BravaRex.HardwareServices.ISmiHardwareService smiService = new BravaRex.HardwareServices.XmlSmiStub();
            if (simulateSmi)
            {
                systemLogs.LogSystemMessage(BctCore.DataStructures.StatusType.Info, "SMI Tables are being simulated");
                smiService = simulator;
            }
            else
            {
                smiService = new BravaRex.HardwareServices.SmiHardwareService(iocBiosDriver);
            }
            if (smiService != null)
            {
                // One recorder wraps the chosen service and is registered under both interfaces,
                // so calls through ISmiHardwareService go through the same instance that
                // ISmiHardwareRecording exposes.
                var smiHardwareServiceRecorder = new BravaRex.HardwareServices.SmiHardwareServiceRecorder(smiService);
                BravaRex.Common.IoC.RegisterInstance<BravaRex.HardwareServices.ISmiHardwareService>(smiHardwareServiceRecorder);
                BravaRex.Common.IoC.RegisterInstance<BravaRex.HardwareServices.ISmiHardwareRecording>(smiHardwareServiceRecorder);

            }
            // The XmlAcpiStub fallback remains when ACPI monitoring isn't simulated and there is
            // no ACPI driver proxy.
            BravaRex.HardwareServices.IAcpiMonitoringService acpiMonitoringService = new BravaRex.HardwareServices.XmlAcpiStub();
            if (simulateAcpiMonitoring)
            {
                acpiMonitoringService = simulator;
            }
            else if (acpiDriver != null)
            {
                acpiMonitoringService = new BravaRex.HardwareServices.AcpiMonitoringService(acpiDriver);
            }
            if (acpiMonitoringService != null)
            {
                // AcpiMonitorAccess.Initialize runs with SeSystemEnvironmentPrivilege elevated;
                // disposing the returned object at the end of the using block ends that scope.
                string[] privileges = new string[]
                {
                    "SeSystemEnvironmentPrivilege"
                };
                using (IDisposable disposable = BravaRex.Common.Privileges.Privilege.ElevatePrivileges(privileges))
                {
                    var acpiMonitorAccess = new BravaRex.HardwareAccess.AcpiMonitorAccess(acpiMonitoringService);
                    acpiMonitorAccess.Initialize();
                    // Registered under the name "Acpi", so consumers of IHardwareMonitorDebug
                    // resolve it by that name.
                    BravaRex.Common.IoC.RegisterInstance<BravaRex.HardwareAccess.IHardwareMonitorDebug>("Acpi", acpiMonitorAccess);
                }
                BravaRex.Common.IoC.RegisterInstance<BravaRex.HardwareServices.IAcpiMonitoringService>(acpiMonitoringService);
                // The ACPI monitoring model is registered only inside this branch.
                BravaRex.Common.IoC.RegisterSingleton<BctCore.Interfaces.IAcpiMonitoringModel, AcpiMonitoringModel>();
            }
            // Same fallback pattern as monitoring: the simulator if ACPI tables are simulated, a
            // driver-backed service if the ACPI proxy exists, otherwise the stub.
            BravaRex.HardwareServices.IAcpiHardwareService acpiHardwareService = new BravaRex.HardwareServices.XmlAcpiStub();
            if (simulateAcpiTables)
            {
                systemLogs.LogSystemMessage(BctCore.DataStructures.StatusType.Info, "ACPI Table are being simulated");
                acpiHardwareService = simulator;
                // Simulated ACPI tables count as the ACPI driver being loaded.
                AcpiDriverLoaded = true;
            }
            else if (acpiDriver != null)
            {
                acpiHardwareService = new BravaRex.HardwareServices.AcpiHardwareService(acpiDriver);
            }
            // The unwrapped service is registered first; the recorder below is then registered for
            // the same interface and for IAcpiHardwareRecording.
            BravaRex.Common.IoC.RegisterInstance<BravaRex.HardwareServices.IAcpiHardwareService>(acpiHardwareService);
            if (acpiHardwareService != null)
            {
                var acpiHardwareSvcRecorder = new BravaRex.HardwareServices.AcpiHardwareSvcRecorder(acpiHardwareService);
                BravaRex.Common.IoC.RegisterInstance<BravaRex.HardwareServices.IAcpiHardwareService>(acpiHardwareSvcRecorder);
                BravaRex.Common.IoC.RegisterInstance<BravaRex.HardwareServices.IAcpiHardwareRecording>(acpiHardwareSvcRecorder);
            }

        }

        /// <summary>
        /// Does nothing if an ACPI proxy already exists. The IsValid check is a call over the pipe,
        /// so an unreachable endpoint throws, which is caught and logged. The finally block aborts
        /// the factory and logs a user-facing error whenever no proxy was kept, covering both an
        /// invalid channel and an exception. On success the proxy is registered in IoC under the
        /// name "AcpiDriverWrapper".
        /// </summary>
        private void SetupAcpiDriver()
        {
            if (acpiDriver == null)
            {
                try
                {
                    var binding = new System.ServiceModel.NetNamedPipeBinding();
                    acpiChannelFactory = new System.ServiceModel.ChannelFactory<BravaRex.Common.IDriverWrapper>(binding, "net.pipe://localhost/BiosEnablementTool/AcpiDriverWrapper");
                    BravaRex.Common.IDriverWrapper driverWrapper = acpiChannelFactory.CreateChannel();
                    if (driverWrapper != null && driverWrapper.IsValid)
                    {
                        acpiDriver = driverWrapper;
                        systemLogs.LogSystemMessage(BctCore.DataStructures.StatusType.Info, "IOC ACPI driver loaded successfully");
                        BravaRex.Common.IoC.RegisterInstance<BravaRex.Common.IDriverWrapper>("AcpiDriverWrapper", acpiDriver);
                        AcpiDriverLoaded = true;
                    }
                    else
                    {
                        BravaRex.Common.Log.LogError("Error initializing ACPI Driver");
                    }
                }
                catch (Exception e)
                {
                    BravaRex.Common.Log.LogError(e.ToString());
                }
                finally
                {
                    if (acpiDriver == null)
                    {
                        try
                        {
                            // Abort tears the factory down without a graceful close; its own
                            // exceptions are ignored so the error message below is still logged.
                            acpiChannelFactory.Abort();
                        }
                        catch
                        {
                        }
                        systemLogs.LogSystemMessage(BctCore.DataStructures.StatusType.Error, "The ACPI Driver could not be loaded");
                    }
                }
            }
        }

        /// <summary>
        /// Loads the MSR driver in-process rather than over a pipe, and only if none is loaded yet.
        /// An invalid wrapper is disposed at once and the field stays null. A valid one sets
        /// IocBiosLoaded and is registered under the name "MsrDriverWrapper". The finally block
        /// logs a user-facing error for both the invalid case and the exception case.
        /// </summary>
        private void SetupIocBiosDriver()
        {
            if (iocBiosDriver == null)
            {
                try
                {
                    var msrDriverWrapper = new BravaRex.Common.MsrDriverWrapper();
                    if (msrDriverWrapper.IsValid)
                    {
                        BravaRex.Common.Log.LogImportant("Starting IOCBIOS Initialization");
                        IocBiosLoaded = true;
                        iocBiosDriver = msrDriverWrapper;
                        systemLogs.LogSystemMessage(BctCore.DataStructures.StatusType.Info, "IOC Bios driver loaded successfully");
                        BravaRex.Common.IoC.RegisterInstance<BravaRex.Common.IDriverWrapper>("MsrDriverWrapper", iocBiosDriver);
                    }
                    else
                    {
                        msrDriverWrapper.Dispose();
                        BravaRex.Common.Log.LogError("Error initializing IOC Bios Driver");
                    }
                }
                catch (Exception e)
                {
                    BravaRex.Common.Log.LogError(e.ToString());
                }
                finally
                {
                    if (iocBiosDriver == null)
                    {
                        systemLogs.LogSystemMessage(BctCore.DataStructures.StatusType.Error, "The IOCBios driver could not be loaded");
                    }
                }
            }
        }

        /// <summary>
        /// Connects to the watchdog driver over its named pipe. Unlike the ACPI proxy, this one is
        /// not registered in IoC and is only passed to PchWatchdogService by SetupServiceLayer. The
        /// factory is kept in its field whether or not the channel works, and Dispose closes it
        /// later.
        /// </summary>
        private void InitializeWatchdogDriver()
        {
            try
            {
                var binding = new System.ServiceModel.NetNamedPipeBinding();
                watchdogChannelFactory = new System.ServiceModel.ChannelFactory<BravaRex.Common.IDriverWrapper>(binding, "net.pipe://localhost/BiosEnablementTool/WatchdogDriverWrapper");
                BravaRex.Common.IDriverWrapper driverWrapper = watchdogChannelFactory.CreateChannel();
                if (driverWrapper == null || !driverWrapper.IsValid)
                {
                    BravaRex.Common.Log.LogError("Error initializing ICCWDT driver");
                }
                else
                {
                    WatchdogLoaded = true;
                    watchdogDriver = driverWrapper;
                    systemLogs.LogSystemMessage(BctCore.DataStructures.StatusType.Info, "ICCWDT driver loaded successfully");
                }
            }
            catch (Exception e)
            {
                BravaRex.Common.Log.LogError(e.ToString());
            }
            finally
            {
                // Checks validity again so that both an invalid channel and an exception before
                // assignment produce the user-facing error message.
                if (watchdogDriver == null || !watchdogDriver.IsValid)
                {
                    systemLogs.LogSystemMessage(BctCore.DataStructures.StatusType.Error, "The ICCWDT driver could not be loaded");
                }
            }
        }
    }
}
