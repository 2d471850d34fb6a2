/*
 * Implements IXtuUiLauncher for the named-pipe endpoint that Launcher hosts, so remote callers can
 * start programs through this process. TryShellExecute launches through the shell and can mark the
 * result topmost. TryStartProcess launches through ProcessHelper with a fixed SID string. Each
 * returns the new PID through out. On failure each returns false with pid -1, catching and logging
 * any exception, and each disposes the Process object after reading its Id.
 */
using System;
using System.Diagnostics;
using System.ServiceModel;

using BravaRex.Core.Client.Launcher;
using BravaRex.Common;

namespace XtuUiLauncher
{
    /// <summary>
    /// Single mode keeps one object for all calls, which Launcher needs because it hands a prebuilt
    /// instance to ServiceHost.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class UiLauncherService : IXtuUiLauncher
    {
        public UiLauncherService()
        {
        }

        public bool TryShellExecute(string shellExec, string args, bool launchTopMost, out int pid)
        {
            Log.LogInformation("TryShellExecute Called - Exec: {0}, Args: {1}", shellExec, args);

            try
            {
                var startInfo = new ProcessStartInfo(shellExec, args) { UseShellExecute = true };
                var process = Process.Start(startInfo);

                // With UseShellExecute, Process.Start can return null when no new process was
                // started. That case is reported as false with pid -1.
                if (process == null)
                {
                    Log.LogWarning("Did not receive process info from shell execute request - not necessarily a failure, but returning one");
                    pid = -1;
                    return false;
                }

                if (launchTopMost)
                {
                    // This runs only when the caller asks for it, and before the Id is read.
                    NativeMethods.SetWindowTopMost(process.Handle);
                }

                // The Id is read before Dispose, because disposing frees the Process object's
                // resources without ending the process itself.
                pid = process.Id;
                process.Dispose();

                Log.LogInformation("Process shelled - PID: {0}", pid);

                return true;
            }
            catch (Exception e)
            {
                // Any exception, such as a missing file, becomes false with pid -1, so the remote
                // caller gets an ordinary result.
                Log.LogError(e + "Exception caught attempting to shell execute command");
                pid = -1;
                return false;
            }
        }

        public bool TryStartProcess(string path, string args, bool suppressWindow, out int pid)
        {
            Log.LogInformation("TryStartProcess Called - Path: {0}, Args: {1}, Suppress Window: {2}",
                path,
                args,
                suppressWindow);

            try
            {
                // A fixed SID string and the window flag go to ProcessHelper, and a null result
                // means nothing was started.
                var process = ProcessHelper.LaunchProcessWithSid("S-1-16-8192", path, args, suppressWindow);

                if (process == null)
                {
                    Log.LogWarning("Unable to start specified process");
                    pid = -1;
                    return false;
                }

                pid = process.Id;
                process.Dispose();

                Log.LogInformation("Process started - PID: {0}", pid);

                return true;
            }
            catch (Exception e)
            {
                Log.LogError(e + "Exception caught attempting to start process");
                pid = -1;
                return false;
            }
        }
    }
}
