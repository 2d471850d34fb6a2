namespace BravaRex.XtuApplication
{
    /// <summary>
    /// Meta data for tuning controls dependencies
    /// </summary>
    public class DependencyItem
    {
        /// <summary>
        /// Gets or sets the ControlId 
        /// </summary>
        public uint ControlId { get; set; }

        /// <summary>
        /// Gets or sets the Value
        /// </summary>
        public decimal Value { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether is enabled
        /// </summary>
        public bool Enabled { get; set; }
    }
}
