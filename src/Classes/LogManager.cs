/*
 * Writes log lines to a file in the application data folder, one call per line, with a local
 * timestamp, the level, the domain and the message.
 */
using System;
using System.IO;

namespace BackupManager.Classes
{
    /// <summary>
    /// Appends timestamped lines, with their level and domain, to the log file in the application
    /// data folder.
    /// </summary>
    public class LogManager
    {
        public static readonly string LOG_FILE_PATH = Path.Combine(Program.APP_DATA_PATH, "BackupManager.log");
        private readonly object WriteLock = new object();

        /// <summary>
        /// Each level method only selects the level; all formatting and writing happen in Write.
        /// </summary>
        public void Debug(string domain, string message) => Write(LogLevel.Debug, domain, message);
        public void Info(string domain, string message) => Write(LogLevel.Info, domain, message);
        public void Error(string domain, string message) => Write(LogLevel.Error, domain, message);
        public void Fatal(string domain, string message) => Write(LogLevel.Fatal, domain, message);

        private void Write(LogLevel level, string domain, string message)
        {
            // A line looks like "2024-01-31 13:05:09.123 [Error] MainForm: message". The level is
            // printed by its enum name.
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {domain}: {message}";
            // The lock keeps lines from different threads of this process from interleaving. It
            // requires the folder at LOG_FILE_PATH to exist already.
            lock (WriteLock)
            {
                File.AppendAllText(LOG_FILE_PATH, line + Environment.NewLine);
            }
        }
    }
}
