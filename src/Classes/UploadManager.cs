/*
 * Batches local files for upload to remote directories. Enqueue pushes a path, remote directory
 * and delete-after-upload flag onto a stack and restarts a one-shot 5000 ms timer. When the timer
 * fires, the stack is emptied under QueueLock and each entry is uploaded in turn. Failed uploads
 * go back through Enqueue, which restarts the timer for another pass, and each pass ends with a
 * session metadata refresh and the UploadComplete event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using BackupManager.Classes.RestartManager;
using System.Timers;

namespace BackupManager.Classes {
    class UploadManager : IDisposable {
        public event EventHandler UploadStart;
        public event EventHandler UploadComplete;

        private static string LOG_DOMAIN = "UploadManager";

        private readonly object QueueLock = new object();
        private static int UPLOAD_QUEUE_DRAIN_TIMEOUT = 5000;

        /// <summary>
        /// Item1 is the local file path, Item2 the remote directory, and Item3 whether to delete
        /// the local file after a successful upload. Because it is a stack, entries drain in
        /// reverse order of enqueueing.
        /// </summary>
        private Stack<Tuple<string, string, bool>> Queue;
        private Timer QueueDrainTimer;

        public UploadManager() {
            Queue = new Stack<Tuple<string, string, bool>>();
            QueueDrainTimer = new Timer(UPLOAD_QUEUE_DRAIN_TIMEOUT);
            // With AutoReset off, the timer fires once per Start, and Enqueue restarts it.
            QueueDrainTimer.AutoReset = false;
            QueueDrainTimer.Elapsed += OnQueueDrainTimerElapsed;
        }

        private void OnQueueDrainTimerElapsed(object sender, ElapsedEventArgs e) {
            Program.LogManager.Debug(LOG_DOMAIN, "Draining upload queue");
            var localQueue = new List<Tuple<string, string, bool>>();
            // Entries are popped under the lock but uploaded outside it, so Enqueue, including the
            // requeues below, never waits on an upload.
            lock(QueueLock) {
                while(Queue.Count > 0) {
                    localQueue.Add(Queue.Pop());
                }
            }

            UploadStart?.Invoke(this, new EventArgs());

            foreach(var item in localQueue) {
                try {
                    var procs = ProcessMonitor.FindLockerProcesses(item.Item1);
                    // Files still held by a process are passed over in this drain.
                    if(procs.Count() > 0) {
                        continue;
                    }

                    if(!File.Exists(item.Item1)) {
                        Program.LogManager.Info(LOG_DOMAIN, "A file enqueued for upload doesn't exist anymore: '" + item.Item1 + "'");
                        continue;
                    }

                    try {
                        // Uploads run one at a time on the timer thread. GetResult rethrows the
                        // original exception rather than an AggregateException, which lets the
                        // HttpRequestException handler match.
                        Program.WebDavAdapter.UploadFile(item.Item1, item.Item2).GetAwaiter().GetResult();
                        Program.LogManager.Info(LOG_DOMAIN, "Uploaded '" + item.Item1 + "'");
                        if(item.Item3) {
                            File.Delete(item.Item1);
                        }
                    } catch(HttpRequestException ex) {
                        // An HTTP failure is retried only if the network still looks available;
                        // otherwise the entry is dropped from this drain.
                        if(Program.NetworkMonitor.CheckNetworkAvailability()) {
                            Program.LogManager.Info(LOG_DOMAIN, "An error occurred while uploading '" + item.Item1 + "': " + ex.Message + ". Requeueing...");
                            Enqueue(item.Item1, item.Item2, item.Item3);
                        } else {
                            Program.LogManager.Info(LOG_DOMAIN, "Remote server could not be reached for upload. Skipping '" + item.Item1 + "'");
                            continue;
                        }
                    }
                } catch(Exception ex) {
                    Program.LogManager.Info(LOG_DOMAIN, "An error occurred while uploading '" + item.Item1 + "': " + ex.Message + ". Requeueing...");
                    Enqueue(item.Item1, item.Item2, item.Item3);
                }
            }
            Program.SessionManager.RefreshMetadata();
            UploadComplete?.Invoke(this, new EventArgs());
        }

        public void Enqueue(string path, string remoteDirectory, bool autoDeleteLocal = false) {
            Program.LogManager.Debug(LOG_DOMAIN, "Enqueueing '" + path + "' for upload");
            lock(QueueLock) {
                Queue.Push(new Tuple<string, string, bool>(path, remoteDirectory, autoDeleteLocal));
            }

            // Each call pushes the drain back to 5000 ms after the latest enqueue. Example:
            // enqueues at t=0 and t=3000 lead to a single drain at t=8000 that holds both entries.
            if(QueueDrainTimer.Enabled) {
                QueueDrainTimer.Stop();
                QueueDrainTimer.Start();
                Program.LogManager.Debug(LOG_DOMAIN, "Restarting upload timer");
            } else {
                QueueDrainTimer.Start();
                Program.LogManager.Debug(LOG_DOMAIN, "Starting upload timer");
            }
        }

        public void Dispose() {
            QueueDrainTimer.Stop();
            QueueDrainTimer.Dispose();
            QueueDrainTimer = null;
            Queue.Clear();
            Queue = null;
        }
    }
}
