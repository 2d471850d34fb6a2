using System.Collections.Generic;
using BravaRex.Core.Client;

namespace Intel.Overclocking.SDK.Monitoring
{
    /// <summary>
    /// The SDK's monitoring: the monitors and the current value of each (MonitoringConnection).
    /// </summary>
    public interface IMonitoringLibrary
    {
        void Initialize();

        List<ClientMonitor> GetAvailableMonitors();

        decimal GetValue(uint id);
    }

    /// <summary>
    /// The monitors that the client reads by name.
    /// </summary>
    public enum BuiltInMonitorId : uint
    {
        ThermalThrottling = 3,
        ProcessorThrottle = 5,
        PowerLimitThrottling = 22,
        CurrentLimitThrottling = 23
    }

    public static class MonitoringLibrary
    {
        public static IMonitoringLibrary Instance { get; } = new MonitoringConnection();
    }
}
