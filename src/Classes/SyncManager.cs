/*
 * Keeps mapped local folders backed up to remote directories. Initialize loads stored metadata,
 * then for each saved mapping adds a FileSystemWatcher and starts a sync that compares local and
 * remote metadata and queues added or changed files. While monitoring is on, change and rename
 * events start a per-file countdown in WatchTimers. When the countdown ends and no process holds
 * the file, the file is queued with UploadManager and its metadata is recorded. WatchDirectory and
 * UnwatchDirectory keep the watcher list, the mapping list and the directories config file in
 * step, and a returning network triggers a fresh sync of every saved mapping.
 */
using BackupManager.Classes.RestartManager;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BackupManager.Classes {
    internal class SyncManager : IDisposable {
        public event EventHandler UploadStart;
        public event EventHandler UploadComplete;

        private static string LOG_DOMAIN = "SyncManager";

        private readonly object WatchTimersLock = new object();
        /// <summary>
        /// Quiet period in milliseconds that a file must go without change events before it is
        /// handled.
        /// </summary>
        private static int FS_WATCH_TIMEOUT = 5000;

        private DirectoryMetadataManager MetadataManager;
        private UploadManager UploadManager;

        public bool IsMonitoring { get; private set; }
        private List<FileSystemWatcher> Watchers;
        private List<DirectoryMapping> Directories;
        /// <summary>
        /// Keyed by full file path. Each entry is the pending countdown for that file, and every
        /// access happens under WatchTimersLock.
        /// </summary>
        private SortedDictionary<string, FileWatchTimer> WatchTimers;

        public SyncManager(Mutex mutex) {
            // Setup runs only if the mutex is acquired at once, with zero wait; otherwise the
            // constructor returns with every field left unset. Setup failures are logged as fatal
            // and rethrown.
            if(mutex.WaitOne(TimeSpan.Zero, true)) {
                try {
                    IsMonitoring = false;
                    Watchers = new List<FileSystemWatcher>();
                    Directories = new List<DirectoryMapping>();
                    WatchTimers = new SortedDictionary<string, FileWatchTimer>();

                    MetadataManager = new DirectoryMetadataManager();
                    UploadManager = new UploadManager();
                    // Upload events are forwarded unchanged, so subscribers see UploadManager's
                    // own instance as the sender.
                    UploadManager.UploadStart += (sender, e) => { UploadStart?.Invoke(sender, e); };
                    UploadManager.UploadComplete += (sender, e) => { UploadComplete?.Invoke(sender, e); };

                    // Dispose removes this subscription.
                    Program.NetworkMonitor.AvailabilityChanged += OnNetworkAvailabilityChanged;
                } catch(Exception ex) {
                    Program.LogManager.Fatal(LOG_DOMAIN, ex.Message);
                    throw;
                }
            }
        }

        private void OnNetworkAvailabilityChanged(object sender, NetworkAvailabilityChangedEventArgs e) {
            if(e.IsAvailable) {
                // The mapping list is re-read from the config file rather than taken from
                // Directories. Each SynchronizeDirectory task is started without being awaited and
                // logs its own errors.
                foreach(var dir in WatchedDirectory.GetWatchedDirectories()) {
                    SynchronizeDirectory(dir);
                }
            }
        }

        public async Task Initialize() {
            // The metadata file is imported and awaited before any watcher or sync is set up.
            await MetadataManager.ImportMetadataFile();
            foreach(var dir in WatchedDirectory.GetWatchedDirectories()) {
                // The new watcher raises events only if IsMonitoring is already true, and the sync
                // task is started without being awaited.
                WatchDirectoryInternal(dir);
                SynchronizeDirectory(dir);
                Program.LogManager.Info(LOG_DOMAIN, "Added filesystem watcher for " + dir.Local);
            }
        }

        private void WatchDirectoryInternal(DirectoryMapping directory) {
            // DirectoryMapping is a struct, so Contains compares Local, Remote and
            // AutoDeleteLocal; a mapping that differs in any of them gets its own watcher.
            if(!Directories.Contains(directory)) {
                Directories.Add(directory);

                var watcher = new FileSystemWatcher();
                watcher.Path = directory.Local;
                // Only name changes and last-write changes are reported. IncludeSubdirectories
                // keeps its default of false, so files in subfolders raise no events, and no
                // Created handler is attached.
                watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite;
                watcher.Filter = "*.*";
                watcher.Deleted += new FileSystemEventHandler(OnFileSystemWatcherFileDeleted);
                watcher.Changed += new FileSystemEventHandler(OnFileSystemWatcherFileChanged);
                watcher.Renamed += new RenamedEventHandler(OnFileSystemWatcherFileRenamed);
                // A directory added while monitoring is on starts raising events at once;
                // otherwise it stays quiet until StartMonitoring.
                watcher.EnableRaisingEvents = IsMonitoring;
                Watchers.Add(watcher);
            }
        }

        public void WatchDirectory(DirectoryMapping directory) {
            Program.LogManager.Info(LOG_DOMAIN, "Watching new directory " + directory.Local);
            WatchDirectoryInternal(directory);
            // The whole in-memory list is written back and replaces the config file, so the saved
            // order matches Directories.
            WatchedDirectory.SetWatchedDirectories(Directories.ToArray());
            SynchronizeDirectory(directory);
        }

        public void UnwatchDirectory(DirectoryMapping directory) {
            // Watchers are matched by exact Local path string, and mappings below by both Local
            // and Remote. The query is lazy but is bound to the old list instance, so it still
            // finds these watchers after Watchers is reassigned.
            var watchers = Watchers.Where(w => w.Path == directory.Local);
            Watchers = Watchers.Except(watchers).ToList();
            foreach(var w in watchers) {
                w.EnableRaisingEvents = false;
                w.Dispose();
            }

            var dirMaps = Directories.Where(d => d.Local == directory.Local && d.Remote == directory.Remote);
            // Except compares by struct equality and also drops duplicate entries from the result.
            Directories = Directories.Except(dirMaps).ToList();
            // As in WatchDirectory, the remaining list replaces the config file contents.
            WatchedDirectory.SetWatchedDirectories(Directories.ToArray());
            Program.LogManager.Info(LOG_DOMAIN, "Stopped watching directory " + directory.Local);
        }

        public void StartMonitoring() {
            IsMonitoring = true;
            foreach(var watcher in Watchers) {
                watcher.EnableRaisingEvents = true;
            }
            Program.LogManager.Info(LOG_DOMAIN, "Monitoring started for all directories");
        }

        public void StopMonitoring() {
            IsMonitoring = false;
            foreach(var watcher in Watchers) {
                watcher.EnableRaisingEvents = false;
            }
            // Timers are stopped, disposed and dropped, so a later change event for the same path
            // starts a new one.
            foreach(var timer in WatchTimers) {
                timer.Value.Stop();
                timer.Value.Dispose();
            }
            WatchTimers.Clear();
            Program.LogManager.Info(LOG_DOMAIN, "Monitoring stopped for all directories");
        }

        private DirectoryMapping? GetDirectoryMappingFromPath(string path) {
            // Matching is a case-insensitive prefix test up to a separator, so with overlapping
            // folders the first mapping in list order wins, and a sibling such as "Photos2" is not
            // taken for "Photos".
            var mappings = Directories.Where(d => path.ToLower().StartsWith(d.Local.ToLower().TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar));
            if(mappings.Count() == 0) {
                return null;
            }

            return mappings.First();
        }

        private void OnFileSystemWatcherFileChanged(object source, FileSystemEventArgs e) {
            // Each change restarts the countdown, so a file is processed only after 5000 ms with
            // no further change events. Both happen under the lock because watcher and timer
            // callbacks can run on different threads.
            lock(WatchTimersLock) {
                if(WatchTimers.ContainsKey(e.FullPath)) {
                    Program.LogManager.Debug(LOG_DOMAIN, "Restarting countdown timer for " + e.FullPath);
                    WatchTimers[e.FullPath].Stop();
                    WatchTimers[e.FullPath].Start();
                } else {
                    Program.LogManager.Debug(LOG_DOMAIN, "Starting countdown timer for " + e.FullPath);
                    // Each path gets its own timer, wired to OnWatchTimerTimeout and started by
                    // setting Enabled.
                    WatchTimers[e.FullPath] = new FileWatchTimer(FS_WATCH_TIMEOUT, e.FullPath);
                    WatchTimers[e.FullPath].TimeoutReached += new EventHandler<FileWatchTimerElapsedEvent>(OnWatchTimerTimeout);
                    WatchTimers[e.FullPath].Enabled = true;
                }
            }
        }

        /// <summary>
        /// Cancels a deleted file's pending countdown so that no upload is attempted; a deletion
        /// with no pending timer does nothing.
        /// </summary>
        private void OnFileSystemWatcherFileDeleted(object sender, FileSystemEventArgs e) {
            Program.LogManager.Debug(LOG_DOMAIN, "Stopping countdown timer. File '" + e.FullPath + "' deleted.");
            lock(WatchTimersLock) {
                if(WatchTimers.ContainsKey(e.FullPath)) {
                    WatchTimers[e.FullPath].Stop();
                    WatchTimers[e.FullPath].Dispose();
                    WatchTimers.Remove(e.FullPath);
                }
            }
        }

        private void OnFileSystemWatcherFileRenamed(object sender, RenamedEventArgs e) {
            Program.LogManager.Debug(LOG_DOMAIN, "Restarting countdown timer. File '" + e.FullPath + "' renamed.");
            lock(WatchTimersLock) {
                // The old path's timer is stopped and dropped; the new name gets a fresh countdown
                // of its own.
                if(WatchTimers.ContainsKey(e.OldFullPath)) {
                    WatchTimers[e.OldFullPath].Stop();
                    WatchTimers[e.OldFullPath].Dispose();
                    WatchTimers.Remove(e.OldFullPath);
                }
                WatchTimers[e.FullPath] = new FileWatchTimer(FS_WATCH_TIMEOUT, e.FullPath);
                WatchTimers[e.FullPath].TimeoutReached += new EventHandler<FileWatchTimerElapsedEvent>(OnWatchTimerTimeout);
                WatchTimers[e.FullPath].Enabled = true;
            }
        }

        /// <summary>
        /// Runs when a file's quiet period ends. It polls once per second until no process holds
        /// the file, then queues the upload and the metadata update and drops the timer.
        /// </summary>
        private void OnWatchTimerTimeout(object sender, FileWatchTimerElapsedEvent e) {
            Program.LogManager.Debug(LOG_DOMAIN, "Countdown timer elapsed for " + e.Path);
            var fileLocked = true;
            var fileDeleted = false;
            // The one-second delay runs after every check, including the one that finds the file
            // free. Example: the last change is at t=0 and the timer fires at t=5000; the first
            // check finds no lockers, the delay still runs, and the file is queued at about
            // t=6000.
            while(fileLocked) {
                try {
                    var processes = ProcessMonitor.FindLockerProcesses(e.Path);
                    fileLocked = processes.Count() > 0;
                } catch(Exception) {
                    if(!File.Exists(e.Path)) {
                        fileDeleted = true;
                        break;
                    }
                    fileLocked = true;
                }
                Program.LogManager.Debug(LOG_DOMAIN, "Waiting for all processes to release locks on '" + e.Path + "'");
                Task.Delay(1000).Wait();
            }

            if(fileDeleted) {
                return;
            }

            // A file that falls under no current mapping is logged and not queued.
            var mappingOpt = GetDirectoryMappingFromPath(e.Path);
            if(!mappingOpt.HasValue) {
                Program.LogManager.Error(LOG_DOMAIN, "Could not get directory mapping from path: " + e.Path);
                return;
            }
            var mapping = mappingOpt.Value;

            // The mapping's remote folder and AutoDeleteLocal flag travel with the queued path.
            UploadManager.Enqueue(e.Path, mapping.Remote, mapping.AutoDeleteLocal);
            MetadataManager.AddOrUpdateMetadata(mapping, e.Path);

            lock(WatchTimersLock) {
                try {
                    // The indexer throws KeyNotFoundException if the entry is already gone, for
                    // example after a delete event or StopMonitoring removed it; in that case the
                    // handler just returns.
                    WatchTimers[e.Path].Stop();
                    WatchTimers[e.Path].Dispose();
                    WatchTimers[e.Path] = null;
                    WatchTimers.Remove(e.Path);
                } catch(KeyNotFoundException) {
                    return;
                }
            }
        }

        public DirectoryMapping[] GetWatchedDirectories() {
            // Returns a copy, so callers cannot change Directories through it.
            return Directories.ToArray();
        }

        /// <summary>
        /// Runs in a fixed order: ensure the remote directory exists, compute and merge local
        /// differences, then compute and merge remote differences. The remote comparison is
        /// therefore made after the local changes are merged.
        /// </summary>
        public async Task SynchronizeDirectory(DirectoryMapping directory) {
            try {
                await Program.WebDavAdapter.CreateDirectory(directory.Remote);
                Program.LogManager.Info(LOG_DOMAIN, "Created remote directory '" + directory.Remote + "'");

                var localChanges = await MetadataManager.GetLocalMetadataDifferences(directory);
                MetadataManager.MergeMetadataChanges(localChanges);

                var remoteChanges = await MetadataManager.GetRemoteMetadataDifferences(directory);
                MetadataManager.MergeMetadataChanges(remoteChanges);

                // Only Added and Changed entries from both passes are queued, each by its full
                // local path; entries with other change types are not uploaded here.
                var changedAddedFileEntries = localChanges.Concat(remoteChanges)
                    .Where(c => c.ChangeType == MetadataChangeType.Added || c.ChangeType == MetadataChangeType.Changed)
                    .Select(c => c.Entry);

                foreach(var entry in changedAddedFileEntries) {
                    UploadManager.Enqueue(Path.Combine(entry.LocalDirectory, entry.RelativePath), directory.Remote, directory.AutoDeleteLocal);
                }
            } catch(Exception ex) {
                // Any failure is logged and swallowed, so the returned task completes normally and
                // callers that don't await it see no exception.
                Program.LogManager.Error(LOG_DOMAIN, "Error while checking for changed files in '" + directory.Local + "': " + ex.Message);
            }
        }

        public void Dispose() {
            // Unsubscribing first keeps a network event from starting a sync on a half-disposed
            // object. StopMonitoring then disables the watchers and disposes every pending timer
            // before the managers they feed are disposed.
            Program.NetworkMonitor.AvailabilityChanged -= OnNetworkAvailabilityChanged;
            StopMonitoring();
            UploadManager.Dispose();
            UploadManager = null;
            MetadataManager.Dispose();
            MetadataManager = null;
            foreach(var watcher in Watchers) {
                watcher.Dispose();
            }
            Watchers.Clear();
            Watchers = null;
            Directories.Clear();
            Directories = null;
            WatchTimers.Clear();
            WatchTimers = null;
        }
    }
}
