namespace BctCore.Interfaces
{
    /// <summary>
    /// This interface represents the outlined behavioral methods for the WatchdogModel component that manages system watchdog state and
    /// helper methods.
    /// </summary>
    public interface IWatchdogModel
    {
        /// <summary>
        /// Gets a value indicating whether the watchdog is enabled or disabled.
        /// </summary>
        bool Enabled
        {
            // Read only; the interface exposes no way to change the watchdog state.
            get;

        }
    }
}
