using BravaRex.Common;

namespace BctCore.DataStructures
{
    /// <summary>
    /// Class representing an XmpControl value for a specific control, as read from the BIOS
    /// </summary>
    public class XmpControl
    {
        /// <summary>
        /// Gets or sets the control ID, which is used to look up the name of the control.
        /// </summary>
        public uint Id { get; set; }

        /// <summary>
        /// Gets the control name, based upon a lookup of the control ID.
        /// </summary>
        public string Name => ControlIdHelper.ControlIdToControlName(this.Id);

        /// <summary>
        /// Gets or sets value of the XMP profile 1 for the control
        /// </summary>
        public decimal Profile1Value { get; set; }

        /// <summary>
        /// Gets or sets value of the XMP profile 2 for the control
        /// </summary>
        public decimal Profile2Value { get; set; }
    }
}
