namespace BctCore.Interfaces
{
    using System;
    using System.Collections.Generic;
    using BctCore.DataStructures;

    /// <summary>
    /// This interface defines the contracts for working with components and objects that implement the
    /// monitoring model.
    /// </summary>
    public interface IAcpiMonitoringModel
    {
        /// <summary>
        /// Gets the collection of monitors currently available.
        /// </summary>
        IEnumerable<MonitorItem> Monitors { get; }

        /// <summary>
        /// Gets the suggested sampling period as a TimeSpan.
        /// </summary>
        TimeSpan SamplingPeriod { get; }

        /// <summary>
        /// This method causes all of the available monitors to be read, and their state updated based on the
        /// result of that interaction with the driver.
        /// </summary>
        void PerformMonitorRead();
    }
}
