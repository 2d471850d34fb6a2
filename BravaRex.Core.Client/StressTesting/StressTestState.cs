namespace BravaRex.Core.Client.StressTesting
{
    /// <summary>
    /// StressTest state enum to indicate what state we are in.
    /// </summary>
    public enum StressTestState
    {
        /// <summary>
        /// None state
        /// </summary>
        None,

        /// <summary>
        /// Test is running
        /// </summary>
        Running,

        /// <summary>
        /// The test completed successfully
        /// </summary>
        Completed,

        /// <summary>
        /// The test was cancelled
        /// </summary>
        Cancelled,

        /// <summary>
        /// The test failed
        /// </summary>
        Failed,

        /// <summary>
        /// Throttling was detected in the CPU during test
        /// </summary>
        ThrottleDetected,

        /// <summary>
        /// the CPU was unable to achieve the required frequency
        /// </summary>
        FrequencyReqdNotMet
    }
}
