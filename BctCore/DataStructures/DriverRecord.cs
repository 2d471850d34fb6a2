namespace BctCore.DataStructures
{
    /// <summary>
    /// Struct containing the relevant contents of a device call.
    /// Pretty simplistic as the DriverTab cares mostly about just printing the name
    /// of the call and checking whether it succeed or not.
    /// </summary>
    public struct DriverRecord
    {
        /// <summary>
        /// Gets or sets the name of the device call.
        /// </summary>
        public string MethodName
        {
            // Shown as the name of the call and checked with the status fields for success.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the content of the device call input field as a string.
        /// </summary>
        public string Input
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the content of the device call result as a string.
        /// </summary>
        public string Output
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the contents of the raw output buffer as an array.
        /// </summary>
        public byte[] Data
        {
            // Raw output buffer; OutputLength gives its number of bytes.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the exception message, if any.
        /// </summary>
        public string Exception
        {
            // Null or empty when the call did not throw.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the device call status code.
        /// </summary>
        public long StatusCode
        {
            // Status returned by the device call, separate from the Win32 ErrorCode.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the Win32 Error Code
        /// </summary>
        public uint ErrorCode
        {
            // Win32 error code of the call, read alongside StatusCode.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the number of bytes in the output buffer.
        /// </summary>
        public long OutputLength
        {
            // Number of bytes in the output buffer, held apart from Data.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the path to the driver image.
        /// </summary>
        public string ImagePath
        {
            get;
            set;
        }
    }
}
