namespace BravaRex.Core.Client.AutoTuning
{
    /// <summary>
    /// Enumeration representing the states our auto tuning engine can be in.  Note, not all
    /// of the devices and algorithms will support all of these different states.
    /// </summary>
    public enum AutoTuneState
    {
        /// <summary>
        /// None is the first member, so its value is 0 and it is the default of an unset field.
        /// </summary>
        None,           // Indicates either autotuning has not yet started
        Initializing,   // Indicates we are in initialization mode
        Running,        // Indicates we are running a tuning algorithm
        Complete,       // Indicates the algorithm completed successfully
        Failed,         // Indicates the algorithm failed
        Canceled        // Indicates the tuner was cancelled
    }
}
