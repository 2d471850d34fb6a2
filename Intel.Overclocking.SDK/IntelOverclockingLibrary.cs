using System.IO;
using BravaRex.Common;
using BravaRex.Core.Client;
using Intel.Overclocking.SDK.Monitoring;
using Intel.Overclocking.SDK.Tuning;

namespace Intel.Overclocking.SDK
{
    /// <summary>
    /// The SDK's entry: a client library whose tuning and monitoring it hands on. Where system.txt
    /// stands in the app data directory the client connects directly to the core server over that
    /// simulation, else to the service.
    /// </summary>
    public class IntelOverclockingLibrary
    {
        private readonly ClientLibrary client = new ClientLibrary();

        public ITuningLibrary TuningLib => this.client.Tuning;

        public IMonitoringLibrary MonitoringLib => this.client.Monitoring;

        public void Initialize()
        {
            var simulationFile = Path.Combine(FileSystemCommon.IntelAppDataDirectory, "system.txt");
            IoC.RegisterInstance<IClientLibrary>(this.client);
            this.client.Initialize(File.Exists(simulationFile), simulationFile);
        }
    }
}
