namespace BctCore.Interfaces
{
    using System.Collections.Generic;
    using BctCore.DataStructures;

    /// <summary>
    /// This interface defines the outlined behavioral methods that the SmiModel component requires when working with standard
    /// dataflow between the view (user interface components) and the controller, which has an instance of the necessary object
    /// instance contained in Unity
    /// </summary>
    public interface ISmiModel
    {
        /// <summary>
        /// Gets the collection of SMI items from the driver, representing decimal values for key overclocking models
        /// that can be read and written to the SMI API.
        /// </summary>
        List<SmiItem> SmiItems { get; }

        /// <summary>
        /// Gets the list of SMI records to enable returning the raw data from the SMI device calls up the hierarchy to the SmiView code.
        /// </summary>
        List<SmiRecord> SmiRecords { get; }

        /// <summary>
        /// Gets a byte array representing the existing state of the changes that would be committed when WriteChanges is invoked.
        /// </summary>
        /// <returns>An array containing the formatted bytes representing all changes.</returns>
        byte[] GetWritePreview();

        /// <summary>
        /// This method will write the entire SMI item collection to BIOS via SMI.
        /// </summary>
        void WriteChanges();

        /// <summary>
        /// This method will allow writing of a single set of values to the system without regard for batching and without
        /// altering the contents of the collection of SMI items.
        /// </summary>
        /// <param name="id">Identifier for the control to write</param>
        /// <param name="value">Value to write to the control ID</param>
        void WriteDirectChange(uint id, uint value);

        /// <summary>
        /// This method refreshes the state of all SmiItems currently in the collection.
        /// </summary>
        /// <returns>The dictionary of control IDs and active values</returns>
        Dictionary<uint, uint> RefreshValues();
    }
}
