namespace BctCore.DataStructures
{
    /// <summary>
    /// This class represents a single MSR value read from the CPU.
    /// </summary>
    public class MsrItem
    {
        /// <summary>
        /// Gets or sets the name for the value as defined by BIOS.
        /// </summary>
        public string BiosName { get; set; }

        /// <summary>
        /// Gets or sets the name for the value as defined by XTU.
        /// </summary>
        public string XtuName { get; set; }

        /// <summary>
        /// Gets or sets the value of the MSR.
        /// </summary>
        public int Value { get; set; }

        /// <summary>
        /// Gets or sets the display value of the MSR.
        /// </summary>
        public string DisplayValue { get; set; }
    }
}
