/*
 * Builds the core server's objects. It swaps in a simulator loaded from a file where that works,
 * initializes the hardware layer, registers the tuning and monitoring implementations as IoC
 * singletons, and wraps the resolved instances in the service classes that XtuService hosts.
 * Initialize must run before the Tuning, Monitoring and ServiceInformation properties are read or
 * Stop is called; until then they and the private fields are null.
 */
using System.IO;
using BctCore;
using BctCore.Models;
using BravaRex.Common;
using BravaRex.HardwareServices.SystemSimulator;
using BravaRex.XtuApplication;

namespace BravaRex.Core.Service
{
    /// <summary>
    /// The core server: the hardware layer as SystemInitialization sets it up (over the simulator
    /// where the simulation file loads), and the tuning, monitoring and service information over it.
    /// </summary>
    public class CoreServer : ICoreServer
    {
        private SystemInitialization systemInitialization;
        private IMonitoring monitoring;

        public IXtuTuning Tuning { get; private set; }

        public IXtuMonitoring Monitoring { get; private set; }

        public IXtuServiceInfo ServiceInformation { get; private set; }

        public void Initialize(string simulationFile)
        {
            var simulator = new BasicSystemSimulator();
            // The simulator replaces the hardware only when the file exists and Load accepts its
            // text. A missing or rejected file leaves the default hardware in place.
            if (File.Exists(simulationFile) && simulator.Load(File.ReadAllText(simulationFile)))
            {
                SystemSimulation.OverloadSimulator(simulator);
            }

            this.systemInitialization = new SystemInitialization();
            this.systemInitialization.Initialize();

            // Every registration comes before the Resolve calls below. The resolved IMonitoring is
            // kept in a field and also passed to MonitoringService, so Stop sees the polling that
            // MonitoringService.Connect started.
            IoC.RegisterSingleton<ITuningAggregation, TuningAggregation>();
            IoC.RegisterSingleton<IDependencyResolution, DependencyResolution>();
            IoC.RegisterSingleton<IDerivedControls, DerivedControls>();
            IoC.RegisterSingleton<IActivationOrdering, ActivationOrdering>();
            IoC.RegisterSingleton<ITuning, XtuTuning>();
            IoC.RegisterSingleton<IMonitoring, XtuMonitoring>();
            IoC.RegisterSingleton<IServiceInformation, ServiceInformation>();

            this.monitoring = IoC.Resolve<IMonitoring>();
            this.Tuning = new TuningService(IoC.Resolve<ITuning>());
            this.Monitoring = new MonitoringService(this.monitoring);
            this.ServiceInformation = new ServiceInfoService(IoC.Resolve<IServiceInformation>());
        }

        public void Stop()
        {
            // Polling only runs once a monitoring client has connected. It is stopped before the
            // hardware layer is disposed.
            if (this.monitoring.IsRunning)
            {
                this.monitoring.Stop();
            }

            this.systemInitialization.Dispose();
        }
    }
}
