/*
 * Reads typed values from the Windows registry and runs the rclone.exe found beside the running
 * assembly, passing rclone.conf under the app data path as its config. Both runners block until
 * the tool exits and turn a nonzero exit code into an exception. The async methods run those same
 * calls on a thread-pool task.
 */
using System;
using System.Threading.Tasks;
using System.Reflection;
using Microsoft.Win32;
using System.Diagnostics;
using System.Windows.Forms;
using System.IO;

namespace BackupManager.Classes
{
    class Utils
    {
        /// <summary>
        /// Returns default(T) when the subkey is missing or when opening or casting throws. A
        /// stored value of another type fails the cast and lands in the catch, as does a missing
        /// name when T is a value type.
        /// </summary>
        public static T GetRegistryValue<T>(RegistryKey rootKey, string path, string keyName)
        {
            try
            {
                using (var key = rootKey.OpenSubKey(path))
                    if (key != null)
                        return (T)key.GetValue(keyName);

                return default(T);
            }
            catch (Exception)
            {
                return default(T);
            }
        }

        public static void RClone(string args)
        {
            using var process = new Process();
            var currentDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            process.StartInfo.FileName = Path.Combine(currentDirectory, "rclone.exe");
            // Caller args are appended unquoted after the config option, so any paths in them must
            // already be quoted.
            process.StartInfo.Arguments = $"--config=\"{Path.Combine(Program.APP_DATA_PATH, "rclone.conf")}\" {args}";
            process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            process.Start();
            process.WaitForExit();
            if (process.ExitCode != 0)
                throw new Exception($"RClone ended with exit code {process.ExitCode}");
        }

        public static string RCloneWithOutput(string args)
        {
            using var process = new Process();
            var currentDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            process.StartInfo.FileName = Path.Combine(currentDirectory, "rclone.exe");
            process.StartInfo.Arguments = $"--config=\"{Path.Combine(Program.APP_DATA_PATH, "rclone.conf")}\" {args}";
            process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.RedirectStandardOutput = true;
            // Redirecting the streams requires UseShellExecute to be false.
            process.StartInfo.UseShellExecute = false;
            process.Start();
            // Both streams are read to their end while the tool runs, so that a full pipe never
            // stops it before it exits.
            var error = process.StandardError.ReadToEndAsync();
            // Only the first line of each stream is used, and an empty stream yields null from
            // ReadLine.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0)
                throw new Exception(new StringReader(error.Result).ReadLine());
            return new StringReader(output).ReadLine();
        }

        /// <summary>
        /// The blocking wait runs on a pool thread, so awaiting callers are not held while rclone
        /// runs.
        /// </summary>
        public static async Task RCloneAsync(string args) =>
            await Task.Run(() => RClone(args));

        public static async Task<string> RCloneWithOutputAsync(string args) =>
           await Task.Run(() => RCloneWithOutput(args));
    }
}
