using System.Collections.Generic;
using BravaRex.Common;
using BravaRex.HardwareAccess;

namespace BctCore.DataStructures
{
    /// <summary>
    /// This class represents a single SMI value read from the driver.
    /// </summary>
    public class SmiItem
    {
        /// <summary>
        /// Gets or sets the UID of the SMI control.
        /// </summary>
        public uint Id { get; set; }

        /// <summary>
        /// Gets the name given to the SMI control from the supporting config files.
        /// </summary>
        public string Name => ControlIdHelper.ControlIdToControlName(this.Id);

        /// <summary>
        /// Gets or sets the supported values to support the control selection list.
        /// </summary>
        public List<AcpiHardwareControlSetting> SupportedValues { get; set; }

        /// <summary>
        /// Gets or sets the value that will be written when committing all changes to the SMI device.
        /// </summary>
        public AcpiHardwareControlSetting ProposedValue { get; set; }

        /// <summary>
        /// Gets or sets the active value for the SMI control.
        /// </summary>
        public uint ActiveBiosValue { get; set; }

        /// <summary>
        /// Gets or sets the reference value for the SMI control at system boot,
        /// or null if no reference value has been set.
        /// </summary>
        public uint? DefaultBiosValue { get; set; }

        /// <summary>
        /// Gets or sets the reference value for the default display value.
        /// </summary>
        public decimal? DefaultDisplayValue { get; set; }

        /// <summary>
        /// Gets or sets the active display value.
        /// </summary>
        public decimal? ActiveDisplayValue { get; set; }
    }
}
