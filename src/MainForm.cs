/*
 * Builds the main window in code, wires it to the shared managers on Program, and reacts to their
 * events. Its four groups cover the account, the watched folders, a browser for the remote backup
 * folders and the notification settings, with a tray icon. OnStart runs once the window handle
 * exists. It checks the stored session, signs in and loads the remote root, then checks for
 * updates. The State field lets only one listing, download or sign-in run at a time. Events from
 * other threads go through RunOnWindow to reach the window's thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using BackupManager.API;
using BackupManager.Classes;

namespace BackupManager
{
    /// <summary>
    /// The account, the watched folders, the backed-up files and the notification settings.
    /// </summary>
    class MainForm : Form
    {
        private static readonly string LOG_DOMAIN = "MainForm";

        /// <summary>
        /// Only Ready lets a listing, download, deletion or sign-in begin. LoadBackups sets Loading
        /// and downloads set Downloading until they finish.
        /// </summary>
        private FormState State = FormState.Ready;
        private readonly bool StartHidden;
        /// <summary>
        /// HandleCreated can fire again if the handle is recreated. This flag makes the sign-in
        /// check and the update check run only once.
        /// </summary>
        private bool Started = false;
        /// <summary>
        /// Remote path relative to the WebDAV root, with no leading slash; "" is the root and
        /// segments are joined with '/'.
        /// </summary>
        private string CurrentDirectory = "";

        private readonly Label AccountLabel = new Label() { AutoSize = true };
        private readonly Button SignInButton = new Button() { Text = "Sign in" };
        private readonly ListBox FoldersList = new ListBox() { DisplayMember = "Display" };
        private readonly TextBox LocalFolderBox = new TextBox();
        private readonly TextBox RemoteFolderBox = new TextBox();
        private readonly CheckBox AutoDeleteCheck = new CheckBox() { Text = "Delete local files after upload", AutoSize = true };
        private readonly CheckBox PauseCheck = new CheckBox() { Text = "Pause backup", AutoSize = true };
        private readonly Label CurrentDirectoryLabel = new Label() { AutoSize = true, Text = "/" };
        /// <summary>
        /// Single selection, so SelectedEntry only needs the first selected item.
        /// </summary>
        private readonly ListView BackupsList = new ListView() { View = View.Details, FullRowSelect = true, MultiSelect = false };
        private readonly CheckBox SuppressUploadCheck = new CheckBox() { Text = "Suppress upload notifications", AutoSize = true };
        private readonly CheckBox SuppressLowSpaceCheck = new CheckBox() { Text = "Suppress low space notifications", AutoSize = true };
        private readonly NotifyIcon TrayIcon = new NotifyIcon() { Icon = SystemIcons.Application, Text = "BackupManager" };

        public MainForm()
        {
            Text = "BackupManager";
            ClientSize = new Size(760, 600);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;

            // The groups stack down the window: 10+55 ends at 65, the next starts at 70 and ends
            // at 240, then 245 to 535 and 540 to 590, inside the 600-pixel client height.
            var account = Group("Account", 10, 55);
            Place(account, AccountLabel, 10, 24);
            // Place returns the control so its event can be attached in the same statement.
            Place(account, SignInButton, 640, 18, 90).Click += OnSignInButtonClick;

            var folders = Group("Folders", 70, 170);
            Place(folders, FoldersList, 10, 20, 720).Height = 80;
            Place(folders, new Label() { Text = "Local folder", AutoSize = true }, 10, 110);
            Place(folders, LocalFolderBox, 90, 107, 250);
            Place(folders, new Label() { Text = "Remote folder", AutoSize = true }, 350, 110);
            Place(folders, RemoteFolderBox, 440, 107, 290);
            Place(folders, AutoDeleteCheck, 10, 137);
            Place(folders, PauseCheck, 250, 137).CheckedChanged += OnPauseCheckChanged;
            Place(folders, new Button() { Text = "Add" }, 550, 134, 85).Click += OnAddFolderButtonClick;
            Place(folders, new Button() { Text = "Remove" }, 645, 134, 85).Click += OnRemoveFolderButtonClick;

            var backups = Group("Backups", 245, 290);
            Place(backups, CurrentDirectoryLabel, 10, 24);
            // Goes up one level by cutting at the last '/': "a/b/c" becomes "a/b", and "a" becomes
            // the root "". At the root it stays "".
            Place(backups, new Button() { Text = "Up" }, 370, 18, 85).Click += async (sender, e) => await OpenDirectory(CurrentDirectory.Contains("/") ? CurrentDirectory.Substring(0, CurrentDirectory.LastIndexOf('/')) : "");
            Place(backups, new Button() { Text = "Refresh" }, 460, 18, 85).Click += async (sender, e) => await LoadBackups();
            Place(backups, new Button() { Text = "Download" }, 550, 18, 85).Click += OnDownloadButtonClick;
            Place(backups, new Button() { Text = "Delete" }, 645, 18, 85).Click += OnDeleteButtonClick;
            Place(backups, BackupsList, 10, 50, 720).Height = 230;
            BackupsList.Columns.Add("Name", 300);
            BackupsList.Columns.Add("Date", 150);
            BackupsList.Columns.Add("Size (MB)", 100);
            BackupsList.Columns.Add("Type", 150);
            BackupsList.DoubleClick += OnBackupsListDoubleClick;

            var notifications = Group("Notifications", 540, 50);
            Place(notifications, SuppressUploadCheck, 10, 20);
            Place(notifications, SuppressLowSpaceCheck, 300, 20);
            // The saved values are applied before the CheckedChanged handlers are attached, so
            // loading them does not write them back to the configuration.
            SuppressUploadCheck.Checked = Program.ConfigurationManager.GetBoolean(ConfigurationOption.SuppressUploadNotifications, false);
            SuppressLowSpaceCheck.Checked = Program.ConfigurationManager.GetBoolean(ConfigurationOption.SuppressLowSpaceNotifications, false);
            SuppressUploadCheck.CheckedChanged += (sender, e) => Program.ConfigurationManager.Set(ConfigurationOption.SuppressUploadNotifications, SuppressUploadCheck.Checked);
            SuppressLowSpaceCheck.CheckedChanged += (sender, e) => Program.ConfigurationManager.Set(ConfigurationOption.SuppressLowSpaceNotifications, SuppressLowSpaceCheck.Checked);

            // Double-clicking the tray icon brings the window back, also when it started hidden.
            TrayIcon.DoubleClick += (sender, e) => { Show(); WindowState = FormWindowState.Normal; Activate(); };
            TrayIcon.Visible = true;
            // Removes the tray icon when the window closes.
            FormClosed += (sender, e) => TrayIcon.Dispose();

            // These events may arrive on other threads, so their handlers only queue work through
            // RunOnWindow.
            Program.SessionManager.MetadataUpdated += OnMetadataUpdated;
            Program.SyncManager.UploadStart += (sender, e) => Notify("Backup started", "Uploading changed files.");
            Program.SyncManager.UploadComplete += (sender, e) => Notify("Backup finished", "Changed files were uploaded.");

            // The window opens by itself on the first run only; later starts begin in the
            // notification area.
            StartHidden = Program.ConfigurationManager.GetBoolean(ConfigurationOption.FirstRunCompleted, false);
            Program.ConfigurationManager.Set(ConfigurationOption.FirstRunCompleted, true);
            // The start logic waits for the window handle, since BeginInvoke and the dialogs need
            // it. When starting hidden, SetVisibleCore creates the handle.
            HandleCreated += OnStart;
            // ShowAccount reads IsSignedIn itself, so without a session this shows "Not signed in"
            // whatever values are passed.
            ShowAccount(Program.SessionManager.DisplayName, Program.SessionManager.QuotaUsed, Program.SessionManager.QuotaTotal);
        }

        private GroupBox Group(string text, int top, int height)
        {
            // Each group is 740 wide at x=10 in a 760-wide client, leaving a 10-pixel margin on
            // each side.
            var group = new GroupBox() { Text = text, Location = new Point(10, top), Size = new Size(740, height) };
            Controls.Add(group);
            return group;
        }

        /// <summary>
        /// A width of 0 keeps the control's own width, which auto-sized labels and check boxes
        /// need.
        /// </summary>
        private static T Place<T>(Control parent, T control, int x, int y, int width = 0) where T : Control
        {
            control.Location = new Point(x, y);
            if (width > 0) control.Width = width;
            parent.Controls.Add(control);
            return control;
        }

        /// <summary>
        /// On a hidden start, the first Show made by Application.Run creates the handle but keeps
        /// the window invisible, so HandleCreated and OnStart still run. Once the handle exists,
        /// later Show calls, such as from the tray icon, pass through unchanged.
        /// </summary>
        protected override void SetVisibleCore(bool value)
        {
            if (StartHidden && !IsHandleCreated)
            {
                CreateHandle();
                value = false;
            }
            base.SetVisibleCore(value);
        }

        /// <summary>
        /// Runs on the window's thread from other threads' events.
        /// </summary>
        private void RunOnWindow(Action action)
        {
            // Actions that come before the handle exists or after the window is disposed are
            // dropped. BeginInvoke queues the action without waiting for it.
            if (IsHandleCreated && !IsDisposed)
                BeginInvoke(action);
        }

        private async void OnStart(object sender, EventArgs e)
        {
            if (Started) return;
            Started = true;
            // Credentials are validated only when a stored session exists. Failing validation
            // shows the signed-out state.
            if (Program.SessionManager.IsSignedIn && await Program.SessionManager.IsCredentialsValid())
                await OnSignedIn();
            else
                ShowAccount("", 0, 0);
            // Runs after the sign-in attempt, whether it succeeded or not.
            await CheckForUpdates();
        }

        private async Task OnSignedIn()
        {
            // The adapter must exist before OpenDirectory, because LoadBackups returns at once
            // while WebDavAdapter is null.
            Program.CreateWebDavAdapter();
            await Program.SyncManager.Initialize();
            // Monitoring starts only if the pause box is unchecked, so a pause chosen before
            // signing in still holds.
            if (!PauseCheck.Checked)
                Program.SyncManager.StartMonitoring();
            ShowAccount(Program.SessionManager.DisplayName, Program.SessionManager.QuotaUsed, Program.SessionManager.QuotaTotal);
            ShowFolders();
            await OpenDirectory("");
        }

        private void ShowAccount(string displayName, double used, double total)
        {
            bool signedIn = Program.SessionManager.IsSignedIn;
            SignInButton.Text = signedIn ? "Sign out" : "Sign in";
            // Quota values are divided by 1024 twice and shown as MB. For example, 5242880 gives
            // 5.00 MB.
            AccountLabel.Text = signedIn ? $"{displayName}: {used / 1024 / 1024:0.00} MB of {total / 1024 / 1024:0.00} MB used" : "Not signed in";
        }

        private void OnMetadataUpdated(object sender, MetadataUpdatedEventArgs e)
        {
            RunOnWindow(() =>
            {
                ShowAccount(e.UserDisplayName, e.QuotaUsed, e.QuotaTotal);
                // Warns when less than a tenth is free. With a total of 10240 MB, 1000 MB free is
                // below 1024 MB and triggers the tip. The setting is read on each update, so a
                // change to the check box applies right away.
                if (e.QuotaFree < e.QuotaTotal / 10 && !Program.ConfigurationManager.GetBoolean(ConfigurationOption.SuppressLowSpaceNotifications, false))
                    TrayIcon.ShowBalloonTip(5000, "Low space", $"Only {e.QuotaFree / 1024 / 1024:0.00} MB of the backup space is free.", ToolTipIcon.Warning);
            });
        }

        private void Notify(string title, string text)
        {
            RunOnWindow(() =>
            {
                // The upload setting is read when the notification is shown, not when the event
                // was subscribed.
                if (!Program.ConfigurationManager.GetBoolean(ConfigurationOption.SuppressUploadNotifications, false))
                    TrayIcon.ShowBalloonTip(3000, title, text, ToolTipIcon.Info);
            });
        }

        private async void OnSignInButtonClick(object sender, EventArgs e)
        {
            // Clicks are ignored while a listing or download runs. The button is disabled so the
            // flow cannot be started twice.
            if (State != FormState.Ready) return;
            SignInButton.Enabled = false;
            try
            {
                if (Program.SessionManager.IsSignedIn)
                {
                    await Program.SessionManager.SignOut();
                    // After signing out, monitoring stops and the browser is reset to an empty
                    // root.
                    Program.SyncManager.StopMonitoring();
                    BackupsList.Items.Clear();
                    CurrentDirectory = "";
                    CurrentDirectoryLabel.Text = "/";
                    ShowAccount("", 0, 0);
                }
                else
                {
                    await Program.SessionManager.PerformSignInFlow();
                    await OnSignedIn();
                }
            }
            catch (Exception ex)
            {
                // Any failure of either flow is logged and shown, and the form stays usable.
                Program.LogManager.Error(LOG_DOMAIN, "Signing in or out failed: " + ex.Message);
                MessageBox.Show(this, ex.Message, "BackupManager", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                SignInButton.Enabled = true;
            }
        }

        private void ShowFolders()
        {
            // The whole list is rebuilt from SyncManager after each add or remove.
            FoldersList.Items.Clear();
            foreach (var directory in Program.SyncManager.GetWatchedDirectories())
                FoldersList.Items.Add(directory);
        }

        private void OnAddFolderButtonClick(object sender, EventArgs e)
        {
            string local = LocalFolderBox.Text.Trim();
            // Directory.Exists is false for an empty string, so a blank local box also gets the
            // warning. The remote folder is taken as typed, only trimmed.
            if (!Directory.Exists(local))
            {
                MessageBox.Show(this, $"The folder '{local}' does not exist.", "BackupManager", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            Program.SyncManager.WatchDirectory(new Classes.DirectoryMapping() { Local = local, Remote = RemoteFolderBox.Text.Trim(), AutoDeleteLocal = AutoDeleteCheck.Checked });
            ShowFolders();
        }

        private void OnRemoveFolderButtonClick(object sender, EventArgs e)
        {
            // Returns when nothing is selected.
            if (!(FoldersList.SelectedItem is Classes.DirectoryMapping mapping)) return;
            Program.SyncManager.UnwatchDirectory(mapping);
            ShowFolders();
        }

        private void OnPauseCheckChanged(object sender, EventArgs e)
        {
            if (PauseCheck.Checked)
                Program.SyncManager.StopMonitoring();
            else
                Program.SyncManager.StartMonitoring();
        }

        /// <summary>
        /// Collapses repeated slashes, decodes percent escapes and drops trailing slashes. For
        /// example, "/dav//a%20b/" becomes "/dav/a b".
        /// </summary>
        private static string NormalizePath(string path) => Uri.UnescapeDataString(Regex.Replace(path, "/+", "/")).TrimEnd('/');

        /// <summary>
        /// The remote directory's contents, the directory itself left out.
        /// </summary>
        public static async Task<List<BackupFileEntry>> ListBackups(string directory)
        {
            var response = await Program.WebDavAdapter.GetDirectoryContents(directory);
            if (!response.IsSuccessful)
                throw new IOException($"Listing '/{directory}' failed with status {response.StatusCode}");
            Uri baseAddress = Program.WebDavAdapter.BaseAddress;
            // The folder being listed is itself among the listing's resources. Its path is built
            // the same way as theirs so the two can be compared: with a base path of "/dav/" and
            // directory "a", "/dav//a" normalises to "/dav/a", and the root "" gives "/dav".
            string listed = NormalizePath(new Uri(baseAddress.AbsoluteUri + "/" + directory).AbsolutePath);
            return response.Resources
                .Where(r => NormalizePath(new Uri(baseAddress, r.Uri).AbsolutePath) != listed)
                .Select(BackupFileEntry.FromWebDavResource)
                .ToList();
        }

        /// <summary>
        /// Saves the remote file at the destination.
        /// </summary>
        public static async Task DownloadBackup(string path, string destination)
        {
            var response = await Program.WebDavAdapter.DownloadFile(path);
            // The check comes before File.Create, so a failed download leaves no file at the
            // destination.
            if (!response.IsSuccessful)
                throw new IOException($"Downloading '/{path}' failed with status {response.StatusCode}");
            // File.Create overwrites an existing file. Both streams are closed when the copy
            // finishes or fails.
            using (response.Stream)
            using (var file = File.Create(destination))
            {
                await response.Stream.CopyToAsync(file);
            }
        }

        private async Task OpenDirectory(string directory)
        {
            // A navigation while anything is running is ignored, and CurrentDirectory is left as
            // it was.
            if (State != FormState.Ready) return;
            CurrentDirectory = directory;
            await LoadBackups();
        }

        private async Task LoadBackups()
        {
            // Returns silently when not signed in or when no adapter has been made yet.
            if (State != FormState.Ready || Program.WebDavAdapter == null || !Program.SessionManager.IsSignedIn) return;
            State = FormState.Loading;
            try
            {
                var entries = await ListBackups(CurrentDirectory);
                // The label and list change only after the listing succeeds. A failure is only
                // logged and the old contents stay.
                CurrentDirectoryLabel.Text = "/" + CurrentDirectory;
                BackupsList.Items.Clear();
                foreach (var entry in entries)
                {
                    // Dates are shown in local time in the short "g" format. Folders get no size
                    // and the type "Folder". Tag keeps the entry for SelectedEntry.
                    string[] columns = { entry.Name, entry.Date.ToLocalTime().ToString("g"), entry.IsDirectory ? "" : entry.FileSize.ToString("0.00"), entry.IsDirectory ? "Folder" : entry.Type };
                    BackupsList.Items.Add(new ListViewItem(columns) { Tag = entry });
                }
            }
            catch (Exception ex)
            {
                Program.LogManager.Error(LOG_DOMAIN, ex.Message);
            }
            finally
            {
                State = FormState.Ready;
            }
        }

        /// <summary>
        /// Null when no row is selected.
        /// </summary>
        private BackupFileEntry SelectedEntry => BackupsList.SelectedItems.Count > 0 ? (BackupFileEntry)BackupsList.SelectedItems[0].Tag : null;

        /// <summary>
        /// Builds the remote path in the same form as CurrentDirectory: at the root "x" stays "x",
        /// and inside "a/b" it becomes "a/b/x".
        /// </summary>
        private string PathOf(BackupFileEntry entry) => CurrentDirectory.Length > 0 ? CurrentDirectory + "/" + entry.Name : entry.Name;

        private async void OnBackupsListDoubleClick(object sender, EventArgs e)
        {
            var entry = SelectedEntry;
            // Double-clicking a file does nothing; only folders are opened.
            if (entry != null && entry.IsDirectory)
                await OpenDirectory(PathOf(entry));
        }

        private async void OnDownloadButtonClick(object sender, EventArgs e)
        {
            var entry = SelectedEntry;
            // Folders cannot be downloaded; the button does nothing for them.
            if (State != FormState.Ready || entry == null || entry.IsDirectory) return;
            using (var dialog = new SaveFileDialog() { FileName = entry.Name })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // State changes only after the dialog is confirmed, and blocks listings and other
                // actions until the download ends.
                State = FormState.Downloading;
                try
                {
                    await DownloadBackup(PathOf(entry), dialog.FileName);
                }
                catch (Exception ex)
                {
                    Program.LogManager.Error(LOG_DOMAIN, ex.Message);
                    MessageBox.Show(this, ex.Message, "BackupManager", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally
                {
                    State = FormState.Ready;
                }
            }
        }

        private async void OnDeleteButtonClick(object sender, EventArgs e)
        {
            var entry = SelectedEntry;
            if (State != FormState.Ready || entry == null) return;
            if (MessageBox.Show(this, $"Delete '{entry.Name}' from the backup?", "BackupManager", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            var response = await Program.WebDavAdapter.DeleteFile(PathOf(entry));
            if (!response.IsSuccessful)
                Program.LogManager.Error(LOG_DOMAIN, $"Deleting '{entry.Name}' failed with status {response.StatusCode}");
            await LoadBackups();
        }

        private async Task CheckForUpdates()
        {
            try
            {
                // The check runs on the thread pool. Item1 is tested as the flag for an available
                // update, and Item2 carries its details.
                var update = await Task.Run(() => Program.UpdatesManager.CheckForUpdates());
                if (update.Item1 && MessageBox.Show($"Version {update.Item2.version_string} is available. Install it now?", "BackupManager", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    await Program.UpdatesManager.DownloadAndInstall(update.Item2);
            }
            catch (Exception ex)
            {
                // Update errors are only logged, never shown to the user.
                Program.LogManager.Error(LOG_DOMAIN, "Checking for updates failed: " + ex.Message);
            }
        }
    }
}
