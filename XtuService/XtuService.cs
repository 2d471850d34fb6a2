/*
 * Runs as a Windows service. On start it builds a CoreServer and publishes its three services as
 * WCF endpoints on named pipes under one base address; on stop it closes them and stops the
 * server. Main sets up logging before handing control to the service controller. The opened hosts
 * are kept in a list so that CloseHosts can close each one before the server is stopped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using System.ServiceProcess;
using System.Xml;
using BravaRex.Common;

namespace BravaRex.Core.Service
{
    /// <summary>
    /// Hosts the core server's tuning, monitoring and service information at the addresses and with
    /// the bindings that the clients connect with.
    /// </summary>
    public class XtuService : ServiceBase
    {
        /// <summary>
        /// Each endpoint's address is this base followed by the service's name, such as Tuning.
        /// </summary>
        public const string BaseAddress = "net.pipe://localhost/ExtremeTuningUtility/";

        private readonly List<ServiceHost> hosts = new List<ServiceHost>();
        private CoreServer server;

        public XtuService()
        {
            this.ServiceName = "XtuService";
        }

        public static int Main()
        {
            Log.Initialize("XtuService", FileSystemCommon.XtuLogDataDirectory);
            ServiceBase.Run(new XtuService());
            // ServiceBase.Run blocks until the service has stopped, so 0 is returned only then.
            return 0;
        }

        /// <summary>
        /// Starts the core server over system.txt in the app data directory, where it stands, and opens its hosts.
        /// </summary>
        private void OpenHosts()
        {
            this.server = new CoreServer();
            this.server.Initialize(Path.Combine(FileSystemCommon.IntelAppDataDirectory, "system.txt"));

            // Only the tuning endpoint gets raised limits: messages of up to 20971520 bytes (20
            // MiB) and arrays of up to 250000 elements. The monitoring and service-information
            // endpoints use the binding defaults.
            var tuningBinding = new NetNamedPipeBinding
            {
                ReaderQuotas = new XmlDictionaryReaderQuotas
                {
                    MaxArrayLength = 250000,
                    MaxBytesPerRead = 4096,
                    MaxDepth = 32,
                    MaxNameTableCharCount = 16 * 1024,
                    MaxStringContentLength = 8192,
                },
                MaxReceivedMessageSize = 20971520L
            };
            this.Host(this.server.Tuning, typeof(IXtuTuning), tuningBinding, "Tuning");
            this.Host(this.server.Monitoring, typeof(IXtuMonitoring), new NetNamedPipeBinding(), "Monitoring");
            this.Host(this.server.ServiceInformation, typeof(IXtuServiceInfo), new NetNamedPipeBinding(), "ServiceInfo");
        }

        private void CloseHosts()
        {
            foreach (var host in this.hosts)
            {
                try
                {
                    // If Close throws, the error is logged and Close is tried once more. Should
                    // that also throw, the exception leaves CloseHosts before the list is cleared
                    // and the server is stopped.
                    host.Close();
                }
                catch (Exception e)
                {
                    Log.LogError(e, "Failed to close a service host");
                    host.Close();
                }
            }

            this.hosts.Clear();
            // The server is null if OpenHosts never ran or CloseHosts already ran, hence the
            // null-conditional call.
            this.server?.Stop();
            this.server = null;
        }

        protected override void OnStart(string[] args)
        {
            this.OpenHosts();
        }

        protected override void OnStop()
        {
            this.CloseHosts();
        }

        private void Host(object service, Type contract, NetNamedPipeBinding binding, string name)
        {
            // Building the host over an existing instance requires InstanceContextMode.Single,
            // which each service class declares.
            var host = new ServiceHost(service);
            host.AddServiceEndpoint(contract, binding, BaseAddress + name);
            // A host is added to the list only after Open succeeds, so CloseHosts never sees a
            // host that failed to open.
            host.Open();
            this.hosts.Add(host);
            Log.LogInformation("Hosting {0} at {1}", name, BaseAddress + name);
        }
    }
}
