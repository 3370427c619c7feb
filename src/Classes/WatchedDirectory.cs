/*
 * Stores folder mappings in a text file under the app data folder, one
 * Local#Remote#AutoDeleteLocal line per mapping, and converts between those lines and
 * DirectoryMapping values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BackupManager.Classes {
    /// <summary>
    /// As a struct, its default equality compares Local, Remote and AutoDeleteLocal, which list
    /// lookups and removals rely on.
    /// </summary>
    public struct DirectoryMapping {
        public string Local { get; set; }
        public string Remote { get; set; }
        public bool AutoDeleteLocal { get; set; }

        public DirectoryMapping Value { get { return this; } }
        public string Display => Local + " → " + Remote;
    }

    public class WatchedDirectory {
        public static string CONFIG_FILE_NAME = "directories";

        public static string GetWatchListPath() {
            return Path.Combine(Program.APP_DATA_PATH, CONFIG_FILE_NAME);
        }

        public static DirectoryMapping LineToMapping(string line) {
            // A line needs at least one '#'. For example, C:\Data#/backup gives AutoDeleteLocal
            // false, and a third part must parse with bool.Parse, such as the True or False that
            // MappingToLine writes. A line with no '#' makes lineParts[1] throw.
            var lineParts = line.Split(new char[] { '#' });
            return new DirectoryMapping() {
                Local = lineParts[0],
                Remote = lineParts[1],
                AutoDeleteLocal = lineParts.Length == 3 ? bool.Parse(lineParts[2]) : false
            };
        }
        public static string MappingToLine(DirectoryMapping mapping) {
            return String.Format("{0}#{1}#{2}", mapping.Local, mapping.Remote, mapping.AutoDeleteLocal);
        }

        public static DirectoryMapping[] GetWatchedDirectories() {
            var configFilePath = GetWatchListPath();
            if(File.Exists(configFilePath)) {
                var lines = File.ReadAllLines(configFilePath);
                var directories = new List<DirectoryMapping>();
                foreach(var line in lines) {
                    directories.Add(LineToMapping(line));
                }
                return directories.ToArray();
            } else {
                return new DirectoryMapping[] { };
            }
        }

        public static void SetWatchedDirectories(DirectoryMapping[] watches) {
            var configFilePath = GetWatchListPath();
            var lines = watches.Select(w => MappingToLine(w)).ToArray();
            // The file is rewritten from the given array in full, so an empty array leaves an
            // empty file.
            if(File.Exists(configFilePath)) {
                File.Delete(configFilePath);
            }
            File.WriteAllLines(configFilePath, lines);
        }
    }
}
