/*
 * Starts a program in the active Windows user session and returns the new process id, or 0 if
 * nothing was launched. LaunchChildProcess enumerates the terminal-services sessions and picks the
 * first session in the active state whose user token can be obtained. It calls CreateProcessAsUser
 * with that token and a command line built from the program name and the argument. The private
 * structs mirror the native layouts that these calls read and fill. Each outcome is written
 * through LogManager, and the session array and the native handles the method obtains are released
 * before it returns.
 */
using System;
using System.Runtime.InteropServices;

namespace QualeNo
{
    class CreateProcessAsUserWrapper
    {
        #region Windows API

        #region constants

        static int STARTF_USESHOWWINDOW = 1;
        static int SW_HIDE = 0;
        const int WTS_CURRENT_SERVER_HANDLE = 0;

        #endregion

        #region enums

        /// <summary>
        /// Members keep the native order, so WTSActive is 0 and the rest count up from it. The
        /// State field is read as this enum, so inserting or reordering members would misclassify
        /// sessions.
        /// </summary>
        enum WTS_CONNECTSTATE_CLASS
        {
            WTSActive,
            WTSConnected,
            WTSConnectQuery,
            WTSShadow,
            WTSDisconnected,
            WTSIdle,
            WTSListen,
            WTSReset,
            WTSDown,
            WTSInit,
        }

        #endregion


        /// <summary>
        /// Field order and types follow the native startup block that CreateProcessAsUser reads, so
        /// fields must not be reordered. LaunchChildProcess sets cb to this struct's marshalled
        /// size before the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct STARTUPINFO
        {
            public Int32 cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public Int32 dwX;
            public Int32 dwY;
            public Int32 dwXSize;
            public Int32 dwYSize;
            public Int32 dwXCountChars;
            public Int32 dwYCountChars;
            public Int32 dwFillAttribute;
            public Int32 dwFlags;
            public Int16 wShowWindow;
            public Int16 cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public Int32 dwProcessId;
            public Int32 dwThreadId;
        }

        /// <summary>
        /// One entry of the array that WTSEnumerateSessions returns. Marshal.SizeOf of this struct
        /// is the stride used to walk that array.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct WTS_SESSION_INFO
        {
            public UInt32 SessionID;

            public String pWinStationName;

            public WTS_CONNECTSTATE_CLASS State;
        }

        [DllImport("WTSAPI32.DLL", EntryPoint = "WTSEnumerateSessions",
            SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool WTSEnumerateSessions(
          IntPtr hServer,
        [MarshalAs(UnmanagedType.U4)] UInt32 Reserved,
        [MarshalAs(UnmanagedType.U4)] UInt32 Version,
          ref IntPtr ppSessionInfo,
        [MarshalAs(UnmanagedType.U4)] ref UInt32 pSessionInfoCount);

        [DllImport("WTSAPI32.DLL", EntryPoint = "WTSFreeMemory",
          SetLastError = true, CharSet = CharSet.Auto)]
        private static extern void WTSFreeMemory(IntPtr pMemory);

        [DllImport("WTSAPI32.DLL", EntryPoint = "WTSQueryUserToken",
          SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool WTSQueryUserToken(UInt32 sessionId, out IntPtr Token);

        [DllImport("ADVAPI32.DLL", EntryPoint = "CreateProcessAsUser",
          SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool CreateProcessAsUser(
          IntPtr hToken,
          String lpApplicationName,
          String lpCommandLine,
          IntPtr lpProcessAttributes,
          IntPtr lpThreadAttributes,
          bool bInheritHandles,
          UInt32 dwCreationFlags,
          String lpEnvironment,
          String lpCurrentDirectory,
          ref STARTUPINFO lpStartupInfo,
          out PROCESS_INFORMATION lpProcessInformation);

        [DllImport("KERNEL32.DLL", EntryPoint = "CloseHandle",
          SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool CloseHandle(IntPtr hHandle);

        #endregion


        public static uint LaunchChildProcess(string ChildProcName, string arg, bool cmdShow = true)
        {
            IntPtr pSessionInfo = IntPtr.Zero;
            UInt32 count = 0;
            UInt32 pid = 0;

            // A zero server handle means the local server, and the version argument must be 1. On
            // success, pSessionInfo points to count entries that WTSFreeMemory must release.
            if (WTSEnumerateSessions(IntPtr.Zero, 0, 1, ref pSessionInfo, ref count))
            {
                
                for (int i = 0; i < count; i++)
                {
                    // Entry i starts at the base pointer plus i entry sizes; for example, the
                    // third entry (i = 2) starts two struct sizes past pSessionInfo. Each entry is
                    // marshalled into a managed struct before its State is read.
                    WTS_SESSION_INFO sessionInfo = (WTS_SESSION_INFO)Marshal.PtrToStructure(pSessionInfo + i * Marshal.SizeOf(typeof(WTS_SESSION_INFO)), typeof(WTS_SESSION_INFO));
                    if (sessionInfo.State == WTS_CONNECTSTATE_CLASS.WTSActive)
                    {
                        IntPtr userToken = IntPtr.Zero;
                        // A failed token query only logs and moves on to the next active session.
                        if (WTSQueryUserToken(sessionInfo.SessionID, out userToken) == true)
                        {
                            PROCESS_INFORMATION processInformation;
                            STARTUPINFO si = new STARTUPINFO();

                            // The native call uses cb to know how large the block it receives is.
                            si.cb = Marshal.SizeOf(typeof(STARTUPINFO));

                            // Hiding takes effect only because STARTF_USESHOWWINDOW tells the
                            // child to honour wShowWindow. When cmdShow is true, dwFlags stays 0
                            // and the child uses its default window state.
                            if (cmdShow == false)
                            {
                                si.dwFlags = STARTF_USESHOWWINDOW;
                                si.wShowWindow = (short)SW_HIDE;
                            }

                            // Because the application name is null, the executable is taken from
                            // the first token of the command line, so a ChildProcName with spaces
                            // must arrive quoted. The null environment and directory make the
                            // child use those of this process.
                            if (CreateProcessAsUser(userToken, null, ChildProcName + " " + arg,
                                IntPtr.Zero, IntPtr.Zero, false, 0, null, null, ref si, out processInformation) == true)
                            {
                                LogManager.Instance.Write("LaunchChildProcess - CreateProcessAsUser successful! - " + ChildProcName
                                    + " " + arg + " | pid = " + processInformation.dwProcessId);
                                // Both handles are closed at once. The child keeps running and is
                                // identified only by the returned pid.
                                CloseHandle(processInformation.hThread);
                                CloseHandle(processInformation.hProcess);
                                pid = (uint)processInformation.dwProcessId;
                            }
                            else
                            {
                                LogManager.Instance.Write("LaunchChildProcess - CreateProcessAsUser failed! error = " + Marshal.GetLastWin32Error());
                            }

                            CloseHandle(userToken);
                            // Only the first active session with a token is tried. A failed launch
                            // there also ends the loop and leaves pid at 0.
                            break;
                        }
                        else
                        {
                            LogManager.Instance.Write("LaunchChildProcess - WTSQueryUserToken failed!");
                        }
                    }
                }

                // This runs after the loop whether it broke early or not, so the session array is
                // freed once on every path past a successful enumeration.
                WTSFreeMemory(pSessionInfo);
                // pid stays 0 when no session was active, when every token query failed, or when
                // the launch failed, so this message is written in all three cases.
                if (pid == 0)
                {
                    LogManager.Instance.Write("LaunchChildProcess - No Active Session");
                }
                return pid;
            }

            else
            {
                LogManager.Instance.Write("LaunchChildProcess - TSEnumerateSessions failed!");
                return 0;
            }
        }

    }
}
