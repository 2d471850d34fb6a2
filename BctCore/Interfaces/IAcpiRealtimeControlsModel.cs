namespace BctCore.Interfaces
{
    using System.Collections.Generic;
    using BctCore.DataStructures;

    /// <summary>
    /// Defines the set of actions and properties implemented by any component seeking to work with the ACPI API
    /// Realtime Tuning control functions
    /// </summary>
    public interface IAcpiRealtimeControlsModel
    {
        /// <summary>
        /// Gets the collection of AcpiRealtimeControl objects that represent the list of available realtime possibilities to display
        /// in the TuningRealtimeTab
        /// </summary>
        List<AcpiRealtimeControl> Controls { get; }

        /// <summary>
        /// This method sends a read call to the driver to request the current value for the particular control ID.
        /// </summary>
        /// <param name="id">Identifier for the control to retrieve</param>
        /// <returns>Value currently set for the control ID</returns>
        uint RefreshValue(uint id);

        /// <summary>
        /// This method sends a command to set the value of the specified control to the requested value.
        /// </summary>
        /// <param name="id">Identifier for the control to retrieve</param>
        /// <param name="value">New value to set to the control</param>
        /// <returns>Returns a boolean indicating whether the command to write was successful or not</returns>
        bool ApplyChange(uint id, decimal value);

        /// <summary>
        /// This method instantiates the list of realtime tuning controls and the access created via the ACPI driver
        /// </summary>
        void Initialize();
    }
}
