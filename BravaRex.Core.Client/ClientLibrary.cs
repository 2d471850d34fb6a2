/*
 * Gives lazy, lock-guarded access to the overclocking SDK libraries (tuning, monitoring, service
 * info, event broadcast, profiles) and to the client's stress testing and tuning profiles. Each
 * property, on first access, takes the library's shared Instance, calls Initialize on it once, and
 * caches it in a field. Initialize registers the IoC types that StressTesting later resolves, so
 * StressTesting depends on those registrations. StressTesting returns a simulator instead of real
 * tests when a stress simulation file parses to exactly one entry. GetHardware flattens the
 * service's system info into hardware items, then adds one processor family item.
 */
#define CODE_ANALYSIS

using System;

using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Diagnostics.CodeAnalysis;
using Microsoft.VisualBasic;

using Intel.Overclocking.SDK.Event;
using Intel.Overclocking.SDK.Profile;
using BravaRex.Common;
using Intel.Overclocking.SDK.Monitoring;
using Intel.Overclocking.SDK.Tuning;
using Intel.Overclocking.SDK.ServiceInfo;
using Intel.Overclocking.SDK.ProcessLauncher;

namespace BravaRex.Core.Client
{
	[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", Justification = "Cutting dispose chain")]
	public class ClientLibrary : IClientLibrary
	{
		/// <summary>
		/// Makes Initialize act only on its first call; later calls do nothing, even with different
		/// arguments.
		/// </summary>
		private bool initialized;

		private Intel.Overclocking.SDK.ServiceInfo.IServiceInfoLibrary serviceInfo;

		private Intel.Overclocking.SDK.Monitoring.IMonitoringLibrary monitoringConnection;

		private IClientStressTesting stressTesting;

		private IClientTuningProfiles profiles;

		private Intel.Overclocking.SDK.Tuning.ITuningLibrary tuningConnection;

		private Intel.Overclocking.SDK.Profile.IProfileLibrary profileLibrary;

		private Intel.Overclocking.SDK.Event.IEventBroadcastLibrary eventBroadcastLibrary;

		public bool DirectConnect { get; private set; }

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "This is a dumb warning")]
		public Intel.Overclocking.SDK.Tuning.ITuningLibrary Tuning
		{
			get
			{
				// Locking on this serializes first-time creation, so the SDK instance's Initialize
				// runs at most once per cached field. The same lock guards every lazy property
				// here.
				lock (this)
				{
					if (this.tuningConnection == null)
					{
						this.tuningConnection = Intel.Overclocking.SDK.Tuning.TuningLibrary.Instance;
						this.tuningConnection.Initialize();
					}

					return this.tuningConnection;
				}
			}
		}

		/// <summary>
		///     Gets the monitoring interface.
		/// </summary>
		/// <returns>
		///     Returns the Monitoring.
		/// </returns>
		public Intel.Overclocking.SDK.Monitoring.IMonitoringLibrary Monitoring
		{
			get
			{
				lock (this)
				{
					if (this.monitoringConnection == null)
					{
						this.monitoringConnection = Intel.Overclocking.SDK.Monitoring.MonitoringLibrary.Instance;
						this.monitoringConnection.Initialize();
					}

					return this.monitoringConnection;
				}
			}
		}

		public Intel.Overclocking.SDK.ServiceInfo.IServiceInfoLibrary ServiceInfo
		{
			get
			{
				lock (this)
				{
					if (this.serviceInfo == null)
					{
						this.serviceInfo = Intel.Overclocking.SDK.ServiceInfo.ServiceInfoLibrary.Instance;
						this.serviceInfo.Initialize();
					}

					return this.serviceInfo;
				}
			}
		}

		public Intel.Overclocking.SDK.Event.IEventBroadcastLibrary EventBroadcastLibrary
		{
			get
			{
				lock (this)
				{
					if (this.eventBroadcastLibrary == null)
					{
						this.eventBroadcastLibrary = Intel.Overclocking.SDK.Event.EventBroadcastLibrary.Instance;
						this.eventBroadcastLibrary.Initialize();
					}

					return this.eventBroadcastLibrary;
				}
			}
		}

		public IClientStressTesting StressTesting
		{
			get
			{
				lock (this)
				{
					if (this.stressTesting == null)
					{
						var processLauncher = IoC.Resolve<Intel.Overclocking.SDK.ProcessLauncher.IProcessLibrary>();
						var graphicsTuning = IoC.Resolve<IIntelGraphicsTuningModel>();
						// Reading ServiceInfo re-enters lock(this) on the same thread. C# monitors
						// are reentrant, so this does not deadlock.
						var serviceInfoLib = this.ServiceInfo;
						bool integratedGraphics = serviceInfoLib.Processor.IsIntegratedGraphicsPresent();
						// Graphics is treated as present if either the processor reports
						// integrated graphics or the graphics tuning model reports support.
						// ClientStressTesting uses this flag to decide whether to offer a graphics
						// test.
						integratedGraphics |= graphicsTuning.GraphicsSupported;

						// Load stress test simulation data, if present
						var simulation = ClientLibrary.LoadStressSimulation();
						// LoadStressSimulation returns null when the file is absent, fails to
						// load, or holds other than one entry. In each of those cases the real
						// stress tests are used.
						if (simulation == null)
						{
							// Normal, real test
							this.stressTesting = new ClientStressTesting(integratedGraphics, this, graphicsTuning, processLauncher);
						}
						else
						{
							// Simulation
							this.stressTesting = new Simulation.StressTestSimulator(simulation, this.Tuning);
						}
					}

					return this.stressTesting;
				}
			}
		}

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Bad SCA Warning")]
		public IClientTuningProfiles Profiles
		{
			get
			{
				lock (this)
				{
					if (this.profiles == null)
					{
						this.profiles = new ClientTuningProfiles();
						this.profiles.Initialize(string.Empty);
					}

					return this.profiles;
				}
			}
		}

		public Intel.Overclocking.SDK.Profile.IProfileLibrary ProfileLibrary
		{
			get
			{
				lock (this)
				{
					if (this.profileLibrary == null)
					{
						this.profileLibrary = Intel.Overclocking.SDK.Profile.ProfileLibrary.Instance;
						this.profileLibrary.Initialize();
					}

					return this.profileLibrary;
				}
			}
		}

		/// <summary>
		///     Gets the available system information.
		/// </summary>
		/// <returns>
		///     Returns a list of all system info categories the client SDK knows about.
		/// </returns>
		public List<ClientSystemInfoItem> GetAvailableSystemInfo()
		{
			// Goes through the ServiceInfo property, so the first call also initializes the
			// service info library.
			return this.ServiceInfo.ServiceInfo.GetAvailableSystemInfo();
		}

		/// <summary>
		///     Gets the hardware.
		/// </summary>
		/// <returns>
		///     Returns the list of all probable hardware the client SDK knows about.
		/// </returns>
		public List<SystemHardwareItem> GetHardware()
		{
			var hardwares = new List<Intel.Overclocking.SDK.Profile.SystemHardwareItem>();

			var systemInfos = this.GetAvailableSystemInfo();
			foreach (var info in systemInfos)
			{
				// Leaves out the session id entry so it is not reported as hardware. The
				// comparison is exact and case-sensitive.
				if (info.Name != "XTU Session Id")
				{
					var item = new SystemHardwareItem();
					item.Name = info.Name;
					item.Value = info.Value;
					item.Category = info.Category;
					item.Id = info.Id;
					hardwares.Add(item);
				}
			}

			{
				var item = new SystemHardwareItem();
				var family = this.ServiceInfo.Processor.ProcessorFamily();
				if (family != null)
				{
					// The parsed value is discarded. The call only checks, ignoring case, that the
					// family string names a ProcessorFamily member, and it throws otherwise, so
					// GetHardware then returns nothing.
					Enum.Parse(typeof(ProcessorFamily), family, true);
				}
				else
				{
					// A null family is still reported, as the value "Unknown".
					family = "Unknown";
				}

				item.Name = "Family";
				item.Value = family;
				item.Category = "Processor";
				item.Id = "ProcessorFamily";
				hardwares.Add(item);
				return hardwares;
			}
		}

		public void Initialize(bool useDirectConnect, string simulationFile)
		{
			if (!this.initialized)
			{
				this.initialized = true;

				// Direct Connection mode
				if (useDirectConnect)
				{
					this.DirectConnect = true;
					// In direct-connect mode, a connection carrying the simulation file is
					// registered as the IDirectServerConnection instance. The singleton
					// registrations below run in both modes.
					var connection = new DirectServerConnection();
					connection.UpdateSimulationFile(simulationFile);
					IoC.RegisterInstance<IDirectServerConnection>(connection);
				}

				IoC.RegisterSingleton<IIntelGraphicsTuningModel, IntelGraphicsTuningModel>();
				IoC.RegisterSingleton<IRegistryAbstraction, RegistryAbstraction>();
				IoC.RegisterSingleton<XtuCoreClient.IUiPlatformDetect, XtuCoreClient.UiPlatformDetect>();
				IoC.RegisterSingleton<Intel.Overclocking.SDK.ProcessLauncher.IProcessLibrary, BravaRex.Core.Client.Launcher.UiProcessLauncher>();
			}
		}

		// Shuts down client lib
		public void Close()
		{
			// Only a stress tester created through StressTesting is cancelled. The cached SDK
			// libraries are left as they are.
			if (this.stressTesting != null)
			{
				this.stressTesting.CancelTest();
			}
		}

		/// <summary>
		/// Attempts to load simulation file for XTU core stress test
		/// </summary>
		/// <returns>Simultion data, null if load fails</returns>
		private static Simulation.StressSimulation LoadStressSimulation()
		{
			// The simulation file is looked for only as stress.txt in the Intel app data
			// directory.
			var stressFile = Path.Combine(FileSystemCommon.IntelAppDataDirectory, "stress.txt");

			// Return null if no simulation file present
			if (!File.Exists(stressFile))
			{
				Log.LogInformation("No System text simulation file located");
				return null;
			}

			try
			{
				using (var file = File.OpenText(stressFile))
				{
					var contents = file.ReadToEnd();
					var sims = TableReader<Simulation.StressSimulation>.ReadItems(contents);
					// Exactly one table row is accepted. A file with zero or several rows falls
					// through and returns null.
					if (sims.Count == 1)
					{
						return sims[0];
					}
				}
			}
			catch (Exception ex)
			{
				// Read or parse exceptions are logged and swallowed, so the caller gets null and
				// falls back to the real test.
				Log.LogError(ex + "Exception loading stress simulation");
			}

			return null;
		}
	}
}
