using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using BackupManager.Classes;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BackupManager.Tests
{
    /// <summary>
    /// The stand-ins of stubs/ on their own ports and folders: the Nextcloud server (quota 1 MB)
    /// and a static update server. The application data folder goes to a temporary folder too.
    /// </summary>
    public class StandIns : IDisposable
    {
        /// <summary>
        /// These ports must match the port arguments passed to the Node and Python servers below.
        /// </summary>
        public const string CLOUD = "http://127.0.0.1:18090";
        public const string UPDATES = "http://127.0.0.1:18091";
        public static readonly string Root = FindRoot();
        /// <summary>
        /// Every fixture instance gets its own temporary folder, which holds the cloud data, the
        /// update files and the configuration home.
        /// </summary>
        public readonly string Temp = Path.Combine(Path.GetTempPath(), "backupmanager-tests-" + Guid.NewGuid().ToString("N"));
        public string CloudData => Path.Combine(Temp, "cloud");
        public string UserFolder => Path.Combine(CloudData, "alice");
        public string UpdatesFolder => Path.Combine(Temp, "updates");
        private Process Cloud, UpdateServer;

        public StandIns()
        {
            // Both variables are set before any server or Program starts.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Temp, "config"));
            Environment.SetEnvironmentVariable("BROWSER", Path.Combine(Root, "stubs", "nextcloud", "browser"));
            // The Python server serves UpdatesFolder, so files in its "updates" subfolder are
            // reachable under UPDATES + "/updates/".
            Directory.CreateDirectory(Path.Combine(UpdatesFolder, "updates"));
            StartCloud();
            UpdateServer = Run("python3", $"-m http.server 18091 --bind 127.0.0.1 --directory \"{UpdatesFolder}\"");
            WaitUntil(() => Answers(UPDATES));
        }

        private static string FindRoot()
        {
            // Walks up from the test binary's folder to the first folder that holds
            // BackupManager.csproj.
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(folder, "BackupManager.csproj")))
                folder = Path.GetDirectoryName(folder.TrimEnd('/'));
            return folder;
        }

        private static Process Run(string file, string arguments)
        {
            // The working directory is Root, so the relative script path passed by StartCloud
            // resolves.
            var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Root });
            // Their request logs are read and dropped, so that a full pipe never stops them.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        private static bool Answers(string address)
        {
            // Any HTTP reply counts, even an error status, because a WebException still carries a
            // Response. A refused connection has none and gives false.
            try { new WebClient().DownloadString(address); return true; }
            catch (WebException e) { return e.Response != null; }
        }

        public void StartCloud()
        {
            // Each start launches a new process over the same data folder, so files stored before
            // a stop are still there afterwards.
            Cloud = Run("node", $"stubs/nextcloud/server.js --port=18090 --quota=1048576 --data=\"{CloudData}\"");
            WaitUntil(() => Answers(CLOUD));
        }

        public void EnsureCloud()
        {
            if (Cloud.HasExited) StartCloud();
        }

        public void StopCloud()
        {
            // Kills the process only if it is running, then waits for it to exit either way.
            if (!Cloud.HasExited) Cloud.Kill();
            Cloud.WaitForExit();
        }

        /// <summary>
        /// Checks the condition about every 200 ms against the wall clock. When the condition is
        /// still false after the deadline, it throws TimeoutException; with the default 10 s that
        /// is about 50 checks.
        /// </summary>
        public static void WaitUntil(Func<bool> condition, int seconds = 10)
        {
            var deadline = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > deadline) throw new TimeoutException("The condition was not met in time");
                Thread.Sleep(200);
            }
        }

        public void Dispose()
        {
            StopCloud();
            UpdateServer.Kill();
            Directory.Delete(Temp, true);
        }
    }

    /// <summary>
    /// xUnit creates one StandIns for all classes in this collection and disposes it after the last
    /// of them.
    /// </summary>
    [CollectionDefinition("Program")]
    public class ProgramCollection : ICollectionFixture<StandIns> { }

    /// <summary>
    /// Starts the program's managers as Main does, from an empty application data folder, and
    /// stops them after the test.
    /// </summary>
    [Collection("Program")]
    public abstract class ProgramTest : IDisposable
    {
        protected readonly StandIns StandIns;
        /// <summary>
        /// Starts as true so that Dispose does not stop a Program that was never started; Start and
        /// Stop keep it current.
        /// </summary>
        private bool Stopped = true;

        protected ProgramTest(StandIns standIns)
        {
            StandIns = standIns;
            // Each test starts with no session, settings, watch list or metadata left by an
            // earlier one.
            if (Directory.Exists(Program.APP_DATA_PATH))
                Directory.Delete(Program.APP_DATA_PATH, true);
            Start();
        }

        protected void Start()
        {
            Program.Start(new Mutex(), StandIns.CLOUD, StandIns.UPDATES, "updates");
            Stopped = false;
        }

        protected void Stop()
        {
            Program.Stop();
            Stopped = true;
        }

        /// <summary>
        /// The adapter is created after the sign-in flow, because it needs the credentials that the
        /// flow stores.
        /// </summary>
        protected static async Task SignIn()
        {
            await Program.SessionManager.PerformSignInFlow();
            Program.CreateWebDavAdapter();
        }

        /// <summary>
        /// Builds a client that sends the given credential as a Basic header, so that tests can
        /// call the server directly as that user.
        /// </summary>
        protected static HttpClient ClientFor(NetworkCredential credential)
        {
            var client = new HttpClient();
            client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(credential.UserName + ":" + credential.Password)));
            return client;
        }

        public virtual void Dispose()
        {
            // Program is stopped only if the test left it running, so a test that already called
            // Stop is not stopped twice.
            if (!Stopped) Program.Stop();
            StandIns.EnsureCloud();
            // Clears the user's server folder so that the next test starts with no remote files;
            // the folder itself stays.
            foreach (var entry in Directory.EnumerateFileSystemEntries(StandIns.UserFolder))
            {
                if (Directory.Exists(entry)) Directory.Delete(entry, true); else File.Delete(entry);
            }
        }
    }
}
