/*
 * Lets only one launcher core run at a time by owning a named mutex, and hosts a UiLauncherService
 * on a local named-pipe endpoint so other processes can ask it to start programs. The constructor
 * is private, so TryCreateLauncher is the way in. It reports false when another process already
 * holds the mutex or the service host fails to open. Dispose closes the mutex and the host that a
 * successful construction left open.
 */
using System;
using System.Threading;
using System.ServiceModel;

namespace XtuUiLauncher
{
    public sealed class Launcher : IDisposable
    {
        /// <summary>
        /// Every launcher process uses this same name, so only the first one to create the mutex
        /// gets to go on.
        /// </summary>
        private const string UiLauncherMutexName = @"XtuUiLauncherMutex";
        private const string UiLauncherBindingUri = @"net.pipe://localhost/XtuUiLauncher/Launcher";

        private readonly ServiceHost launcherServiceHost;
        private readonly Mutex launcherMutex;
        private readonly UiLauncherService launcherInstance = new UiLauncherService();

        private Launcher()
        {
            BravaRex.Common.Log.LogInformation("Initializing Launcher");

            try
            {
                bool createdNew;
                // createdNew tells whether this process created the mutex. When another process
                // already has it, the handle only refers to the existing mutex, and this process
                // gets no ownership.
                launcherMutex = new Mutex(true, UiLauncherMutexName, out createdNew);

                if (!createdNew)
                {
                    BravaRex.Common.Log.LogWarning("Mutex already exists - Launcher already running, pass arguments through");
                    launcherMutex.Close();
                    // The throw aborts construction, and TryCreateLauncher turns it into a false
                    // return.
                    throw new InvalidOperationException("Launcher core already running in another instance");
                }

                // Start the IPC remoting services to listen for UI requests
                BravaRex.Common.Log.LogInformation("Starting launcher remoting service");
                var binding = new NetNamedPipeBinding();
                // Passing a ready-made object makes that one instance serve every call, which the
                // service's InstanceContextMode.Single attribute allows.
                launcherServiceHost = new ServiceHost(launcherInstance);
                launcherServiceHost.AddServiceEndpoint(typeof(BravaRex.Core.Client.Launcher.IXtuUiLauncher), binding, UiLauncherBindingUri);
                launcherServiceHost.Open();
                BravaRex.Common.Log.LogInformation("Launcher remoting service started.");
            }
            catch (Exception e)
            {
                // Whatever was opened before the failure is closed and nulled here, and the
                // exception is rethrown so the caller still sees construction fail.
                BravaRex.Common.Log.LogError(e + "Exception caught attempting to set up launcher remoting service");
                if (launcherServiceHost != null)
                {
                    launcherServiceHost.Close();
                    launcherServiceHost = null;
                }
                if (launcherMutex != null)
                {
                    launcherMutex.Close();
                    launcherMutex = null;
                }

                throw;
            }
        }

        /// <summary>
        /// Gives true with a live instance, or false with null on any exception from the
        /// constructor. The caller owns a true result and must Dispose it.
        /// </summary>
        public static bool TryCreateLauncher(out Launcher instance)
        {
            instance = null;
            try
            {
                instance = new Launcher();

                return true;
            }
            catch
            {
                return false;
            }
        }

        public void Dispose()
        {
            BravaRex.Common.Log.LogInformation("Disposing of Launcher");

            if (launcherMutex != null)
            {
                launcherMutex.Close();
            }

            if (launcherServiceHost != null)
            {
                launcherServiceHost.Close();
            }

            GC.SuppressFinalize(this);
        }
    }
}
