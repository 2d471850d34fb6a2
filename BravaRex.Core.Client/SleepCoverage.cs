namespace BravaRex.Core.Client
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;
    using BravaRex.Common;

    /// <summary>
    /// Class to supress the sleep state.
    /// </summary>
    public static class SleepCoverage
    {
        /// <summary>
        /// SetThreadExecutionState enumeration.
        /// </summary>
        [Flags]
        private enum EXECUTION_STATE : uint
        {
            /// <summary>
            /// ES_SYSTEM_REQUIRED enum value.
            /// </summary>
            ES_SYSTEM_REQUIRED = 0x00000001,

            /// <summary>
            /// ES_DISPLAY_REQUIRED enum value.
            /// </summary>
            ES_DISPLAY_REQUIRED = 0x00000002,

            /// <summary>
            /// ES_AWAYMODE_REQUIRED enum value.
            /// </summary>
            ES_AWAYMODE_REQUIRED = 0x00000040,

            /// <summary>
            /// ES_CONTINUOUS enum value.
            /// </summary>
            ES_CONTINUOUS = 0x80000000,
        }

        /// <summary>
        /// Method to disable sleep states.
        /// </summary>
        public static void DelaySleep()
        {
            Log.LogInformation("Disabling the system sleep time-out.");
            // ES_CONTINUOUS keeps the system-required flag in force until the next call from this
            // thread, rather than just resetting the idle timer once. Because the state belongs to
            // the calling thread, RestoreSleep has to run on the same thread to undo it.
            SetState(EXECUTION_STATE.ES_SYSTEM_REQUIRED | EXECUTION_STATE.ES_CONTINUOUS);
        }

        /// <summary>
        /// Method to restore sleep states back to default. 
        /// </summary>
        public static void RestoreSleep()
        {
            Log.LogInformation("Re-enabling the system sleep time-out.");
            // Passing ES_CONTINUOUS on its own clears any continuous flags set earlier by this
            // thread, which hands the idle sleep timer back to Windows.
            SetState(EXECUTION_STATE.ES_CONTINUOUS);
        }

        /// <summary>
        /// The sleep time-out is Windows's: where the host has no SetThreadExecutionState, there is
        /// no time-out to change.
        /// </summary>
        private static void SetState(EXECUTION_STATE state)
        {
            try
            {
                SetThreadExecutionState(state);
            }
            catch (Exception e) when (e is EntryPointNotFoundException || e is DllNotFoundException)
            {
                Log.LogWarning("The system sleep time-out cannot be changed here: " + e.Message);
            }
        }

        /// <summary>
        /// SetThreadExecutionState allows a thread to tell Windows not to go to sleep or
        /// shutdown the monitor during an operation - so the monitor is awake when the
        /// user comes back.
        /// </summary>
        /// <param name="state">EXECUTION_STATE enum indicates what state should be set.</param>
        /// <returns>Returns previous state.</returns>
        [DllImport("Kernel32.DLL", CharSet = CharSet.Auto, SetLastError = true)]
        [SuppressMessage("Microsoft.Design", "CA1060:MovePInvokesToNativeMethodsClass", Justification = "Don't want to use native methods class here")]
        private static extern EXECUTION_STATE SetThreadExecutionState(EXECUTION_STATE state);
    }
}
