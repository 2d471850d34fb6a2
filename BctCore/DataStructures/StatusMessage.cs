namespace BctCore.DataStructures
{
    /// <summary>
    /// This enum represents an informational/warning/error message.
    /// </summary>
    public enum StatusType
    {
        /// <summary>
        /// A message that contains useful information for the user.
        /// </summary>
        Info = 0,

        /// <summary>
        /// A warning message that does not prevent further action.
        /// </summary>
        Warn,

        /// <summary>
        /// An error message indicating some issue that requires the user to take action.
        /// </summary>
        Error,

        /// <summary>
        /// A message to draw attention to, that is neither a warning nor an error.
        /// </summary>
        Yellow,
    }

    /// <summary>
    /// This class represents a status message.
    /// </summary>
    public class StatusMessage
    {
        /// <summary>
        /// Gets or sets the status type of the message.
        /// </summary>
        public StatusType Status { get; set; }

        /// <summary>
        /// Gets or sets the message.
        /// </summary>
        public string Message { get; set; }
    }
}
