namespace BctCore.Interfaces
{
    using System.Collections.Generic;

    /// <summary>
    /// This interface defines the contract that all implementers of the RuntimeTurboModel component require to enable logistical
    /// support for the runtime turbo controls.
    /// </summary>
    public interface IRunTimeTurboModel
    {
        /// <summary>
        /// Gets a value indicating the currently active value read from the system managmenet device.
        /// </summary>
        decimal ActiveValue { get; }

        /// <summary>
        /// Gets a value indicating whether or not this control is supported.
        /// </summary>
        bool IsSupported { get; }

        /// <summary>
        /// Gets an enumerable collection of the supported values from the system management device.
        /// </summary>
        IEnumerable<decimal> SupportedValues { get; }

        /// <summary>
        /// Writes the entered value to ACPI.
        /// </summary>
        /// <param name="value">Value to set.</param>
        /// <returns>True if the write succeeded, False if it failed.</returns>
        bool SetActiveValue(decimal value);
    }
}
