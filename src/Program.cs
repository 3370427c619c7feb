/*
 * Starts the application once per user session, builds the shared managers that every other class
 * reaches through this class's static properties, runs the main window and disposes the managers
 * when it closes. A named mutex keeps a second instance from starting and is passed on to several
 * managers. Start must run before the window is created, because MainForm's constructor already
 * uses ConfigurationManager, SessionManager and SyncManager. The WebDAV adapter is made only after
 * sign-in, through CreateWebDavAdapter.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using BackupManager.API;
using BackupManager.Classes;
using BackupManager.Classes.Updates;
using RestSharp;

namespace BackupManager
{
    static class Program
    {
        /// <summary>
        /// The per-user roaming application data folder, plus a BackupManager subfolder.
        /// </summary>
        public static readonly string APP_DATA_PATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BackupManager");
        private static readonly string MUTEX_NAME = "BackupManager";
        private static readonly string PACKAGE_ID = "BackupManager";

        public static LogManager LogManager { get; private set; }
        public static ConfigurationManager ConfigurationManager { get; private set; }
        public static NetworkMonitor NetworkMonitor { get; private set; }
        public static SessionManager SessionManager { get; private set; }
        public static SyncManager SyncManager { get; private set; }
        public static UpdatesManager UpdatesManager { get; private set; }
        public static WebDavManager WebDavAdapter { get; private set; }

        [STAThread]
        static void Main()
        {
            // The mutex is created without initial ownership and disposed when Main ends.
            using (var mutex = new Mutex(false, MUTEX_NAME))
            {
                // Another instance holds the mutex: this one ends at once.
                if (!mutex.WaitOne(TimeSpan.Zero, true)) return;

                // Missing keys in the application settings come back as null.
                var settings = System.Configuration.ConfigurationManager.AppSettings;
                Start(mutex, settings["CloudEndpoint"], settings["UpdateServer"], settings["UpdatePath"]);
                try
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    Application.Run(new MainForm());
                }
                finally
                {
                    // Stop runs in finally, so the managers are disposed even if the window loop
                    // throws.
                    Stop();
                }
            }
        }

        /// <summary>
        /// Creates the managers in the order in which they use each other.
        /// </summary>
        public static void Start(Mutex mutex, string cloudEndpoint, string updateServer, string updatePath)
        {
            // The folder must exist first, because LogManager appends to a file inside it and the
            // metadata and configuration live there too.
            Directory.CreateDirectory(APP_DATA_PATH);
            // Null until sign-in; MainForm's listing code checks for this.
            WebDavAdapter = null;
            LogManager = new LogManager();
            ConfigurationManager = new ConfigurationManager(mutex);
            NetworkMonitor = new NetworkMonitor(cloudEndpoint);
            SessionManager = new SessionManager(mutex, new RestClient(cloudEndpoint), cloudEndpoint);
            SyncManager = new SyncManager(mutex);
            UpdatesManager = new UpdatesManager();
            // UpdatesManager must be initialised before MainForm's first update check.
            UpdatesManager.Initialize(updateServer, updatePath, PACKAGE_ID);
        }

        /// <summary>
        /// Made once the user is signed in, and again after each sign-in.
        /// </summary>
        public static void CreateWebDavAdapter()
        {
            // Each call replaces the adapter with one built from the current session's base
            // address and credentials.
            WebDavAdapter = new WebDavManager(SessionManager.GetWebDavBaseAddress(), SessionManager.GetNetworkCredentials());
        }

        public static void Stop()
        {
            // SyncManager is disposed first, then NetworkMonitor stops its timer, and
            // ConfigurationManager is disposed last.
            SyncManager.Dispose();
            NetworkMonitor.Dispose();
            ConfigurationManager.Dispose();
        }
    }
}
