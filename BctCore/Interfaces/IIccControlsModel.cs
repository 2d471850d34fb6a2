namespace BctCore.Interfaces
{
    using System.Collections.Generic;
    using BctCore.DataStructures;

    /// <summary>
    /// This interface defines the contracts for components seeking to implement the MVC model for the ICC Controls tab.
    /// </summary>
    public interface IIccControlsModel
    {
        /// <summary>
        /// Gets the collection of items that the model will show on the user interface control table.
        /// </summary>
        IEnumerable<IccClockItem> ClockItems { get; }

        /// <summary>
        /// This method causes the ICC clock for the supplied control id to be set to the supplied value.
        /// </summary>
        /// <param name="controlId">Id of the ICC clock to write</param>
        /// <param name="value">Value to write to the clock</param>
        /// <returns>True if the write succeeded, False if it failed.</returns>
        bool Write(uint controlId, decimal value);
    }
}
