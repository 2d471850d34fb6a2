namespace BctCore.Interfaces
{
    using System.Collections.Generic;
    using BctCore.DataStructures;

    /// <summary>
    /// This interface defines the contracts for components seeking to implement the MVC model for the Msr tab.
    /// </summary>
    public interface IMsrModel
    {
        /// <summary>
        /// Gets the collection of objects containing information from the internal cache of all Msrs on the system.
        /// </summary>
        List<MsrItem> MsrItems { get; }

        /// <summary>
        /// Initializes the model
        /// </summary>
        void Initialize();

        /// <summary>
        /// This method causes the driver to return the values from all Msrs on the system, and update the internal cache.
        /// </summary>
        /// <returns>A string containing all Msrs on the system.</returns>
        string ReadCpuInfo();
    }
}
