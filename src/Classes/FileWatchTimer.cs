using System;
using System.Timers;

namespace BackupManager.Classes
{
    public class FileWatchTimerElapsedEvent : EventArgs
    {
        public string Path { get; private set; }

        public FileWatchTimerElapsedEvent(string path)
        {
            Path = path;
        }
    }

    /// <summary>
    /// A one-shot timer for one file: TimeoutReached is raised once the time passes without a
    /// restart.
    /// </summary>
    class FileWatchTimer : Timer
    {
        public event EventHandler<FileWatchTimerElapsedEvent> TimeoutReached;
        public string Path { get; private set; }

        public FileWatchTimer(int timeout, string path) : base(timeout)
        {
            Path = path;
            AutoReset = false;
            Elapsed += (sender, e) => TimeoutReached?.Invoke(this, new FileWatchTimerElapsedEvent(Path));
        }
    }
}
