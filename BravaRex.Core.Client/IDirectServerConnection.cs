/*
 * Bundles the monitoring, service info and tuning objects the direct connection paths resolve,
 * with lifecycle calls.
 */
namespace BravaRex.Core.Client
{
    public interface IDirectServerConnection
    {
        IXtuMonitoring Monitoring { get; }
        IXtuServiceInfo ServiceInfo { get; }
        IXtuTuning Tuning { get; }

        void Initialize();
        void Stop();

        void UpdateSimulationFile(string path);
    }
}
