using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using System.ServiceModel;

using System.Linq;
using System.Threading;

namespace XtuUiLauncher
{
    internal static class Program
    {
        private static Launcher launcherInstance;
        private static Process tuningUiProcess;

        private static void LaunchXtuUi(string[] args)
        {
            try
            {
                string executingDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string uiPath = Path.Combine(executingDirectory, "PerfTune.exe");

                // Don't assume any spaces in the arguments are quoted and add
                // them back in if necessary.
                var uiProcessInfo = new ProcessStartInfo(uiPath, String.Join(" ",
                                                         args.Where(a => a != null)
                                                             .Select(v => v.IndexOf(' ') != -1 ? String.Format("\"{0}\"", v) : v)
                                                             .ToArray()));
                tuningUiProcess = Process.Start(uiProcessInfo);

                tuningUiProcess.WaitForInputIdle();
            }
            catch (Exception e)
            {
                // Log any exceptions, but continue because we still want to
                // clean up things here, and don't just want to call regular
                // shutdown
                BravaRex.Common.Log.LogError(e + "Exception caught attempting to start the UI process");
            }
            finally
            {
                // Purposely not using a mutex to sync with the main thread - just using
                // Application.Exit() plays well either way.
                BravaRex.Common.Log.LogInformation("Closing foreground hack form");

                Application.Exit();
            }
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification="Handled by using statement")]
        [STAThread]
        private static int Main(string[] args)
        {
            BravaRex.Common.Log.Initialize("XtuUiLauncher", BravaRex.Common.FileSystemCommon.XtuLogDataDirectory);

            try
            {
                // Attempt to create the launcher instance (internal services)
                bool creationSucceeded = Launcher.TryCreateLauncher(out launcherInstance);

                BravaRex.Common.Log.LogInformation("Starting the XTU UI");
                // Initiate a minimal cover hack so our UI doesn't get switched out of focus
                using (var form = new Form()
                {
                    FormBorderStyle = FormBorderStyle.None,
                    ShowInTaskbar = false,
                    Opacity = 0.0,
                    Size = new System.Drawing.Size(1, 1),
                })
                {
                    // The UI is started once the form runs, so that Application.Exit finds it open.
                    form.Shown += (sender, e) => ThreadPool.QueueUserWorkItem((ctx) => { LaunchXtuUi(args); });
                    Application.Run(form);
                }

                // If we didn't create the launcher instance correctly, then just shutdown as we
                // don't want the launcher's UI to be the caller's process.
                if (!creationSucceeded)
                {
                    BravaRex.Common.Log.LogInformation("Not current instance of the launcher, or error initializing - Exiting launcher immediately");
                    return -2;
                }

                // Back in the main thread here - the UI process has been started, and we've gotten the PID
                // of the process. Now put this thread in a wait state until the UI process is done, and we'll
                // bubble up the exit code.
                tuningUiProcess.WaitForExit();

                BravaRex.Common.Log.LogInformation("Xtu UI Process Completed - Returning Exit Code {0}", tuningUiProcess.ExitCode);

                return tuningUiProcess.ExitCode;

            }
            catch (Exception e)
            {
                BravaRex.Common.Log.LogError(e + "Unhandled exception caught");

                return -1;
            }
            finally
            {
                if (launcherInstance != null)
                {
                    launcherInstance.Dispose();
                    launcherInstance = null;
                }
            }
        }
    }
}
