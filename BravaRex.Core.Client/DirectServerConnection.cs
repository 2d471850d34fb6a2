/*
 * Creates the core server in-process on first use. It loads XtuCoreServer.dll from the executing
 * assembly's directory and instantiates the one type there that implements ICoreServer. Each of
 * the three properties triggers that lazy initialization under a lock, then returns the matching
 * part of the server. UpdateSimulationFile only matters before the first initialization, because
 * the path is handed to the server once.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.IO;
using System.Reflection;

namespace BravaRex.Core.Client
{
    public class DirectServerConnection : IDirectServerConnection
    {
        private object serverLock = new object();

        private string simulationFile = Path.Combine(BravaRex.Common.FileSystemCommon.IntelAppDataDirectory, "system.txt");

        private ICoreServer server;

        public IXtuServiceInfo ServiceInfo
        {
            get { Initialize(); return this.server?.ServiceInformation; }
        }

        public IXtuMonitoring Monitoring
        {
            get { Initialize(); return this.server?.Monitoring; }
        }

        public IXtuTuning Tuning
        {
            get { Initialize(); return this.server?.Tuning; }
        }

        public void UpdateSimulationFile(string path)
        {
            if (!string.IsNullOrEmpty(path))
            {
                this.simulationFile = path;
            }
        }

        /// <summary>
        /// Expects Initialize, directly or through a property, to have created the server first.
        /// </summary>
        public void Stop()
        {
            this.server.Stop();
        }

        [SuppressMessage(
            "Microsoft.Reliability",
            "CA2001:AvoidCallingProblematicMethods",
            MessageId = "System.Reflection.Assembly.LoadFile",
            Justification = "Debug API")]
        public void Initialize()
        {
            lock (this.serverLock)
            {
                // Together with the lock, this check makes concurrent first calls load and create
                // the server only once.
                if (this.server != null)
                {                    
                    return;
                }

                var directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                
                string coreServerFile = Path.Combine(directory, "XtuCoreServer.dll");

                var assembly = Assembly.LoadFile(coreServerFile);

                if (assembly != null)
                {
                    // Single throws unless exactly one type in the assembly implements
                    // ICoreServer.
                    var coreType = assembly.GetTypes().Where(p => p.GetInterfaces().Contains(typeof(ICoreServer))).Single();
                    this.server = Activator.CreateInstance(coreType) as ICoreServer;
                    this.server.Initialize(this.simulationFile);
                }
            }
        }
    }
}
