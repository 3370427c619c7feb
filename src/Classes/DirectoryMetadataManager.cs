/*
 * Keeps the record of uploaded files in memory and in a metadata file with one line per entry, and
 * compares that record with the local folders and the remote server. ImportMetadataFile replaces
 * the in-memory list from the file. GetLocalMetadataDifferences and GetRemoteMetadataDifferences
 * turn each comparison into a list of MetadataChange values. MergeMetadataChanges and
 * AddOrUpdateMetadata apply such changes and rewrite the whole file. Every read or replacement of
 * the list happens under EntriesLock, so the list can be shared across threads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BackupManager.API;

namespace BackupManager.Classes
{
    /// <summary>
    /// The record of what was uploaded: one DirectoryMetadataEntry line per file in the metadata
    /// file.
    /// </summary>
    class DirectoryMetadataManager : IDisposable
    {
        private static readonly string LOG_DOMAIN = "DirectoryMetadataManager";
        public static readonly string METADATA_FILE_NAME = "metadata";
        public static readonly string METADATA_FILE_PATH = Path.Combine(Program.APP_DATA_PATH, METADATA_FILE_NAME);

        /// <summary>
        /// Guards both the contents of Entries and the replacement of the whole list by
        /// ImportMetadataFile.
        /// </summary>
        private readonly object EntriesLock = new object();
        private List<DirectoryMetadataEntry> Entries = new List<DirectoryMetadataEntry>();

        public async Task ImportMetadataFile()
        {
            // With no file yet, the current list is kept unchanged. At startup that list is empty.
            if (!File.Exists(METADATA_FILE_PATH)) return;

            var entries = new List<DirectoryMetadataEntry>();
            // The read runs on the thread pool so that the caller's thread is not blocked by disk
            // access.
            foreach (string line in await Task.Run(() => File.ReadAllLines(METADATA_FILE_PATH)))
            {
                // A line that cannot be parsed is logged and skipped, and the remaining lines are
                // still loaded.
                try
                {
                    entries.Add(DirectoryMetadataEntry.FromMetadataLine(line));
                }
                catch (Exception e)
                {
                    Program.LogManager.Error(LOG_DOMAIN, "Skipping an unreadable metadata line: " + e.Message);
                }
            }
            // The whole list is swapped only after every line has been parsed, so readers never
            // see a half-filled list.
            lock (EntriesLock)
            {
                Entries = entries;
            }
        }

        /// <summary>
        /// Hashes the whole file and reads its last write time in UTC. It throws if the file is
        /// missing or cannot be opened. The relative path is taken against mapping.Local, so the
        /// file is expected to be inside that folder.
        /// </summary>
        private static DirectoryMetadataEntry CreateEntry(DirectoryMapping mapping, string path)
        {
            return new DirectoryMetadataEntry()
            {
                LocalDirectory = mapping.Local,
                RemoteDirectory = mapping.Remote,
                RelativePath = PathUtils.GetRelativePath(mapping.Local, path),
                DateModified = File.GetLastWriteTimeUtc(path),
                Checksum = MD5.CalculateForFile(path)
            };
        }

        public void AddOrUpdateMetadata(DirectoryMapping mapping, string path)
        {
            // Sent as an Added change because MergeMetadataChanges first removes any matching
            // entry, so an existing record is replaced rather than duplicated. Each call rewrites
            // the metadata file.
            MergeMetadataChanges(new[] { new MetadataChange() { Entry = CreateEntry(mapping, path), ChangeType = MetadataChangeType.Added } });
        }

        private List<DirectoryMetadataEntry> GetEntries(DirectoryMapping mapping)
        {
            lock (EntriesLock)
            {
                // Copies the matching entries under the lock, so callers can go through the result
                // without holding the lock.
                return Entries.Where(e => e.IsFromMapping(mapping)).ToList();
            }
        }

        /// <summary>
        /// Compares the mapping's top-level files with the record.
        /// </summary>
        public async Task<List<MetadataChange>> GetLocalMetadataDifferences(DirectoryMapping mapping)
        {
            // Runs on the thread pool because every file in the folder is hashed.
            return await Task.Run(() =>
            {
                var recorded = GetEntries(mapping);
                var changes = new List<MetadataChange>();
                // Directory.GetFiles without a search option lists only the folder's top level, so
                // subfolders are not compared.
                foreach (string file in Directory.GetFiles(mapping.Local))
                {
                    var entry = CreateEntry(mapping, file);
                    // When a matching record exists, only the checksum decides whether the file
                    // changed. Identical files produce no change.
                    int index = recorded.FindIndex(r => r.IsSameAs(entry));
                    if (index < 0)
                        changes.Add(new MetadataChange() { Entry = entry, ChangeType = MetadataChangeType.Added });
                    else if (recorded[index].Checksum != entry.Checksum)
                        changes.Add(new MetadataChange() { Entry = entry, ChangeType = MetadataChangeType.Changed });
                }
                // Records whose local file no longer exists come back as Removed, with the
                // recorded entry itself.
                foreach (var entry in recorded.Where(r => !File.Exists(Path.Combine(r.LocalDirectory, r.RelativePath))))
                {
                    changes.Add(new MetadataChange() { Entry = entry, ChangeType = MetadataChangeType.Removed });
                }
                return changes;
            });
        }

        /// <summary>
        /// Recorded files that still exist locally but are missing on the server come back as
        /// Added, so that they are uploaded again.
        /// </summary>
        public async Task<List<MetadataChange>> GetRemoteMetadataDifferences(DirectoryMapping mapping)
        {
            // A failed listing throws instead of returning, so that it is not read as every file
            // being missing on the server.
            var listing = await Program.WebDavAdapter.GetDirectoryContents(mapping.Remote);
            if (!listing.IsSuccessful)
                throw new IOException($"Listing '{mapping.Remote}' failed with status {listing.StatusCode}");

            // Keeps only file names; folders in the listing are dropped. These names are then
            // matched against each entry's RelativePath.
            var remoteNames = new HashSet<string>(listing.Resources
                .Select(BackupFileEntry.FromWebDavResource)
                .Where(e => !e.IsDirectory)
                .Select(e => e.Name));
            // Only Added changes come out of this method. Entries whose local file is gone are
            // left for the local comparison.
            return GetEntries(mapping)
                .Where(e => File.Exists(Path.Combine(e.LocalDirectory, e.RelativePath)) && !remoteNames.Contains(e.RelativePath))
                .Select(e => new MetadataChange() { Entry = e, ChangeType = MetadataChangeType.Added })
                .ToList();
        }

        /// <summary>
        /// Changes are applied in order. Each one first removes every matching entry, then adds the
        /// new entry back unless the change is Removed, so Added and Changed both replace the
        /// record and a later duplicate wins.
        /// </summary>
        public void MergeMetadataChanges(IEnumerable<MetadataChange> changes)
        {
            lock (EntriesLock)
            {
                foreach (var change in changes)
                {
                    Entries.RemoveAll(e => e.IsSameAs(change.Entry));
                    if (change.ChangeType != MetadataChangeType.Removed)
                        Entries.Add(change.Entry);
                }
            }
            // Called after the lock is released; Save takes the lock again itself.
            Save();
        }

        private void Save()
        {
            lock (EntriesLock)
            {
                // Creating the folder does nothing if it already exists. It lets the first save
                // work before any other file has been written there.
                Directory.CreateDirectory(Program.APP_DATA_PATH);
                // Rewrites the whole file with each entry's ToString, one line per entry.
                // ImportMetadataFile reads these lines back through FromMetadataLine.
                File.WriteAllLines(METADATA_FILE_PATH, Entries.Select(e => e.ToString()));
            }
        }

        /// <summary>
        /// Disposing writes the current list one last time.
        /// </summary>
        public void Dispose()
        {
            Save();
        }
    }
}
