/*
 * Tests of DirectoryMetadataManager: comparing a folder against the recorded metadata, and the
 * text form of one metadata entry. The first test records a folder, changes it, then compares it
 * through a second manager that imports the metadata file. This shows that the differences are
 * measured against what was saved, and that merging them leaves nothing more to report.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BackupManager.Classes;
using Xunit;

namespace BackupManager.Tests
{
    using DirectoryMapping = Classes.DirectoryMapping;

    public class MetadataTests : ProgramTest
    {
        public MetadataTests(StandIns standIns) : base(standIns) { }

        [Fact]
        public async Task LocalDifferencesAreAddedChangedAndRemovedFiles()
        {
            // A folder with a GUID name, so that entries left by other tests do not mix in.
            string local = Path.Combine(StandIns.Temp, "metadata-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(local);
            File.WriteAllText(Path.Combine(local, "a.txt"), "a");
            File.WriteAllText(Path.Combine(local, "b.txt"), "b");
            var mapping = new DirectoryMapping() { Local = local, Remote = "Backup" };
            var manager = new DirectoryMetadataManager();
            // The first pass records a.txt and b.txt; merging them becomes the baseline for the
            // second comparison.
            manager.MergeMetadataChanges(await manager.GetLocalMetadataDifferences(mapping));

            File.WriteAllText(Path.Combine(local, "a.txt"), "changed");
            File.Delete(Path.Combine(local, "b.txt"));
            File.WriteAllText(Path.Combine(local, "c.txt"), "c");
            // A new manager starts with no metadata until ImportMetadataFile reads what the first
            // manager saved.
            var reread = new DirectoryMetadataManager();
            await reread.ImportMetadataFile();
            var changes = await reread.GetLocalMetadataDifferences(mapping);

            // Expected: the edited a.txt is Changed, the deleted b.txt is Removed and the new
            // c.txt is Added, listed in ordinal order.
            Assert.Equal(new[] { "a.txt:Changed", "b.txt:Removed", "c.txt:Added" },
                changes.Select(c => c.Entry.RelativePath + ":" + c.ChangeType).OrderBy(c => c, StringComparer.Ordinal));
            reread.MergeMetadataChanges(changes);
            // Once the changes are merged, comparing the same folder again finds nothing.
            Assert.Empty(await reread.GetLocalMetadataDifferences(mapping));
        }

        [Fact]
        public void MetadataLinesRoundTripAndShortLinesAreRejected()
        {
            var entry = new DirectoryMetadataEntry()
            {
                LocalDirectory = "/home/user/Docs",
                RemoteDirectory = "Docs",
                RelativePath = "report.txt",
                DateModified = new DateTime(2026, 5, 1, 12, 30, 0, DateTimeKind.Utc),
                Checksum = "0cc175b9c0f1b6a831c399e269772661"
            };

            // The entry is written to a line and parsed back from it.
            var read = DirectoryMetadataEntry.FromMetadataLine(entry.ToString());

            // IsSameAs is checked, and the date and checksum are also compared on their own.
            Assert.True(read.IsSameAs(entry));
            Assert.Equal(entry.DateModified, read.DateModified);
            Assert.Equal(entry.Checksum, read.Checksum);
            // A line with only four tab-separated fields must fail to parse, with an exception of
            // any type.
            Assert.ThrowsAny<Exception>(() => DirectoryMetadataEntry.FromMetadataLine("/home/user/Docs\tDocs\treport.txt\t0"));
        }
    }
}
