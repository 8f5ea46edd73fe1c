/*
 * Detects whether the interactive session is locked by enumerating local Remote Desktop Services
 * sessions through wtsapi32 P/Invoke and reading each session's extended information, then falling
 * back to comparing logon SIDs read from the LogonUI registry keys. IsSessionLocked drives this:
 * it walks the native session array, asks WTSQuerySessionInformation for WTSSessionInfoEx for each
 * session, and frees the native buffers it receives with WTSFreeMemory. The SID helpers read
 * string values through RegistryHelper, and GetActiveUserName queries the user name of the console
 * session. The nested structs and enums mirror native layouts and numbering, so the marshaller
 * depends on their field order and member order.
 */
using System;
using System.Runtime.InteropServices;

namespace QualeNo
{
    class SessionHelper
    {
        #region DLL Import
        /// <summary>
        /// Shared library name for the three WTS imports; WTSGetActiveConsoleSessionId is imported
        /// from Kernel32 instead.
        /// </summary>
        const string wtsapi32Name = "wtsapi32.dll";

        [DllImport(wtsapi32Name)]
        static extern bool WTSEnumerateSessions(
            IntPtr hServer,          // Remote Desktop Services server handle  
            [MarshalAs(UnmanagedType.U4)] UInt32 reserved,     // Reserved. This value must be zero
            [MarshalAs(UnmanagedType.U4)] UInt32 version,      // The version of the enumeration request  
            out IntPtr ppSessionInfo,    // Variable that receives a pointer to an array of session information  
            out UInt32 pCount);          // Variable that receives the number of sessions   

        [DllImport(wtsapi32Name, CharSet = CharSet.Unicode)]
        static extern bool WTSQuerySessionInformation(
            IntPtr hServer,
            [MarshalAs(UnmanagedType.U4)] UInt32 sessionId,
            WTS_INFO_CLASS wtsInfoClass,
             out IntPtr ppBuffer,
            [MarshalAs(UnmanagedType.U4)] out UInt32 iBytesReturned
            );

        [DllImport(wtsapi32Name)]
        static extern void WTSFreeMemory(
            IntPtr pMemory);

        [DllImport("Kernel32.dll")]
        static extern UInt32 WTSGetActiveConsoleSessionId();
        #endregion

        #region Properties
        public static string SelectedUserSid { get; private set; } = string.Empty;
        #endregion


        #region constants
        const string LogonUserSidSubKey = @"Software\Microsoft\Windows\CurrentVersion\Authentication\LogonUI";
        const string SessionDataSubKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\LogonUI\SessionData";
        /// <summary>
        /// Compared against SessionFlags in IsSessionLocked, where a flag value of 0 on an active
        /// session counts as locked.
        /// </summary>
        const int WTS_SESSIONSTATE_LOCK = 0;
        const int WTS_SESSIONSTATE_UNLOCK = 1;
        #endregion

        #region public methods

        /// <summary>
        /// Indicates whether the current session is locked or not
        /// </summary>
        public static bool IsSessionLocked()
        {
            bool result = false;
            uint consoleSessionId = 0;
            WTS_INFO_CLASS wtsInfoClass = WTS_INFO_CLASS.WTSSessionInfoEx;

            // Zero is passed as the server handle in both WTS calls, so they target the local
            // machine.
            IntPtr serverHande = IntPtr.Zero;
            IntPtr ppSessionInfo = IntPtr.Zero;
            IntPtr ppBuffer = IntPtr.Zero;

            UInt32 bytesReturned;
            UInt32 count;

            if (!WTSEnumerateSessions(
                serverHande,                // Local Server
                0,                          // Reserved
                1,                          // Version
                out ppSessionInfo,          // Session array
                out count))                 // Count of sessions)
            {
                return false;
            }

            // The marshalled size of one WTS_SESSION_INFO is the stride used to step through the
            // native array.
            Int32 dataSize = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
            // The array address is held as a long so the stride can be added to it. Entry i is
            // read from base + i * dataSize.
            long currentSession = (long)ppSessionInfo;

            for (int i = 0; i < count; i++)
            {
                WTS_SESSION_INFO sessionInfo = (WTS_SESSION_INFO)Marshal.PtrToStructure((IntPtr)currentSession, typeof(WTS_SESSION_INFO));
                currentSession += dataSize;

                if (WTSQuerySessionInformation(
                    serverHande,
                    sessionInfo.SessionID,
                    wtsInfoClass,
                    out ppBuffer,
                    out bytesReturned))
                {
                    if (bytesReturned > 0)
                    {
                        // The fields are read before Level is checked. Only the level-1 layout is
                        // declared, so Data is always read as WTSINFOEX_LEVEL1.
                        WTSINFOEX wtsInfoEx = Marshal.PtrToStructure<WTSINFOEX>(ppBuffer);

                        var sessionFlags = wtsInfoEx.Data.WTSInfoExLevel1.SessionFlags;
                        var sessionState = wtsInfoEx.Data.WTSInfoExLevel1.SessionState;

                        if (wtsInfoEx.Level == 1)
                        {
                            // A session reports locked when it is active with flags equal to
                            // WTS_SESSIONSTATE_LOCK, or when its state is WTSConnected whatever
                            // its flags.
                            if ((sessionFlags == WTS_SESSIONSTATE_LOCK && sessionState == WTS_CONNECTSTATE_CLASS.WTSActive) || sessionState == WTS_CONNECTSTATE_CLASS.WTSConnected)
                            {
                                // The buffer is freed here because break skips the WTSFreeMemory
                                // call at the end of the loop body.
                                WTSFreeMemory(ppBuffer);
                                result = true;
                                break;
                            }
                        }

                        // This runs for any level. When several sessions are active, the last one
                        // enumerated becomes the fallback candidate.
                        if (sessionState == WTS_CONNECTSTATE_CLASS.WTSActive)
                        {
                            consoleSessionId = sessionInfo.SessionID;
                        }
                    }

                    WTSFreeMemory(ppBuffer);
                }
                else
                {
                    // A failed query stops the loop. Sessions not yet examined are skipped,
                    // although the fallback below can still use an active session found earlier.
                    LogManager.Instance.Write("[SessionHelper][IsSessionLocked] WTSQuerySessionInformation Error Occured.");
                    break;
                }
            }

            // The session array is freed only after the loop, because every sessionInfo was read
            // straight out of it.
            WTSFreeMemory(ppSessionInfo);

            // Session id 0 is never used for the fallback, so the registry comparison runs only
            // when an active session with a nonzero id was seen and no lock was detected.
            if (result == false && consoleSessionId > 0)
            {
                var lastLoggedOnUserSid = GetLastLoggedOnUserSid();
                var sessionSid = GetSessionSid((int)consoleSessionId);

                // The fallback treats a mismatch between the last logged-on SID and the SID
                // recorded for the active session as locked. For example, if the first value is
                // S-1-5-21-…-1001 and session 2 recorded S-1-5-21-…-1002, the result is true.
                if (lastLoggedOnUserSid != sessionSid)
                {
                    result = true;
                }

            }

            LogManager.Instance.Write("[SessionHelper][IsSessionLocked] IsLocked = " + result.ToString());

            return result;
        }

        /// <summary>
        /// Gets last logged on user sid.
        /// </summary>
        /// <returns></returns>
        public static String GetLastLoggedOnUserSid()
        {
            return RegistryHelper.GetLocalMachineString(LogonUserSidSubKey, "LastLoggedOnUserSID");
        }

        /// <summary>
        /// Gets selected user sid.
        /// </summary>
        public static String GetSelectedUserSid()
        {
            return RegistryHelper.GetLocalMachineString(LogonUserSidSubKey, "SelectedUserSID");
        }

        /// <summary>
        /// Gets session's sid.
        /// </summary>
        public static String GetSessionSid(int sessionId)
        {
            // The session id becomes the last key segment. For session 3 the path is
            // SessionDataSubKey followed by \3.
            return RegistryHelper.GetLocalMachineString($"{SessionDataSubKey}\\{sessionId}", "LoggedOnUserSID");
        }

        /// <summary>
        /// Gets ActiveUserName by API Call
        /// </summary>
        public static String GetActiveUserName()
        {
            var result = string.Empty;

            IntPtr buffer = IntPtr.Zero;
            uint bytesReturned;

            // The console session id is looked up first and then queried directly. On failure the
            // method returns the empty string it started with.
            if (WTSQuerySessionInformation(IntPtr.Zero, WTSGetActiveConsoleSessionId(), WTS_INFO_CLASS.WTSUserName, out buffer, out bytesReturned))
            {
                // Read as UTF-16 to match the CharSet.Unicode declaration of
                // WTSQuerySessionInformation.
                result = Marshal.PtrToStringUni(buffer);
                WTSFreeMemory(buffer);
            }
            return result;
        }
        #endregion

        #region WTS Session related types
        /// <summary>
        /// Members take implicit values from 0 in declaration order, and those values are passed to
        /// native code. Inserting or reordering members changes which information is requested.
        /// </summary>
        public enum WTS_INFO_CLASS
        {
            WTSInitialProgram,
            WTSApplicationName,
            WTSWorkingDirectory,
            WTSOEMId,
            WTSSessionId,
            WTSUserName,
            WTSWinStationName,
            WTSDomainName,
            WTSConnectState,
            WTSClientBuildNumber,
            WTSClientName,
            WTSClientDirectory,
            WTSClientProductId,
            WTSClientHardwareId,
            WTSClientAddress,
            WTSClientDisplay,
            WTSClientProtocolType,
            WTSIdleTime,
            WTSLogonTime,
            WTSIncomingBytes,
            WTSOutgoingBytes,
            WTSIncomingFrames,
            WTSOutgoingFrames,
            WTSClientInfo,
            WTSSessionInfo,
            WTSSessionInfoEx,
            WTSConfigInfo,
            WTSValidationInfo,
            WTSSessionAddressV4,
            WTSIsRemoteSession
        }

        /// <summary>
        /// The default sequential layout is what PtrToStructure reads, and its size is the array
        /// stride in IsSessionLocked.
        /// </summary>
        struct WTS_SESSION_INFO
        {
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 SessionID;

            [MarshalAs(UnmanagedType.LPStr)]
            public string WinStationName;

            public WTS_CONNECTSTATE_CLASS State;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct WTS_CLIENT_ADDRESS
        {
            public AddressFamilyType AddressFamily;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
            public byte[] Address;
        }

        public enum AddressFamilyType
        {
            AF_INET,
            AF_INET6,
            AF_IPX,
            AF_NETBIOS,
            AF_UNSPEC
        }

        /// <summary>
        /// The numbering is implicit from 0 and compared directly against native state values, so
        /// WTSActive is 0 and WTSConnected is 1.
        /// </summary>
        public enum WTS_CONNECTSTATE_CLASS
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

        /// <summary>
        /// Field order and the fixed string sizes set the offsets that PtrToStructure reads,
        /// including SessionState and SessionFlags.
        /// </summary>
        private struct WTSINFOEX_LEVEL1
        {
            public UInt32 SessionId;
            public WTS_CONNECTSTATE_CLASS SessionState;
            public Int32 SessionFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)]
            public string WinStationName;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 21)]
            public string UserName;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 18)]
            public string DomainName;
        }

        private struct WTSINFOEX_LEVEL
        {
            public WTSINFOEX_LEVEL1 WTSInfoExLevel1;
        }

        /// <summary>
        /// Level is read first to decide whether Data holds the level-1 layout.
        /// </summary>
        private struct WTSINFOEX
        {
            public UInt32 Level;
            public UInt32 Reserved;
            public WTSINFOEX_LEVEL Data;
        }
        #endregion

    }
}
