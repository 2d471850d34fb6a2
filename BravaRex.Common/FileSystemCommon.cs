using System;
using System.IO;

namespace BravaRex.Common
{
    /// <summary>
    /// The folders the programs keep their data and logs in.
    /// </summary>
    public static class FileSystemCommon
    {
        public static string IntelAppDataDirectory
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Intel"); }
        }

        public static string XtuDataDirectory
        {
            get { return Path.Combine(IntelAppDataDirectory, "Xtu"); }
        }

        public static string BetLogDataDirectory
        {
            get { return Path.Combine(IntelAppDataDirectory, "Bet", "Logs"); }
        }

        public static string XtuLogDataDirectory
        {
            get { return Path.Combine(XtuDataDirectory, "Logs"); }
        }
    }
}
