namespace BctCore.Interfaces
{
    using System.Collections.Generic;
    using BctCore.DataStructures;

    /// <summary>
    /// This interface defines the contracts for components seeking to implement the MVC model for the Xmp tab.
    /// </summary>
    public interface IXmpProfilesModel
    {
        /// <summary>
        /// Gets the collection of profile data to display.
        /// </summary>
        List<XmpControl> XmpProfiles { get; }

        /// <summary>
        /// This method initializes the XMP profile model
        /// </summary>
        void Initialize();

        /// <summary>
        /// Test method to dump table of Ids, names, values
        /// </summary>
        /// <returns>String representing the values table</returns>
        string DumpControls();
    }
}
