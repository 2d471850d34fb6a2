namespace BctCore.Interfaces
{
    using System.Collections.Generic;
    using BctCore.DataStructures;

    /// <summary>
    /// This interface defines the contracts for components seeking to implement the MVC model for the OC mailbox tab.
    /// </summary>
    public interface IOcMailboxModel
    {
        /// <summary>
        /// Gets the collection of objects containing information from the internal cache of all OC mailbox values on the system.
        /// </summary>
        List<OcMailboxItem> OcMailboxItems { get; }

        /// <summary>
        /// The setup method for the model
        /// </summary>
        void Initialize();

        /// <summary>
        /// This method causes the driver to return the values from the OC mailbox, and update the internal cache.
        /// </summary>
        /// <returns>A string containing all OC mailbox values on the system.</returns>
        string ReadCpuInfo();
    }
}
