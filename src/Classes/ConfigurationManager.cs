/*
 * Keeps application settings as key=value lines in a file under the app data path, loaded into a
 * sorted map only if the given mutex can be taken at once. GetString returns a stored value or
 * records the missing key with its default, and GetBoolean parses on top of it. Set changes the
 * map and restarts a one-second one-shot timer, so a burst of changes is written by a single
 * Flush. Flush writes a temporary file and swaps it in, and Dispose flushes at once before
 * dropping the timer and clearing the map.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Timers;

namespace BackupManager.Classes
{
    class ConfigurationManager : IDisposable
    {
        private static readonly string LOG_DOMAIN = "Configuration";
        private static readonly int AUTO_FLUSH_TIMEOUT = 1000;
        public static readonly string CONFIG_FILE_NAME = "config";
        public static readonly string CONFIG_FILE_PATH = Path.Combine(Program.APP_DATA_PATH, CONFIG_FILE_NAME);
        private SortedDictionary<string, string> Config;
        private System.Timers.Timer AutoFlushTimer;
        private static readonly object FlushLock = new object();

        public ConfigurationManager(Mutex mutex)
        {
            // With a zero timeout the mutex is taken only if it is free right now; otherwise
            // Config and AutoFlushTimer stay null.
            if (mutex.WaitOne(TimeSpan.Zero, true))
            {
                Config = new SortedDictionary<string, string>();
                AutoFlushTimer = new System.Timers.Timer();
                AutoFlushTimer.Interval = AUTO_FLUSH_TIMEOUT;
                // One-shot, so each restart from Set leads to at most one flush.
                AutoFlushTimer.AutoReset = false;
                AutoFlushTimer.Elapsed += OnAutoFlushTimerElapsed;

                try
                {
                    if (!File.Exists(CONFIG_FILE_PATH)) return;

                    foreach (string line in File.ReadAllLines(CONFIG_FILE_PATH))
                    {
                        var split = line.Split('=');
                        // A value that itself contains '=' splits into three or more parts and the
                        // line is skipped, e.g. "a=b=c"; lines with no '=' are skipped too.
                        if (split.Length == 2)
                        {
                            string key = split[0];
                            string value = split[1];
                            // Add throws on a repeated key; the catch below logs it, the remaining
                            // lines go unread, and keys already added stay.
                            Config.Add(key, value);
                        }
                    }
                }
                catch (Exception e)
                {
                    Program.LogManager.Error(LOG_DOMAIN, "An error occurred while parsing application configuration: " + e.Message);
                }
            }
        }

        private void OnAutoFlushTimerElapsed(object sender, ElapsedEventArgs e)
        {
            Flush();
        }

        public string GetString(ConfigurationOption option, string defaultValue = "")
        {
            lock (FlushLock)
            {
                if (Config.ContainsKey(option.ToString()))
                   return Config[option.ToString()];

                // Save default value.
                Config[option.ToString()] = defaultValue;

                return defaultValue;
            }
        }

        public bool GetBoolean(ConfigurationOption option, bool defaultValue)
        {
            // bool.ToString stores "True" or "False", which TryParse reads back; a stored value
            // that does not parse yields defaultValue.
            return bool.TryParse(GetString(option, defaultValue.ToString()), out bool value) ? value : defaultValue;
        }

        public void Set(ConfigurationOption option, object value)
        {
            lock (FlushLock)
            {
                Config[option.ToString()] = value.ToString();
            }
            AutoFlushTimer.Stop();
            AutoFlushTimer.Start();
        }

        private void Flush()
        {
            // The lock is static, so timer-driven and Dispose flushes never write the temporary
            // file at the same time; a timer flush that comes after Dispose finds nothing to save.
            lock (FlushLock)
            {
                if (Config == null) return;
                File.WriteAllLines(CONFIG_FILE_PATH + ".tmp", Config.Select(c => c.Key + "=" + c.Value).ToArray());
                // File.Delete does nothing when the file is absent, so the first flush works too;
                // Move would fail if the target still existed.
                File.Delete(CONFIG_FILE_PATH);
                File.Move(CONFIG_FILE_PATH + ".tmp", CONFIG_FILE_PATH);
            }
        }

        public void Dispose()
        {
            Flush();
            AutoFlushTimer.Stop();
            AutoFlushTimer.Dispose();
            AutoFlushTimer = null;
            // Under the lock, so that a timer flush never writes the configuration half cleared.
            lock (FlushLock)
            {
                Config.Clear();
                Config = null;
            }
        }
    }
}
