namespace BctCore.DataStructures
{
    /// <summary>
    /// This class represents a single overclocking mailbox value read from an OC mailbox.
    /// </summary>
    public class OcMailboxItem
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
        /// Gets or sets the value of the mailbox item.
        /// </summary>
        public int Value { get; set; }

        /// <summary>
        /// Gets or sets the display value of the mailbox item.
        /// </summary>
        public string DisplayValue { get; set; }
    }
}
