/*
 * Checks a remote metadata.json for newer releases of one package and installs them. Initialize
 * must run first to set the server root and package id and to create the local Updates and Cache
 * folders. CheckForUpdates downloads the metadata and picks the highest production version.
 * Installers are cached per version and reused when their MD5 matches the release entry; otherwise
 * they are downloaded again and verified, then run before the application exits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace BackupManager.Classes.Updates
{
    /// <summary>
    /// Mirrors the metadata JSON: a list of packages, each with releases per environment. Lowercase
    /// and underscore property names match the JSON fields.
    /// </summary>
    public class Metadata
    {
        public List<Package> packages
        {
            get;
            set;
        }
    }
    
    public class Package
    {
        public string id
        {
            get;
            set;
        }

        public string description
        {
            get;
            set;
        }

        public List<Release> releases
        {
            get;
            set;
        }
    }
    
    public class Release
    {
        public string environment
        {
            get;
            set;
        }

        public int version_code
        {
            get;
            set;
        }

        public string version_string
        {
            get;
            set;
        }

        public string url
        {
            get;
            set;
        }

        public string md5
        {
            get;
            set;
        }
    }

    public class UpdatesManager
    {
        private static readonly string UPDATES_PATH = Path.Combine(Program.APP_DATA_PATH, "Updates");

        private static readonly string UPDATES_METADATA_FILENAME = "metadata.json";

        private static readonly string UPDATES_CACHE_PATH = Path.Combine(UPDATES_PATH, "Cache");

        /// <summary>
        /// Null until the first Refresh; GetReleases needs it loaded.
        /// </summary>
        private Metadata metadata;

        private string httpRoot;

        private string packageId;

        /// <summary>
        /// Exposed publicly, which lets callers attach to its progress events. A WebClient runs one
        /// operation at a time, so downloads through it must not overlap.
        /// </summary>
        public System.Net.WebClient WebClient { get; private set; }

        /// <summary>
        /// Fixed to "production"; only releases tagged with this environment are considered.
        /// </summary>
        private string environment;

        public event EventHandler Refreshing;
        public event EventHandler RefreshDone;

        public UpdatesManager()
        {
            this.WebClient = new System.Net.WebClient();
            this.environment = "production";
        }

        /// <summary>
        /// The server and httpRoot are joined with one slash, so "host" and "updates" give
        /// "host/updates".
        /// </summary>
        public void Initialize(string server, string httpRoot, string packageId)
        {
            Directory.CreateDirectory(UPDATES_PATH);
            Directory.CreateDirectory(UPDATES_CACHE_PATH);
            this.httpRoot = server + "/" + httpRoot;
            this.packageId = packageId;
        }

        /// <summary>
        /// Saves the metadata into the Updates folder, overwriting any earlier copy, and returns
        /// its text.
        /// </summary>
        private async Task<string> DownloadMetadata()
        {
            string updatesMetadataUri = $"{httpRoot}/{UPDATES_METADATA_FILENAME}";
            string localMetadataPath = Path.Combine(UPDATES_PATH, UPDATES_METADATA_FILENAME);
            await WebClient.DownloadFileTaskAsync(new Uri(updatesMetadataUri), localMetadataPath);
            return File.ReadAllText(localMetadataPath);
        }

        /// <summary>
        /// Refreshing fires before the download and RefreshDone after parsing. If either step
        /// throws, RefreshDone is not raised and the exception reaches the caller.
        /// </summary>
        private async Task Refresh()
        {
            Refreshing?.Invoke(this, new EventArgs());
            this.metadata = JsonConvert.DeserializeObject<Metadata>(await DownloadMetadata());
            RefreshDone?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Returns the releases of the first package whose id matches, or an empty list when no
        /// package matches.
        /// </summary>
        private List<Release> GetReleases(string packageId)
        {
            foreach (Package package in metadata.packages)
            {
                if (package.id == packageId)
                {
                    return package.releases;
                }
            }
            return new List<Release>();
        }

        /// <summary>
        /// Item1 is true only when a release for this environment has a version_code above the
        /// running version. For example, running 1.2.3 computes 123, so a release with code 124 is
        /// returned and one with 123 is not.
        /// </summary>
        public async Task<Tuple<bool, Release>> CheckForUpdates()
        {
            Tuple<bool, Release> response = new Tuple<bool, Release>(false, null);
            await Refresh();
            int currentVersion = CalculateVersionCode(Application.ProductVersion);
            Release latestRelease = GetReleases(packageId)
                .Where(r => r.environment == this.environment)
                .OrderByDescending(r => r.version_code)
                .FirstOrDefault();
            if (latestRelease != null && latestRelease.version_code > currentVersion)
            {
                response = new Tuple<bool, Release>(true, latestRelease);
            }
            return response;
        }

        /// <summary>
        /// A cached installer with a matching checksum runs without any download; one with a
        /// mismatched checksum is deleted first. A fresh download that fails verification throws
        /// before anything runs.
        /// </summary>
        public async Task DownloadAndInstall(Release release)
        {
            string packageName = $"{packageId}_{release.version_code}.exe";
            string cachedPackage = Path.Combine(UPDATES_CACHE_PATH, packageName);
            if (File.Exists(cachedPackage))
            {
                if (MD5.CalculateForFile(cachedPackage) == release.md5)
                {
                    InstallPackage(cachedPackage);
                    Application.Exit();
                    return;
                }
                else
                {
                    File.Delete(cachedPackage);
                }
            }
            await WebClient.DownloadFileTaskAsync(new Uri(release.url), cachedPackage);
            VerifyPackage(cachedPackage, release);
            InstallPackage(cachedPackage);
            Application.Exit();
        }

        /// <summary>
        /// On a mismatch, the file is deleted so a bad download is not reused from the cache, and
        /// an InvalidDataException is thrown.
        /// </summary>
        private static void VerifyPackage(string path, Release release)
        {
            if (MD5.CalculateForFile(path) != release.md5)
            {
                File.Delete(path);
                throw new InvalidDataException("Downloaded package does not match the expected checksum.");
            }
        }

        /// <summary>
        /// Works like DownloadAndInstall but only returns the cached path without running it. A
        /// cached file with the wrong checksum is downloaded over in place and then verified.
        /// </summary>
        public async Task<string> DownloadUpdate(Release release)
        {
            string packageName = $"{packageId}_{release.version_code}.exe";
            string cachedPackage = Path.Combine(UPDATES_CACHE_PATH, packageName);
            if (!File.Exists(cachedPackage))
            {
                await WebClient.DownloadFileTaskAsync(new Uri(release.url), cachedPackage);
                VerifyPackage(cachedPackage, release);
            }
            else
            {
                if (MD5.CalculateForFile(cachedPackage) != release.md5)
                {
                    await WebClient.DownloadFileTaskAsync(new Uri(release.url), cachedPackage);
                    VerifyPackage(cachedPackage, release);
                }
            }
            return cachedPackage;
        }

        public void InstallPackage(string path)
        {
            System.Diagnostics.Process.Start(path, "/SILENT /CLOSEAPPLICATIONS");
            Application.Exit();
        }

        /// <summary>
        /// Weights each dot-separated part by a power of ten, with the last part as units, so
        /// "1.2.3" gives 100 + 20 + 3 = 123. A part that fails to parse counts as 0, because
        /// TryParse sets value to 0.
        /// </summary>
        public static int CalculateVersionCode(string versionString)
        {
            string[] splitted = versionString.Split('.');
            int computed = 0;
            int value = 0;
            int position = splitted.Length - 1;
            for (int i = 0; i < splitted.Length; i++)
            {
                int.TryParse(splitted[i], out value);
                computed += (int)Math.Pow(10, position) * value;
                position -= 1;
            }
            return computed;
        }
    }
}
