namespace BctCore.Interfaces
{
    using System.Collections.Generic;
    using BctCore.DataStructures;

    /// <summary>
    /// This interface represents the outlined behavioral methods for the component that retains the data for the AcpiRecordsModel - a
    /// component that allows for interacting with user interface components. They implement the four necessary bits of information
    /// around each request - method name, input, output and status portions.
    /// </summary>
    public interface IAcpiRecordsModel
    {
        /// <summary>
        /// Gets the DriverRecord's List to enable returning the raw data from the device calls up the hierarchy to the view code.
        /// </summary>
        List<DriverRecord> AcpiRecordList { get; }

        /// <summary>
        /// Provides the logic to actually extract and prepare the ACPI HardwareServices reference to extract the cached driver interaction
        /// history for the current run.
        /// </summary>
        void Initialize();
    }
}
