namespace BravaRex.Core.Client
{
    using System;

    /// <summary>
    /// IlenovoUtilConfigConnection interface
    /// </summary>
    public interface IEvritraUtilConfigConnection
    {
        /// <summary>
        /// Gets a value indicating whether gets whether watchdog recovery was enabled on this system
        /// </summary>
        bool WatchdogRecovery { get; }

        /// <summary>
        /// Gets a value indicating whether evritra utility is supported on this system
        /// </summary>
        bool EvritraUtilitySupported { get; }

        /// <summary>
        /// Gets a value indicating whether OC is enabled based on the evritra utilconfig bios settings.
        /// </summary>
        bool OverclockingEnabled { get; }

        /// <summary>
        /// Gets the maximum valid number that the minimum profile can be. Will be 1, 2, or 3.
        /// </summary>
        int MaximumProfileLevel { get; }

        /// <summary>
        /// Gets and sets the current profile level, as specified by the evritra wmi bios setting.
        /// If the information is unavailable, then a 0 will be returned.
        /// </summary>
        int OcProfileLevel { get; set; }

        /// <summary>
        /// Gets the bios specified frequency in Mhz. Does not return a guaranteed freq.
        /// </summary>
        decimal CpuFrequency { get; }

        /// <summary>
        /// Raised when the OC state changes
        /// </summary>
        event Action OcStateChanged;
    }
}
