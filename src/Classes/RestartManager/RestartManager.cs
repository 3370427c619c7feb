/*
 * Declares the Windows Restart Manager API in rstrtmgr.dll, which reports the processes holding
 * given files open. The expected call order is RmStartSession, RmRegisterResources with file
 * paths, RmGetList and finally RmEndSession. The structs and enums mirror the native layouts and
 * values, so their field order, types and sizes must not change.
 */
using System;
using System.Runtime.InteropServices;

namespace BackupManager.Classes.RestartManager
{
    /// <summary>
    /// The values are the Win32 error codes these functions return. ERROR_MORE_DATA from RmGetList
    /// means the supplied array was too small for the affected processes.
    /// </summary>
    public enum RmResult
    {
        ERROR_SUCCESS = 0,
        ERROR_SEM_TIMEOUT = 121,
        ERROR_BAD_ARGUMENTS = 160,
        ERROR_WRITE_FAULT = 29,
        ERROR_OUTOFMEMORY = 14,
        ERROR_INVALID_HANDLE = 6,
        ERROR_MAX_SESSIONS_REACHED = 353,
        ERROR_MORE_DATA = 234,
        ERROR_CANCELLED = 1223
    }

    [Flags]
    public enum RM_REBOOT_REASON
    {
        RmRebootReasonNone = 0,
        RmRebootReasonPermissionDenied = 1,
        RmRebootReasonSessionMismatch = 2,
        RmRebootReasonCriticalProcess = 4,
        RmRebootReasonCriticalService = 8,
        RmRebootReasonDetectedSelf = 16,
    }

    /// <summary>
    /// Identifies a process by its id together with its start time, so a reused process id does not
    /// match a different process.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RM_UNIQUE_PROCESS
    {
        public int dwProcessId;
        public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
    }

    public enum RM_APP_TYPE
    {
        RmUnknownApp = 0,
        RmMainWindow = 1,
        RmOtherWindow = 2,
        RmService = 3,
        RmExplorer = 4,
        RmConsole = 5,
        RmCritical = 1000
    }

    /// <summary>
    /// The two strings are inline UTF-16 buffers of 256 and 64 characters, as in the native struct.
    /// bRestartable is marshalled as a four-byte BOOL.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct RM_PROCESS_INFO
    {
        public RM_UNIQUE_PROCESS Process;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string strAppName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string strServiceShortName;
        public RM_APP_TYPE ApplicationType;
        public uint AppStatus;
        public uint TSSessionId;
        [MarshalAs(UnmanagedType.Bool)]
        public bool bRestartable;
    }

    [Flags]
    public enum RM_APP_STATUS
    {
        RmStatusUnknown = 0x0,
        RmStatusRunning = 0x1,
        RmStatusStopped = 0x2,
        RmStatusStoppedOther = 0x4,
        RmStatusRestarted = 0x8,
        RmStatusErrorOnStop = 0x10,
        RmStatusErrorOnRestart = 0x20,
        RmStatusShutdownMasked = 0x40,
        RmStatusRestartMasked = 0x80
    }

    static class NativeMethods
    {
        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        public static extern RmResult RmRegisterResources(
            int dwSessionHandle,
            uint nFiles,
            string[] rgsFilenames,
            uint nApplications,
            [In] RM_UNIQUE_PROCESS[] rgApplications,
            uint nServices,
            string[] rgsServiceNames
        );

        /// <summary>
        /// Returns the session handle that RmRegisterResources, RmGetList and RmEndSession take.
        /// Each session that is started should be ended with RmEndSession.
        /// </summary>
        [DllImport("rstrtmgr.dll", CharSet = CharSet.Auto)]
        public static extern RmResult RmStartSession(
            out int pSessionHandle,
            int dwSessionFlags,
            string strSessionKey
        );

        [DllImport("rstrtmgr.dll")]
        public static extern RmResult RmEndSession(
            int dwSessionHandle
        );

        /// <summary>
        /// The usual pattern calls this first with pnProcInfo set to zero to learn
        /// pnProcInfoNeeded, then again with an array of that size. On return, pnProcInfo holds the
        /// number of entries actually filled.
        /// </summary>
        [DllImport("rstrtmgr.dll")]
        public static extern RmResult RmGetList(
            int dwSessionHandle,
            out uint pnProcInfoNeeded,
            ref uint pnProcInfo,
            [In, Out] RM_PROCESS_INFO[] rgAffectedApps,
            out RM_REBOOT_REASON lpdwRebootReasons
        );
    }
}
