using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using BackupManager.Classes;
using RestSharp;
using Xunit;

namespace BackupManager.Tests
{
    public class AccountTests : ProgramTest
    {
        /// <summary>
        /// The session is kept in a file named "session" under the application data folder; the
        /// first test reads its raw text.
        /// </summary>
        private static readonly string SessionFile = Path.Combine(Program.APP_DATA_PATH, "session");

        public AccountTests(StandIns standIns) : base(standIns) { }

        [Fact]
        public async Task SignInThroughTheLoginFlowStoresAnEncryptedSession()
        {
            await SignIn();

            Assert.True(Program.SessionManager.IsLoggedIn);
            Assert.Equal("Alice Example", Program.SessionManager.DisplayName);
            Assert.Equal(1048576, Program.SessionManager.QuotaTotal);
            var credential = Program.SessionManager.GetNetworkCredentials();
            string session = File.ReadAllText(SessionFile);
            // Neither the user name nor the password may appear verbatim in the file, so the
            // stored session is not plain text.
            Assert.DoesNotContain(credential.UserName, session);
            Assert.DoesNotContain(credential.Password, session);
            // Listing the root succeeds only if the adapter sends the credentials that the sign-in
            // stored.
            Assert.True((await Program.WebDavAdapter.GetDirectoryContents("")).IsSuccessful);
        }

        [Fact]
        public async Task SavedSessionIsValidUntilItsAppPasswordIsRevoked()
        {
            await SignIn();
            // A second manager, built with its own mutex and REST client, can only know about the
            // session by reading the saved file.
            var saved = new SessionManager(new Mutex(), new RestClient(StandIns.CLOUD), StandIns.CLOUD);
            Assert.True(saved.IsSignedIn);
            Assert.True(await saved.IsCredentialsValid());

            // The app password is revoked by authenticating with that same app password.
            var revoke = await ClientFor(Program.SessionManager.GetNetworkCredentials()).DeleteAsync(StandIns.CLOUD + "/ocs/v2.php/core/apppassword");
            Assert.True(revoke.IsSuccessStatusCode);
            // A fresh manager is used here, so the result cannot come from state cached by the
            // first one.
            Assert.False(await new SessionManager(new Mutex(), new RestClient(StandIns.CLOUD), StandIns.CLOUD).IsCredentialsValid());
            Assert.False(await Program.SessionManager.Login());
            Assert.False(Program.SessionManager.IsLoggedIn);
        }

        [Fact]
        public async Task RefreshMetadataReportsTheSpaceTheServerComputes()
        {
            await SignIn();
            // 300000 zero bytes are written straight into the server's folder, so the used space
            // can only come from the server's own count.
            File.WriteAllBytes(Path.Combine(StandIns.UserFolder, "stored.bin"), new byte[300000]);
            MetadataUpdatedEventArgs updated = null;
            Program.SessionManager.MetadataUpdated += (sender, e) => updated = e;

            await Program.SessionManager.RefreshMetadata();

            Assert.Equal(300000, updated.QuotaUsed);
            Assert.Equal(1048576 - 300000, updated.QuotaFree);
            Assert.Equal(1048576, updated.QuotaTotal);
        }

        [Fact]
        public async Task SignOutRevokesTheAppPasswordAndDeletesTheFiles()
        {
            await SignIn();
            var credential = Program.SessionManager.GetNetworkCredentials();
            // Empty metadata and configuration files are created so that the test can check that
            // SignOut removes them.
            File.WriteAllText(DirectoryMetadataManager.METADATA_FILE_PATH, "");
            File.WriteAllText(ConfigurationManager.CONFIG_FILE_PATH, "");

            await Program.SessionManager.SignOut();

            Assert.False(Program.SessionManager.IsSignedIn);
            Assert.False(Program.SessionManager.IsLoggedIn);
            Assert.False(File.Exists(SessionFile));
            Assert.False(File.Exists(DirectoryMetadataManager.METADATA_FILE_PATH));
            Assert.False(File.Exists(ConfigurationManager.CONFIG_FILE_PATH));
            // Polls for up to the default 10 s until the old credential gets 401, so revocation
            // may finish after SignOut returns.
            StandIns.WaitUntil(() => ClientFor(credential).GetAsync(StandIns.CLOUD + "/ocs/v1.php/cloud/users/alice").Result.StatusCode == HttpStatusCode.Unauthorized);
        }

        [Fact]
        public async Task BackupsAreListedDownloadedAndDeleted()
        {
            await SignIn();
            // The backups are created directly in the server's folder, one level deep and two
            // levels deep.
            Directory.CreateDirectory(Path.Combine(StandIns.UserFolder, "Photos", "Trip"));
            File.WriteAllText(Path.Combine(StandIns.UserFolder, "Photos", "one.txt"), "first");
            File.WriteAllText(Path.Combine(StandIns.UserFolder, "Photos", "two.txt"), "second!");
            File.WriteAllText(Path.Combine(StandIns.UserFolder, "Photos", "Trip", "three.txt"), "3");

            var entries = await MainForm.ListBackups("Photos");
            // Ordinal order puts "Trip" first, because uppercase 'T' (0x54) sorts before lowercase
            // 'o' (0x6F).
            Assert.Equal(new[] { "Trip", "one.txt", "two.txt" }, entries.Select(e => e.Name).OrderBy(n => n, StringComparer.Ordinal));
            var two = entries.Single(e => e.Name == "two.txt");
            // "second!" is seven bytes of text.
            Assert.Equal(7, two.ContentLength);
            // The date comes from the server's modification time, so it only has to fall within
            // five minutes of now in UTC.
            Assert.True(Math.Abs((DateTime.UtcNow - two.Date.ToUniversalTime()).TotalMinutes) < 5);
            // Listing the subfolder returns its own single file, not the contents of the parent.
            Assert.Equal("three.txt", (await MainForm.ListBackups("Photos/Trip")).Single().Name);

            string destination = Path.Combine(StandIns.Temp, "saved.txt");
            await MainForm.DownloadBackup("Photos/two.txt", destination);
            Assert.Equal("second!", File.ReadAllText(destination));

            Assert.True((await Program.WebDavAdapter.DeleteFile("Photos/two.txt")).IsSuccessful);
            Assert.DoesNotContain("two.txt", (await MainForm.ListBackups("Photos")).Select(e => e.Name));
            // The delete must also remove the file from the server's storage, not just from the
            // listing.
            Assert.False(File.Exists(Path.Combine(StandIns.UserFolder, "Photos", "two.txt")));
        }

        [Fact]
        public void SettingsAreSavedAfterTheDelayAndReadBack()
        {
            // This test does not sign in, because settings need no session.
            Program.ConfigurationManager.Set(ConfigurationOption.SuppressUploadNotifications, true);
            // Set does not write at once; the test waits up to 5 s for the file to appear.
            StandIns.WaitUntil(() => File.Exists(ConfigurationManager.CONFIG_FILE_PATH), 5);

            var mutex = new Mutex();
            // A second manager with its own mutex reads the value back from the written file.
            using (var reread = new ConfigurationManager(mutex))
            {
                Assert.True(reread.GetBoolean(ConfigurationOption.SuppressUploadNotifications, false));
            }
        }
    }
}
