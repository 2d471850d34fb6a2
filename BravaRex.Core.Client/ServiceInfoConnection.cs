/*
 * Answers system and processor questions by looking up named items on the service-info server,
 * reached either directly or over a named-pipe WCF channel. Initialize picks the path and stores
 * the connection. Each lookup then goes through TryLookupItem or TryLookupIntItem, which return
 * false while that connection is null. The typed helpers turn the returned text into a bool,
 * string or uint and fall back to false, null or 0. The object implements ISystemInfo and
 * IProcessorInfo itself, so the ServiceInfo and Processor properties both return this instance.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.ServiceModel;
using System.Collections.Generic;
using BravaRex.Common;
using Intel.Overclocking.SDK.ServiceInfo;

namespace BravaRex.Core.Client
{
    /// <summary>
    /// Provides access to the IXtuServiceInfo for the client. Takes care of
    /// the requirements of establishing a connection.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable",
        Justification = "No")]
    public class ServiceInfoConnection : IServiceInfoLibrary, ISystemInfo, IProcessorInfo
    {
        /// <summary>
        /// Null until Initialize runs, and also when the pipe connect fails. Every lookup checks it
        /// first.
        /// </summary>
        private IXtuServiceInfo systemInfoConnection;
        private ChannelFactory<IXtuServiceInfo> systemInfoChannelFactory;
        private object synchObject = new object();

        public ISystemInfo ServiceInfo => this;

        public IProcessorInfo Processor => this;

        public void Initialize()
        {
            this.Initialize(IoC.IsRegistered<IDirectServerConnection>());
        }

        public List<ClientSystemInfoItem> GetAvailableSystemInfo()
        {
            // Comes from ClientSystemInfo and does not use the server connection.
            return ClientSystemInfo.GetAvailableSystemInfo();
        }

        public bool IsIntegratedGraphicsPresent()
        {
            string value;
            // A missing or empty item gives false. Otherwise bool.Parse accepts "True" or "false"
            // in any case; for example, "True" gives true.
            return this.TryLookupItem("IsIntegratedGraphicsPresent", out value) && bool.Parse(value);
        }

        public bool IsSystemUnlocked()
        {
            string value;
            return this.TryLookupItem("IsUnlockedPart", out value) && bool.Parse(value);
        }

        public string ProcessorFamily()
        {
            string value;
            // Returns null, not an empty string, when the item is missing or empty.
            return this.TryLookupItem("ProcessorFamily", out value) ? value : null;
        }

        public uint GetLogicalCpuCoreCount()
        {
            int value;
            // For example, "8" gives 8, and a missing or non-numeric item gives 0.
            return this.TryLookupIntItem("NumLogicalCpuCores", out value) ? (uint)value : 0;
        }

        public void Initialize(bool directConnect)
        {
            if (directConnect)
            {
                systemInfoConnection = DirectConnect();
            }
            else
            {
                systemInfoConnection = Connect();
            }
        }

        public bool TryLookupItem(string itemId, out string value)
        {
            // value is set before any return, so callers get string.Empty on the null-connection
            // path and the server's text otherwise.
            value = string.Empty;

            if (systemInfoConnection == null)
            {
                Log.LogError("System info connection was null");
                return false;
            }

            value = systemInfoConnection.LookupItem(itemId);

            // An empty or null reply counts as not found.
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            return true;
        }

        public bool TryLookupIntItem(string itemId, out int value)
        {
            value = 0;

            if (systemInfoConnection == null)
            {
                Log.LogError("System info connection was null");
                return false;
            }

            string itemValue = systemInfoConnection.LookupItem(itemId);
            // int.TryParse fails on null, empty or non-numeric text and leaves value at 0.
            return int.TryParse(itemValue, out value);
        }


        /// <summary>
        /// Indicates to the caller if the watchdog service is running. Returns
        /// false if there is no connection.
        /// </summary>
        public bool IsWatchdogRunning()
        {
            return systemInfoConnection != null && systemInfoConnection.IsWatchdogRunning();
        }

        private static IXtuServiceInfo DirectConnect()
        {
            // The direct path returns the service-info object as is, with no Connect call, unlike
            // the pipe path.
            IDirectServerConnection connection = IoC.Resolve<IDirectServerConnection>();
            return connection.ServiceInfo;
        }

        /// <summary>
        /// Connects to the server using the WCF ServiceInfo service.
        /// </summary>
        private IXtuServiceInfo Connect()
        {
            IXtuServiceInfo serviceInfo = null;

            lock (synchObject)
            {
                if (systemInfoChannelFactory == null)
                {
                    NetNamedPipeBinding binding = new NetNamedPipeBinding();
                    systemInfoChannelFactory = new ChannelFactory<IXtuServiceInfo>(binding, "net.pipe://localhost/ExtremeTuningUtility/ServiceInfo");
                }

                serviceInfo = systemInfoChannelFactory.CreateChannel();
            }

            try
            {
                // This Connect takes no process id, unlike the monitoring channel's.
                if (serviceInfo.Connect())
                {
                    Log.LogInformation("Connection established to server");
                    return serviceInfo;
                }

                // A false reply or an exception both end with the channel aborted and null stored.
                // After that, every lookup reports failure.
                Log.LogError("Connection attempt to XTU server returned false");
            }
            catch (Exception ex)
            {
                Log.LogError(ex, "Exception occurred attempting to connect to XTU server");
            }

            ((ICommunicationObject)serviceInfo).Abort();
            return null;
        }
    }
}
