namespace BravaRex.Core.Client.Launcher
{
    using System.Diagnostics;

    /// <summary>
    /// The public facing contract for launcher exes to abide by.
    /// </summary>
    public interface IProcessLauncher
    {
        /// <summary>
        /// Launches a process as the logged in user (Note: not as Administrator!).
        /// </summary>
        /// <param name="path">The path of the process.</param>
        /// <param name="args">The command-line arguments of the process.</param>
        /// <returns>Process object handle that was created by CreateProcessAsUser.</returns>
        Process LaunchProcessAsUser(string path, string args);

        /// <summary>
        /// Launches a process as the logged in user (Note: not as Administrator!).
        /// </summary>
        /// <param name="path">The path of the process.</param>
        /// <param name="args">The command-line arguments of the process.</param>
        /// <param name="suppressWindow">False to open process window.</param>
        /// <returns>Process object handle that was created by CreateProcessAsUser.</returns>
        Process LaunchProcessAsUser(string path, string args, bool suppressWindow);
    }
}
