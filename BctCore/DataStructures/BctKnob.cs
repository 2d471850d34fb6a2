namespace BctCore.DataStructures
{
    using System.Collections.Generic;
    using BravaRex.Common;

    /// <summary>
    /// This class encapsulates the set of information (control id, control name, etc) as well as the union of display and value data
    /// that is being read from and or written to the SMI driver.  It serves as the primary mechanism for the tuning tab working with data
    /// for individual controls, and contains the default and current values for that control, as well as a set of validation
    /// errors where applicable.
    /// </summary>
    public class BctKnob
    {
        /// <summary>
        /// Starts with an empty result list so errors can be added without a null check.
        /// </summary>
        public BctKnob()
        {
            this.ValidationResults = new List<ControlValidationResult>();
        }

        /// <summary>
        /// Gets or sets the UInt value of the control ID.
        /// </summary>
        public uint Id { get; set; }

        /// <summary>
        /// Gets the name of the control derived from the control id.
        /// </summary>
        public string Name => ControlIdHelper.ControlIdToControlName(this.Id);

        /// <summary>
        /// Display values from the ACPI supported list; null when the control lists none.
        /// </summary>
        public IEnumerable<decimal> SupportedValues
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the interval between two adajacent values.
        /// Is UInt with multiplier 100 (e.g. 1000 equals 10).
        /// </summary>
        public uint Precision { get; set; }

        /// <summary>
        /// Gets or sets the control value as it gets read from BIOS on startup.
        /// </summary>
        public uint DefaultBiosValue { get; set; }

        /// <summary>
        /// Gets or sets the BIOS read for the control.
        /// </summary>
        public uint ActiveBiosValue { get; set; }

        /// <summary>
        /// Gets or sets the control value as reported by the Driver on startup.
        /// </summary>
        public decimal DefaultValue { get; set; }

        /// <summary>
        /// Gets or sets the driver read for the control.
        /// </summary>
        public decimal ActiveValue { get; set; }

        /// <summary>
        /// Gets or sets the lower bound of the control as reported in the BIOS.
        /// </summary>
        public uint MinBiosValue { get; set; }

        /// <summary>
        /// Gets or sets the upper bound value of the control as reported in the BIOS.
        /// </summary>
        public uint MaxBiosValue { get; set; }
        
        /// <summary>
        /// Gets or sets the lower bound of the control as reported by the Driver.
        /// </summary>
        public int MinDisplayValue { get; set; }

        /// <summary>
        /// Gets or sets the upper bound of the control by the Driver.
        /// </summary>
        public int MaxDisplayValue { get; set; }

        /// <summary>
        /// Gets or sets the number of values for the control.
        /// </summary>
        public uint ValueCount { get; set; }

        /// <summary>
        /// Gets or sets the UInt32 value of the flags as sent by the BIOS when enumerating the hardware.
        /// </summary>
        public uint Flags { get; set; }

        /// <summary>
        /// Gets the control value type, "Continuous" or "Discrete"
        /// </summary>
        public string ValueType
        {
            // 65535 as ValueCount marks a control as discrete; every other count is treated as
            // continuous.
            get { return this.ValueCount == 65535 ? "Discrete" : "Continuous"; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the control passed validation.
        /// </summary>
        public bool IsValid { get; set; }

        /// <summary>
        /// Gets or sets a value indicating that the control contains errors from its BIOS, Driver, or BIOS to Driver inspection.
        /// </summary>
        public bool Shaded { get; set; }

        /// <summary>
        /// Gets or sets the list of validation errors that are captured for this control as the result of validation checks.
        /// </summary>
        public List<ControlValidationResult> ValidationResults { get; set; }
    }
}
