/*
 * Describes one file tracked under a local-to-remote directory mapping and converts it to and from
 * a tab-separated metadata line. ToString writes the five fields in the order FromMetadataLine
 * reads them, with the modification time as a UTC file-time number, so a line round-trips.
 * MetadataChange pairs an entry with a change type.
 */
using System;

namespace BackupManager.Classes
{
    struct MetadataChange
    {
        public DirectoryMetadataEntry Entry { get; set; }
        public MetadataChangeType ChangeType { get; set; }
    }

    struct DirectoryMetadataEntry
    {
        public string LocalDirectory { get; set; }
        public string RemoteDirectory { get; set; }
        public string RelativePath { get; set; }
        public DateTime DateModified { get; set; }
        public string Checksum { get; set; }

        public static DirectoryMetadataEntry FromMetadataLine(string line)
        {
            string[] split = line.Split('\t');

            // Fields after the fifth are ignored, and long.Parse throws on a non-numeric fourth
            // field.
            if (split.Length < 5) throw new Exception("Missing or invalid data. Expected at least 5 fields.");

            return new DirectoryMetadataEntry(){
                LocalDirectory = split[0],
                RemoteDirectory = split[1],
                RelativePath = split[2],
                DateModified = DateTime.FromFileTimeUtc(long.Parse(split[3])),
                Checksum = split[4]
            };
        }

        public bool IsFromMapping(DirectoryMapping mapping)
        {
            return LocalDirectory == mapping.Local && RemoteDirectory == mapping.Remote;
        }

        public bool IsSameAs(DirectoryMetadataEntry entry)
        {
            // Identity ignores DateModified and Checksum, so two versions of the same file count
            // as the same entry.
            return LocalDirectory == entry.LocalDirectory && RemoteDirectory == entry.RemoteDirectory && RelativePath == entry.RelativePath;
        }

        public override string ToString()
        {
            return $"{LocalDirectory}\t{RemoteDirectory}\t{RelativePath}\t{DateModified.ToFileTimeUtc()}\t{Checksum}";
        }
    }
}
