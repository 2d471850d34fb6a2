/*
 * A WCF service contract with two operations that each launch a process, return whether the launch
 * succeeded, and pass out the new process id through pid.
 */
namespace BravaRex.Core.Client.Launcher
{
    using System.ServiceModel;

    /// <summary>
    /// Interface for accessing XTU.
    /// </summary>
    [ServiceContract]
    public interface IXtuUiLauncher
    {
        [OperationContract]
        bool TryShellExecute(string shellExec, string args, bool launchTopMost, out int pid);

        [OperationContract]
        bool TryStartProcess(string path, string args, bool suppressWindow, out int pid);
    }
}
