using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using BackupManager.Classes.Updates;
using Xunit;

namespace BackupManager.Tests
{
    public class UpdateTests : ProgramTest
    {
        private static readonly string Installer = Path.Combine(StandIns.Root, "stubs", "setup", "bin", "Debug", "net48", "Setup.exe");
        private static readonly string Cache = Path.Combine(Program.APP_DATA_PATH, "Updates", "Cache");
        private static readonly string InstallerArguments = Path.Combine(Cache, "installer-arguments.txt");
        /// <summary>
        /// The version code of the running program; releases are published relative to it.
        /// </summary>
        private readonly int Current = UpdatesManager.CalculateVersionCode(Application.ProductVersion);

        public UpdateTests(StandIns standIns) : base(standIns) { }

        private string Served(int code) => Path.Combine(StandIns.UpdatesFolder, "updates", $"BackupManager_{code}.exe");

        /// <summary>
        /// Serves the installer stand-in as each release's package and writes metadata.json.
        /// </summary>
        private Release[] Publish(params Release[] releases)
        {
            foreach (var release in releases)
            {
                // The package is copied to BackupManager_<code>.exe in the served "updates"
                // folder, replacing any earlier copy.
                File.Copy(Installer, Served(release.version_code), true);
                release.url = $"{StandIns.UPDATES}/updates/BackupManager_{release.version_code}.exe";
                // The MD5 defaults to the installer's own checksum, unless a release is given one
                // so that the check can fail.
                release.md5 = release.md5 ?? Classes.MD5.CalculateForFile(Installer);
                release.version_string = release.version_code.ToString();
            }
            // A single package, "BackupManager", lists all the given releases.
            var metadata = new Metadata() { packages = new[] { new Package() { id = "BackupManager", releases = new System.Collections.Generic.List<Release>(releases) } }.ToList() };
            File.WriteAllText(Path.Combine(StandIns.UpdatesFolder, "updates", "metadata.json"), Newtonsoft.Json.JsonConvert.SerializeObject(metadata));
            return releases;
        }

        [Fact]
        public async Task NewerReleaseIsOfferedDownloadedCheckedAndInstalled()
        {
            // A production release one version code above the running program's.
            Publish(new Release() { environment = "production", version_code = Current + 1 });

            var offer = await Program.UpdatesManager.CheckForUpdates();
            // Item1 says whether an update is offered; Item2 is the release to install.
            Assert.True(offer.Item1);
            // The program's window runs its message loop, which DownloadAndInstall ends.
            var loop = new Thread(() =>
            {
                var window = new Form();
                window.Load += async (sender, e) => await Program.UpdatesManager.DownloadAndInstall(offer.Item2);
                Application.Run(window);
            });
            loop.Start();
            // Waits up to 20 s for the message loop to end.
            Assert.True(loop.Join(20000));

            // The downloaded file kept in the cache has the checksum the release announces.
            Assert.Equal(offer.Item2.md5, Classes.MD5.CalculateForFile(Path.Combine(Cache, $"BackupManager_{Current + 1}.exe")));
            StandIns.WaitUntil(() => File.Exists(InstallerArguments));
            // The package was started with exactly these arguments.
            Assert.Equal("/SILENT /CLOSEAPPLICATIONS", File.ReadAllText(InstallerArguments));
        }

        [Fact]
        public async Task CachedPackageIsReusedOnlyWhenItsChecksumMatches()
        {
            // A correct copy is placed in the cache and the served file is deleted, so the install
            // can succeed only by reusing the cached file.
            var release = Publish(new Release() { environment = "production", version_code = Current + 1 })[0];
            string cached = Path.Combine(Cache, $"BackupManager_{release.version_code}.exe");
            File.Copy(Installer, cached);
            File.Delete(Served(release.version_code));
            await Program.UpdatesManager.DownloadAndInstall(release);
            StandIns.WaitUntil(() => File.Exists(InstallerArguments));

            // Publishing again restores the served file; the cached file is then damaged so that
            // its checksum no longer matches.
            Publish(release);
            File.WriteAllText(cached, "damaged");
            await Program.UpdatesManager.DownloadAndInstall(release);
            // The damaged cache was replaced by a fresh download with the announced checksum.
            Assert.Equal(release.md5, Classes.MD5.CalculateForFile(cached));
        }

        [Fact]
        public async Task DownloadWithAnotherChecksumIsDeletedAndNotStarted()
        {
            // The announced checksum is one the installer copy does not have.
            var release = Publish(new Release() { environment = "production", version_code = Current + 1, md5 = "00000000000000000000000000000000" })[0];

            await Assert.ThrowsAsync<InvalidDataException>(() => Program.UpdatesManager.DownloadAndInstall(release));

            // The download that failed the check is removed from the cache.
            Assert.Empty(Directory.GetFiles(Cache));
        }

        [Fact]
        public async Task NothingIsOfferedWithoutANewerProductionRelease()
        {
            // Only a release of the same version is in production; the newer release is in beta.
            // Neither is offered.
            Publish(new Release() { environment = "production", version_code = Current }, new Release() { environment = "beta", version_code = Current + 5 });

            Assert.False((await Program.UpdatesManager.CheckForUpdates()).Item1);
        }
    }
}
