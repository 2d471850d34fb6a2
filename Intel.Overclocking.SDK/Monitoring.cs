namespace Intel.Overclocking.SDK.Monitoring
{
    /// <summary>
    /// The SDK's monitoring: the current value of each monitor.
    /// </summary>
    public interface IMonitoringLibrary
    {
        decimal GetValue(uint id);
    }
}
