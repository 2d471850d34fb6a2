/*
 * Builds the client-side list of monitors and reads their values, over either a direct connection
 * or a named-pipe WCF channel. Initialize must run first. It loads the monitor metadata, picks the
 * connection path from whether IDirectServerConnection is registered, then asks the server for its
 * monitor ids and turns each into a ClientMonitor. Ping and GetValue forward straight to whichever
 * connection was chosen. GetAvailableMonitors hands back the list Initialize filled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.ServiceModel;
using BravaRex.Common;
using Intel.Overclocking.SDK.XtuMetadata;

namespace BravaRex.Core.Client
{
    /// <summary>
    /// Provides access to all public calls to the WCF IMonitoringService service.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable",
        Justification = "Dispose SCA rule is being ignored")]
    public class MonitoringConnection : Intel.Overclocking.SDK.Monitoring.IMonitoringLibrary
    {
        /// <summary>
        /// Filled by Initialize and returned as this same instance by GetAvailableMonitors.
        /// Initialize never clears it, so a second call appends another set.
        /// </summary>
        private List<ClientMonitor> availableMonitors = new List<ClientMonitor>();
        /// <summary>
        /// Supplies names, units and format strings by monitor id. It is created in Initialize
        /// before any monitor is built.
        /// </summary>
        private MonitorMetadataManager monitorMetadata;
        /// <summary>
        /// Null when the pipe connection failed. Ping and GetValue use it without a check, so
        /// Initialize must have connected first.
        /// </summary>
        private IXtuMonitoring monitoringConnection;
        /// <summary>
        /// Created once on the first pipe connect and reused for every later channel.
        /// </summary>
        private ChannelFactory<IXtuMonitoring> monitoringChannelFactory;
        /// <summary>
        /// Guards the lazy creation of the channel factory and each CreateChannel call.
        /// </summary>
        private object synchObject = new object();

        public List<ClientMonitor> GetAvailableMonitors()
        {
            return availableMonitors;
        }

        public void Ping()
        {
            monitoringConnection.Ping();
        }

        public void Initialize()
        {
            // Takes the direct path when IDirectServerConnection has been registered with IoC,
            // otherwise the pipe path.
            this.Initialize(IoC.IsRegistered<IDirectServerConnection>());
        }

        public void Initialize(bool directConnect)
        {
            monitorMetadata = new MonitorMetadataManager();
            monitorMetadata.Initialize();
           
            if (directConnect)
            {
                monitoringConnection = DirectConnect();
            }
            else
            {
                monitoringConnection = Connect();
            }

            // Build up a collection of client monitors

            if (monitoringConnection != null)
            {
                // A failed pipe connect leaves the connection null, so no monitors are added and
                // the list stays empty.
                foreach (XtuMonitorData m in monitoringConnection.GetMonitorIds())
                {
                    availableMonitors.Add(CreateClientMonitor(m.Id));
                }
            }
        }

        public decimal GetValue(uint id)
        {
            return monitoringConnection.GetValue(id);
        }

        private static IXtuMonitoring DirectConnect()
        {
            IDirectServerConnection connection = IoC.Resolve<IDirectServerConnection>();
            IXtuMonitoring monitor = connection.Monitoring;

            // Registers the current process id with the server. Unlike the pipe path, the returned
            // flag is not checked, and the monitor is returned either way.
            monitor.Connect(Process.GetCurrentProcess().Id);
            return monitor;
        }

        private IXtuMonitoring Connect()
        {
            IXtuMonitoring monitor = null;

            lock (synchObject)
            {
                if (monitoringChannelFactory == null)
                {
                    NetNamedPipeBinding binding = new NetNamedPipeBinding();
                    monitoringChannelFactory = new ChannelFactory<IXtuMonitoring>(binding, "net.pipe://localhost/ExtremeTuningUtility/Monitoring");
                }

                // Each call gets its own channel from the shared factory. The connect attempt
                // below runs outside the lock.
                monitor = monitoringChannelFactory.CreateChannel();
            }

            try
            {
                if (monitor.Connect(Process.GetCurrentProcess().Id))
                {
                    Log.LogInformation("Connection established to server");
                    return monitor;
                }

                // Both this false result and an exception fall through to abort the channel and
                // return null.
                Log.LogError("Connection attempt to XTU server returned false");
            }
            catch (Exception ex)
            {
                Log.LogError(ex, "Exception occurred attempting to connect to XTU server");
            }

            ((ICommunicationObject)monitor).Abort();
            return null;
        }

        /// <summary>
        /// Creates a client monitor collection item based on the passed in monitor id
        /// </summary>
        private ClientMonitor CreateClientMonitor(uint monitorId)
        {
            // Look up the monitor data from the id
            ClientMonitor monitor = new ClientMonitor();
            monitor.Id = monitorId;

            // Look it up in the metadata tables to get the display information
            XtuMonitorData servermonitor = monitoringConnection.GetMonitorIds().Find(m => m.Id == monitorId);
            // The range comes from the server entry found just above. The server's id list is
            // fetched again for every monitor built, and Find returns the first entry with a
            // matching id.
            monitor.Minimum = servermonitor.Minimum;
            monitor.Maximum = servermonitor.Maximum;

            MonitorMetadata serverdata;
            // When metadata exists, the name and units come from it, and the format string is
            // replaced only when it is non-empty, keeping whatever the new ClientMonitor already
            // had. Without metadata, an id of 42 gives the name "42".
            if (monitorMetadata.TryGetMonitor(monitorId, out serverdata))
            {
                monitor.Name = serverdata.Name;
                monitor.Units = serverdata.Units;
                if (!String.IsNullOrEmpty(serverdata.FormatString))
                {
                    monitor.FormatString = serverdata.FormatString;
                }
            }
            else
            {
                // For some reason we couldn't find the metadata stuff, so just use the id for
                // the name
                monitor.Name = monitor.Id.ToString();
            }

            return monitor;
        }
    }
}
