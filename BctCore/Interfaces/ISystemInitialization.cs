namespace BctCore.Interfaces
{
    using System;

    /// <summary>
    /// Defines the interface for a class that performs system initialization using ACPI and SMI.
    /// </summary>
    public interface ISystemInitialization : IDisposable
    {
        /// <summary>
        /// Gets a value indicating whether or not the ACPI driver loaded successfully.
        /// </summary>
        bool AcpiDriverLoaded { get; }

        /// <summary>
        /// Gets a value indicating whether or not the BIOS profiling driver loaded successfully.
        /// </summary>
        bool IocBiosLoaded { get; }

        /// <summary>
        /// Gets a value indicating whether or not the system management driver loaded successfully.
        /// </summary>
        bool WatchdogLoaded { get; }

        /// <summary>
        /// Runs the ACPI and SMI initialization.
        /// </summary>
        void Initialize();
    }
}
