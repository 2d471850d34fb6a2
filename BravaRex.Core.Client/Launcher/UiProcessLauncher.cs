/*
 * Forwards process launch requests over a local named pipe to a separate launcher service and
 * turns the process id it reports into a Process object. The two shorter overloads both end in the
 * three-argument version, with the window suppressed. Each call builds and closes its own channel
 * factory, so no connection state is kept between calls; any failure is logged and yields null.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.ServiceModel;
using BravaRex.Common;

namespace BravaRex.Core.Client.Launcher
{
    public class UiProcessLauncher : IProcessLauncher, Intel.Overclocking.SDK.ProcessLauncher.IProcessLibrary
    {
        public const string UiLauncherBindingUri = "net.pipe://localhost/XtuUiLauncher/Launcher";

        public Process LaunchProcess(string path, string args)
        {
            return this.LaunchProcessAsUser(path, args);
        }

        public Process LaunchProcessAsUser(string path, string args)
        {
            return this.LaunchProcessAsUser(path, args, true);
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "all avenues are being covered, SCA just doesn't consider abort a valid dipose route, which it is according to documentation")]
        public Process LaunchProcessAsUser(string path, string args, bool suppressWindow)
        {
            // Declared outside the try so the catch can abort a factory that was opened but not
            // closed. It is set to null after Close, so a later exception does not abort it.
            ChannelFactory<IXtuUiLauncher> chanFactory = null;
            try
            {
                Log.LogInformation("Process Launcher Request - Path: {0}, Args: {1}, Supress Window: {2}", path, args, suppressWindow);
                var binding = new NetNamedPipeBinding();
                chanFactory = new ChannelFactory<IXtuUiLauncher>(binding, new EndpointAddress(UiLauncherBindingUri));
                IXtuUiLauncher connection = chanFactory.CreateChannel();
                int processId = -1;
                bool success = connection.TryStartProcess(path, args, suppressWindow, out processId);
                connection = null;
                chanFactory.Close();
                chanFactory = null;

                if (success)
                {
                    Log.LogInformation("Process reported as started - PID: {0}", processId);
                    // If the reported process has already exited, GetProcessById throws; the catch
                    // below logs that and the method returns null.
                    return Process.GetProcessById(processId);
                }

                Log.LogInformation("Xtu launcher reports being unable to launch the specified process - see the launcher logs for details");
            }
            catch (Exception e)
            {
                Log.LogError(e + "Exception caught attempting to launch process using the XTU UI process launcher");
                if (chanFactory != null)
                {
                    chanFactory.Abort();
                }
            }

            return null;
        }
    }
}
