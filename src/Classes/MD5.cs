/*
 * Computes a file's MD5 digest as a 32-character lower-case hex string.
 */
using System.IO;
using System.Linq;

namespace BackupManager.Classes
{
    static class MD5
    {
        /// <summary>
        /// The file's MD5 as lower-case hex.
        /// </summary>
        public static string CalculateForFile(string path)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            using (var stream = File.OpenRead(path))
            {
                // Each of the 16 digest bytes becomes two hex digits; for example, 0x0a gives
                // "0a".
                return string.Concat(md5.ComputeHash(stream).Select(b => b.ToString("x2")));
            }
        }
    }
}
