/*
 * Every level method passes its tag to Write, which builds the message and then appends one
 * timestamped line under a lock. Initialize sets the target path under the same lock. A failed
 * Initialize turns logging off, and failed appends are dropped.
 */
using System;
using System.Globalization;
using System.IO;

namespace BravaRex.Common
{
    /// <summary>
    /// Writes the program's log to {name}.log in the directory given to Initialize.
    /// Nothing is written before Initialize.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// Guards logFilePath and serializes appends, so lines from different threads do not
        /// interleave.
        /// </summary>
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Null means logging is off, either before Initialize or after it failed.
        /// </summary>
        private static string logFilePath;

        public static void Initialize(string name, string directory)
        {
            lock (SyncRoot)
            {
                try
                {
                    // Makes any missing folders and does nothing if they exist. If this throws,
                    // logging is turned off and the error does not reach the caller.
                    Directory.CreateDirectory(directory);
                    // For example, name "Service" gives Service.log in that directory. A later
                    // call redirects all further lines.
                    logFilePath = Path.Combine(directory, name + ".log");
                }
                catch (Exception)
                {
                    // This also cancels a path set by an earlier successful call.
                    logFilePath = null;
                }
            }
        }

        public static void LogInformation(string format, params object[] args)
        {
            Write("Information", format, args);
        }

        public static void LogWarning(string format, params object[] args)
        {
            Write("Warning", format, args);
        }

        public static void LogError(string format, params object[] args)
        {
            Write("Error", format, args);
        }

        public static void LogImportant(string format, params object[] args)
        {
            Write("Important", format, args);
        }

        public static void LogCritical(string format, params object[] args)
        {
            Write("Critical", format, args);
        }

        public static void LogWarning(object value)
        {
            // With null args the text is written unformatted.
            Write("Warning", Convert.ToString(value), null);
        }

        public static void LogError(object value)
        {
            Write("Error", Convert.ToString(value), null);
        }

        public static void LogError(Exception exception, string message)
        {
            // The exception's ToString goes on the line after the message.
            Write("Error", message + Environment.NewLine + exception, null);
        }

        private static void Write(string level, string format, object[] args)
        {
            // Messages without arguments are written as they are: they may hold braces.
            string message = args == null || args.Length == 0
                ? format
                : string.Format(CultureInfo.InvariantCulture, format, args);

            // Formatting happened before the lock, so a bad format with arguments throws
            // FormatException to the caller.
            lock (SyncRoot)
            {
                if (logFilePath == null)
                {
                    return;
                }

                try
                {
                    // Each call opens, appends and closes the file. The line holds local time to
                    // the millisecond, the bracketed level, then the message.
                    File.AppendAllText(
                        logFilePath,
                        string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}", DateTime.Now, level, message, Environment.NewLine));
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
    }
}
