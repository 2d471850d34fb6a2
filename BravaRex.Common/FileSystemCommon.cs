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

        /// <summary>
        /// The folder the programs run from, where the helper programs stand beside them.
        /// </summary>
        public static string XtuBinariesDirectory
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        /// <summary>
        /// The folder for the programs' scratch files; it is made when it is missing.
        /// </summary>
        public static string XtuTempDirectory
        {
            get { return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "Xtu")).FullName; }
        }

        public static string XtuLogDataDirectory
        {
            get { return Path.Combine(XtuDataDirectory, "Logs"); }
        }
    }
}
