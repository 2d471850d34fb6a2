using BravaRex.Common;

namespace PerfTuneCommon
{
    /// <summary>
    /// The UI side's name for the program's log: it writes to BravaRex.Common.Log.
    /// </summary>
    public static class Logging
    {
        public static void LogInfo(string message)
        {
            Log.LogInformation(message);
        }

        public static void LogError(string message)
        {
            Log.LogError(message);
        }
    }
}
