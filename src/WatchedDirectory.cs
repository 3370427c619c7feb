/*
 * Loads and saves the list of local-to-remote directory pairs in a text file under the application
 * data path, one pair per line joined by '#'. GetWatchedDirectories parses each line with
 * LineToMapping, and SetWatchedDirectories writes each pair with MappingToLine, so those two
 * formats must stay in step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BackupManager
{
    public struct DirectoryMapping
    {
        public string Local { get; set; }
        public string Remote { get; set; }

        public DirectoryMapping Value => this;
        public string Display => Local + " → " + Remote;
    }

    public class WatchedDirectory
    {
        public static string WATCHED_DIRECTORIES_CONFIG = "watch.lst";

        public static string GetWatchListPath() => Path.Combine(Program.APP_DATA_PATH, WATCHED_DIRECTORIES_CONFIG);

        /// <summary>
        /// Takes the text before the first '#' as Local and the text after it as Remote, so
        /// "C:\a#D:\b" gives Local "C:\a" and Remote "D:\b". A line with no '#', including an empty
        /// line, throws IndexOutOfRangeException, and anything after a second '#' is dropped.
        /// </summary>
        public static DirectoryMapping LineToMapping(string line) {
            string[] d = line.Split('#');

            return new DirectoryMapping() {
                Local = d[0],
                Remote = d[1],
            };
        }

        public static string MappingToLine(DirectoryMapping mapping) =>
            mapping.Local + "#" + mapping.Remote;

        /// <summary>
        /// Returns the mappings in file order, and returns an empty array when the file does not
        /// exist.
        /// </summary>
        public static DirectoryMapping[] GetWatchedDirectories() {
            string path = GetWatchListPath();

            //  check if the watch file exists
            if (File.Exists(path)) {
                string[] lines = File.ReadAllLines(path);

                List<DirectoryMapping> dirs = new List<DirectoryMapping>();

                foreach(string line in lines)
                    dirs.Add(LineToMapping(line));

                return dirs.ToArray();
            } else
                return new DirectoryMapping[0];
        }

        public static void SetWatchedDirectories(DirectoryMapping[] watches) {
            //  get the watch file path
            string path = GetWatchListPath();

            //  delete the watch file if it exists already
            if(File.Exists(path))
                File.Delete(path);

            //  write the new watch file
            string[] lines = watches.Select(w => MappingToLine(w)).ToArray();
            File.WriteAllLines(path, lines);
        }
    }
}
