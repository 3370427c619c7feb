/*
 * Asks the Windows Restart Manager which processes hold a given file open, and returns them as
 * Process objects. A session is opened, the file is registered, and the process list is fetched in
 * two calls: the first learns the needed size, the second fills an array of that size. The session
 * is always ended, even when a step throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace BackupManager.Classes.RestartManager
{
    static class ProcessMonitor
    {
        /// <summary>
        /// The processes that hold the file open, asked of the Restart Manager; throws when it
        /// cannot answer.
        /// </summary>
        public static List<Process> FindLockerProcesses(string path)
        {
            var processes = new List<Process>();
            // The session key is a fresh GUID string, so each call gets its own session.
            RmResult result = NativeMethods.RmStartSession(out int handle, 0, Guid.NewGuid().ToString());
            if (result != RmResult.ERROR_SUCCESS)
                throw new Exception("Could not begin a Restart Manager session: " + result);

            try
            {
                result = NativeMethods.RmRegisterResources(handle, 1, new string[] { path }, 0, null, 0, null);
                if (result != RmResult.ERROR_SUCCESS)
                    throw new Exception("Could not register the file with the Restart Manager: " + result);

                uint count = 0;
                // The first call passes no buffer. It returns ERROR_MORE_DATA with the needed
                // count when any process holds the file. When none does, it returns success and
                // the empty list is returned.
                result = NativeMethods.RmGetList(handle, out uint needed, ref count, null, out RM_REBOOT_REASON reasons);
                if (result == RmResult.ERROR_MORE_DATA)
                {
                    var infos = new RM_PROCESS_INFO[needed];
                    // If more lockers appear between the two calls, the second call can again
                    // return ERROR_MORE_DATA, and the check below throws.
                    count = needed;
                    result = NativeMethods.RmGetList(handle, out needed, ref count, infos, out reasons);
                    for (int i = 0; result == RmResult.ERROR_SUCCESS && i < count; i++)
                    {
                        try
                        {
                            // GetProcessById throws ArgumentException for a process id that is no
                            // longer running; such processes are left out.
                            processes.Add(Process.GetProcessById(infos[i].Process.dwProcessId));
                        }
                        catch (ArgumentException)
                        {
                            // The process has ended since the list was made.
                        }
                    }
                }
                if (result != RmResult.ERROR_SUCCESS)
                    throw new Exception("Could not list the processes that lock the file: " + result);
            }
            finally
            {
                NativeMethods.RmEndSession(handle);
            }
            return processes;
        }
    }
}
