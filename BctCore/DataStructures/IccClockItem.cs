using System.Collections.Generic;
using BravaRex.Common;

namespace BctCore.DataStructures
{
    /// <summary>
    /// This class maps a suggested display frequency to the frequency written to the clock and to the set of frequencies it matches.
    /// </summary>
    public class IccFrequencyMappingItem
    {
        /// <summary>
        /// Suggested value for the frequency when displaying it.
        /// </summary>
        public decimal DisplayValue { get; set; }

        /// <summary>
        /// The actual value to write to the ICC PLL
        /// </summary>
        public decimal WriteFrequency { get; set; }

        /// <summary>
        /// All frequencies which map to this item.
        /// </summary>
        public IEnumerable<decimal> MatchFrequencies { get; set; }
    }

    /// <summary>
    /// This class represents a single clock output (e.g. Bclk, Dmi, Mult) with all of its associated properties.
    /// </summary>
    public class IccClockItem
    {
        /// <summary>
        /// Gets or sets the ID of the control value associated with the line item, which gets translated -> name in the tooltip.
        /// </summary>
        public uint ControlId { get; set; }

        /// <summary>
        /// Gets the name of the control, resolved from the control ID.
        /// </summary>
        public string ControlName => ControlIdHelper.ControlIdToControlName(ControlId);

        /// <summary>
        /// Gets or sets an ID value that represents the ICC clock id.  This number is sent to the driver
        /// to access the value to read or write.
        /// </summary>
        public uint IccClockId { get; set; }

        /// <summary>
        /// Gets or sets the current value of this clock.
        /// </summary>
        public decimal CurrentValue { get; set; }

        /// <summary>
        /// Gets or sets the current raw clock frequency, in hertz.
        /// </summary>
        public ulong CurrentClockValue { get; set; }

        /// <summary>
        /// Gets or sets the value of this clock at booting.
        /// </summary>
        public decimal BootValue { get; set; }

        /// <summary>
        /// Gets or sets the raw clock frequency of this clock at booting, in hertz.
        /// </summary>
        public ulong BootClockValue { get; set; }

        /// <summary>
        /// Gets or sets the frequency mapping items for this clock.
        /// </summary>
        public IEnumerable<IccFrequencyMappingItem> MatchFrequencies { get; set; }
    }
}
