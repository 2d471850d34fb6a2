using System.Collections.Generic;
using BctCore.DataStructures;

namespace BctCore.Interfaces
{
    /// <summary>
    /// This interface defines the outlined behavioral methods that the TunableControlsModel component requires when working with
    /// standard dataflow between the view (user interface components) and the controller, which has an instance of the necessary
    /// object instance contained in Unity via dependency injection.
    /// </summary>
    public interface ITunableControlsModel
    {
        /// <summary>
        /// Gets a List representing the set of controls that have valid data entered for both BIOS and Driver, which are handled on the
        /// Tuning Tab user interface display through the use of knob type controls.
        /// </summary>
        List<BctKnob> TunableControls { get; }

        /// <summary>
        /// Retrieves the hardware value for the supplied control id and display value, allowing conversion between
        /// data values in the device and display values in the UI.
        /// </summary>
        /// <param name="controlId">Id of the control for which to find the data value representing its settings</param>
        /// <param name="displayValue">The displayed value of the control at time of method call</param>
        /// <returns>The hardware value mapped to the display value, or 0 if none is found</returns>
        uint FindDataValue(uint controlId, decimal displayValue);

        /// <summary>
        /// Converts a SMI hardware value for a requested control into a decimal display value for a given control.
        /// </summary>
        /// <param name="controlId">Control id for which to find the value</param>
        /// <param name="hardwareValue">A uint representing the requested hardware value for the control</param>
        /// <returns>A decimal which is the display value mapped to the supplied hardware value</returns>
        decimal FindHardwareValue(uint controlId, uint hardwareValue);

        /// <summary>
        /// This method is used to request the system watchdog to trigger a restart, for the purpose of loading the new requested
        /// control values.
        /// </summary>
        void PerformSmiRestart();

        /// <summary>
        /// Dumps the tunable controls as a table, for debugging.
        /// </summary>
        /// <returns>A string containing the current state of the hardware access.</returns>
        string DumpControls();

        /// <summary>
        /// Generates a dictionary to represent the possible setting values (key) for a given control with matching hardware values (value).
        /// </summary>
        /// <param name="controlId">Control Id for which to retrieve the supported values dictionary.</param>
        /// <returns>A Dictionary representing the {display value, hardware value} pairs for the requested control.</returns>
        Dictionary<decimal, uint> GetSupportedValueDictionary(uint controlId);
    }
}
