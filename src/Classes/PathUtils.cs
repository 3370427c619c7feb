/*
 * Computes a relative path between two absolute paths. It turns both into URIs, lets
 * Uri.MakeRelativeUri do the work, and then converts the result back to local separators.
 */
using System;
using System.IO;

namespace BackupManager.Classes
{
    internal class PathUtils
    {
        /// <summary>
        /// Both paths must be absolute, or the Uri constructor throws, and paths with different
        /// schemes return toPath unchanged. For example, from "C:\a" to "C:\a\c\d.txt" gives
        /// "c/d.txt", which becomes "c\d.txt". Unescaping turns "%20" back into spaces.
        /// </summary>
        public static string GetRelativePath(string fromPath, string toPath)
        {
            if (string.IsNullOrEmpty(fromPath))
            {
                throw new ArgumentNullException("fromPath");
            }
            if (string.IsNullOrEmpty(toPath))
            {
                throw new ArgumentNullException("toPath");
            }
            Uri fromUri = new Uri(AppendDirectorySeparatorChar(fromPath));
            Uri toUri = new Uri(AppendDirectorySeparatorChar(toPath));
            if (fromUri.Scheme != toUri.Scheme)
            {
                return toPath;
            }
            string relativePath = Uri.UnescapeDataString(fromUri.MakeRelativeUri(toUri).ToString());
            if (string.Equals(toUri.Scheme, Uri.UriSchemeFile, StringComparison.OrdinalIgnoreCase))
            {
                relativePath = relativePath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
            }
            return relativePath;
        }

        /// <summary>
        /// A folder needs a trailing separator, or MakeRelativeUri treats its last segment as a
        /// file and the result is computed from one level higher. A path with an extension is taken
        /// as a file and left as it is.
        /// </summary>
        private static string AppendDirectorySeparatorChar(string path)
        {
            if (!Path.HasExtension(path) && !path.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                return path + Path.DirectorySeparatorChar;
            }
            return path;
        }
    }
}
