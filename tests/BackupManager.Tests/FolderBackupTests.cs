using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using BackupManager.Classes;
using Xunit;

namespace BackupManager.Tests
{
    using DirectoryMapping = Classes.DirectoryMapping;
    using WatchedDirectory = Classes.WatchedDirectory;

    /// <summary>
    /// The folder jobs as the window drives them; uploads come after the two 5 s quiet periods.
    /// </summary>
    public class FolderBackupTests : ProgramTest
    {
        /// <summary>
        /// The polling limit for an upload; it is longer than the two quiet periods together.
        /// </summary>
        private const int UPLOAD_SECONDS = 20;
        private readonly string Local;
        private readonly DirectoryMapping Mapping;

        public FolderBackupTests(StandIns standIns) : base(standIns)
        {
            // Each test instance gets its own folder named with a GUID inside the shared temporary
            // folder, so files from one test never show up in another.
            Local = Path.Combine(standIns.Temp, "local-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Local);
            Mapping = new DirectoryMapping() { Local = Local, Remote = "Backup" };
        }

        private string Remote(string name) => Path.Combine(StandIns.UserFolder, "Backup", name);

        private void Write(string name, string text) => File.WriteAllText(Path.Combine(Local, name), text);

        /// <summary>
        /// Compares the content as well as existence, so an older uploaded version of the file does
        /// not count as a match.
        /// </summary>
        private void WaitForUpload(string name, string text) =>
            StandIns.WaitUntil(() => File.Exists(Remote(name)) && File.ReadAllText(Remote(name)) == text, UPLOAD_SECONDS);

        /// <summary>
        /// What the window does once the user is signed in.
        /// </summary>
        private static async Task Resume()
        {
            // The steps run in the window's order: check the credentials, create the adapter,
            // initialise synchronisation, then start monitoring.
            Assert.True(await Program.SessionManager.IsCredentialsValid());
            Program.CreateWebDavAdapter();
            await Program.SyncManager.Initialize();
            Program.SyncManager.StartMonitoring();
        }

        private async Task WatchFolder(DirectoryMapping mapping)
        {
            await SignIn();
            await Resume();
            Program.SyncManager.WatchDirectory(mapping);
            // The first synchronisation runs on its own; later writes must not fall into it.
            Thread.Sleep(2000);
        }

        [Fact]
        public async Task AddingAFolderUploadsItsTopLevelFilesAndSavesTheMapping()
        {
            // The files are written before the folder is watched, so only the first
            // synchronisation can upload them.
            Write("a.txt", "alpha");
            Directory.CreateDirectory(Path.Combine(Local, "sub"));
            Write(Path.Combine("sub", "c.txt"), "nested");

            await WatchFolder(Mapping);

            WaitForUpload("a.txt", "alpha");
            // The file in "sub" is not uploaded, and the remote folder "sub" is never created, so
            // only top-level files are backed up.
            Assert.False(Directory.Exists(Remote("sub")));
            // The watch list holds exactly one line, the one produced for this mapping.
            Assert.Equal(new[] { WatchedDirectory.MappingToLine(Mapping) }, File.ReadAllLines(WatchedDirectory.GetWatchListPath()));
        }

        [Fact]
        public async Task ChangedFilesAreUploadedOnceNoProcessHoldsThem()
        {
            await WatchFolder(Mapping);
            // A folder whose name begins with the first one's goes to its own remote folder.
            var sibling = new DirectoryMapping() { Local = Local + "2", Remote = "Other" };
            Directory.CreateDirectory(sibling.Local);
            Program.SyncManager.WatchDirectory(sibling);
            Thread.Sleep(2000);
            Write("new.txt", "created while watched");
            File.WriteAllText(Path.Combine(sibling.Local, "other.txt"), "beside");
            WaitForUpload("new.txt", "created while watched");
            StandIns.WaitUntil(() => File.Exists(Path.Combine(StandIns.UserFolder, "Other", "other.txt")), UPLOAD_SECONDS);
            Assert.False(File.Exists(Remote("other.txt")));

            // The open StreamWriter keeps the file in use while it has content.
            using (var held = new StreamWriter(Path.Combine(Local, "held.txt")))
            {
                held.Write("held open");
                held.Flush();
                // 14 s is longer than both quiet periods together, so an upload would already have
                // happened if the open handle did not hold the file back.
                Thread.Sleep(14000);
                Assert.False(File.Exists(Remote("held.txt")));
            }
            // Once the writer is disposed, the file is uploaded within the usual limit.
            WaitForUpload("held.txt", "held open");
        }

        [Fact]
        public async Task AutoDeleteRemovesOnlyFilesTheServerAccepted()
        {
            // With AutoDeleteLocal set, a local file is removed after it has been uploaded.
            await WatchFolder(new DirectoryMapping() { Local = Local, Remote = "Backup", AutoDeleteLocal = true });
            Write("small.txt", "fits");
            File.WriteAllBytes(Path.Combine(Local, "big.bin"), new byte[2 * 1048576]);

            // The local file disappearing is the sign that its upload was accepted.
            StandIns.WaitUntil(() => !File.Exists(Path.Combine(Local, "small.txt")), UPLOAD_SECONDS);
            Assert.Equal("fits", File.ReadAllText(Remote("small.txt")));
            Assert.True(File.Exists(Path.Combine(Local, "big.bin")));
            Assert.False(File.Exists(Remote("big.bin")));
        }

        [Fact]
        public async Task RemovedFolderIsNoLongerBackedUpAfterARestart()
        {
            await WatchFolder(Mapping);
            // After unwatching, a write followed by 12 s of waiting, past the quiet periods, must
            // not reach the server.
            Program.SyncManager.UnwatchDirectory(Mapping);
            Write("late.txt", "after removal");
            Thread.Sleep(12000);
            Assert.False(File.Exists(Remote("late.txt")));

            // Stop and Start keep the application data folder, so Resume works without a new
            // sign-in and reads the saved watch list.
            Stop();
            Start();
            await Resume();
            // The empty list shows that the removal was saved to disk and not just held in memory.
            Assert.Empty(Program.SyncManager.GetWatchedDirectories());
        }

        [Fact]
        public async Task PausedMonitoringUploadsNothingUntilResumed()
        {
            await WatchFolder(Mapping);
            // This change is still waiting out its quiet periods when monitoring is stopped one
            // second later.
            Write("paused.txt", "pending");
            Thread.Sleep(1000);
            Program.SyncManager.StopMonitoring();
            Write("paused.txt", "while paused");
            Thread.Sleep(12000);
            // Neither the pending version nor the one written while paused is uploaded.
            Assert.False(File.Exists(Remote("paused.txt")));

            Program.SyncManager.StartMonitoring();
            // Only a write made after monitoring restarts is expected to trigger the upload.
            Write("paused.txt", "after resume");
            WaitForUpload("paused.txt", "after resume");
        }

        [Fact]
        public async Task FilesChangedWhileTheServerIsAwayAreUploadedWhenItReturns()
        {
            await WatchFolder(Mapping);
            bool? available = null;
            // The handler records the latest availability that the network monitor reports.
            Program.NetworkMonitor.AvailabilityChanged += (sender, e) => available = e.IsAvailable;
            Thread.Sleep(4000);

            // Kills the cloud process; if a test leaves it stopped, ProgramTest.Dispose starts it
            // again.
            StandIns.StopCloud();
            StandIns.WaitUntil(() => available == false);
            Write("offline.txt", "changed while away");
            Thread.Sleep(12000);
            // The failed upload is left for the resynchronisation rather than retried.
            Assert.Contains("Skipping '" + Path.Combine(Local, "offline.txt") + "'", File.ReadAllText(LogManager.LOG_FILE_PATH));
            StandIns.StartCloud();
            StandIns.WaitUntil(() => available == true);

            // The file is uploaded once the server is available again, with no further write.
            WaitForUpload("offline.txt", "changed while away");
        }

        [Fact]
        public async Task RestartUploadsOnlyChangedFilesAndFilesMissingOnTheServer()
        {
            Write("keep.txt", "unchanged");
            Write("change.txt", "old");
            Write("gone.txt", "deleted remotely");
            await WatchFolder(Mapping);
            // Both files must be on the server before the program is stopped.
            WaitForUpload("gone.txt", "deleted remotely");
            WaitForUpload("keep.txt", "unchanged");
            Thread.Sleep(6000);
            Stop();

            // The server-side write time of keep.txt is recorded, so that a re-upload after the
            // restart would show up as a change.
            DateTime kept = File.GetLastWriteTimeUtc(Remote("keep.txt"));
            // While the program is stopped, one file is changed locally and another is deleted on
            // the server.
            Write("change.txt", "new");
            File.Delete(Remote("gone.txt"));
            Start();
            await Resume();

            WaitForUpload("change.txt", "new");
            WaitForUpload("gone.txt", "deleted remotely");
            // An unchanged write time shows that the unchanged file was not sent again.
            Assert.Equal(kept, File.GetLastWriteTimeUtc(Remote("keep.txt")));
        }
    }
}
