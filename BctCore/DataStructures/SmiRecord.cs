using BravaRex.Common;

namespace BctCore.DataStructures
{
    /// <summary>
    /// Class containing the relevant contents of a SMI read/write call.
    /// </summary>
    public class SmiRecord
    {
        /// <summary>
        /// Gets or sets the byte array of output data for the method call, of length BLOCK_SIZE bytes.
        /// </summary>
        public byte[] OutputData { get; set; }

        /// <summary>
        /// Gets or sets the byte array of input data for the method call, of length BLOCK_SIZE bytes.
        /// </summary>
        public byte[] InputData { get; set; }

        /// <summary>
        /// Gets or sets the control code representing the read or write call.
        /// </summary>
        public int ControlCode { get; set; }

        /// <summary>
        /// Gets or sets the return value of the SMI call.
        /// </summary>
        public long ReturnValue { get; set; }

        /// <summary>
        /// Gets or sets the WIN32 or custom error code for the SMI call.
        /// </summary>
        public int ErrorCode { get; set; }

        /// <summary>
        /// Gets or sets the SMI port selector for the call.
        /// </summary>
        public int SmiPortValue { get; set; }
    }
}
