/*
 * Reads Windows terminal-services session information through P/Invoke into wtsapi32.dll and
 * kernel32.dll. GetWtsSessionData opens a server handle for the local machine, queries user name,
 * domain, client address, protocol type and connect state for one session, and frees each buffer
 * the API returns. It then closes the handle and packs the results into a WtsSessionData, whose
 * constructor defaults remain wherever a query fails. ListUsers enumerates the sessions on a named
 * server and writes each one that has a user name to App.Log. isRemoteSession is built on
 * GetWtsSessionData for the current process's session.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using driverPackageControlCenter;

namespace BRABENIA
{
    /// <summary>
    /// Get current Session Info Data
    /// </summary>
    public class SysInfo
    {
        /// <summary>
        /// Buffers returned by WTSQuerySessionInformation and WTSEnumerateSessions are allocated by
        /// the API and must be released with WTSFreeMemory.
        /// </summary>
        [DllImport("wtsapi32.dll")]
        private static extern IntPtr WTSOpenServer([MarshalAs(UnmanagedType.LPStr)] string pServerName);
        [DllImport("wtsapi32.dll")]
        private static extern void WTSCloseServer(IntPtr hServer);
        [DllImport("wtsapi32.dll")]
        private static extern Int32 WTSEnumerateSessions(IntPtr hServer, [MarshalAs(UnmanagedType.U4)] Int32 Reserved, [MarshalAs(UnmanagedType.U4)] Int32 Version, ref IntPtr ppSessionInfo, [MarshalAs(UnmanagedType.U4)] ref Int32 pCount);
        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr pMemory);
        [DllImport("Wtsapi32.dll")]
        private static extern bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, WTS_INFO_CLASS wtsInfoClass, out IntPtr ppBuffer, out uint pBytesReturned);
        /// <summary>
        /// Imported from kernel32.dll rather than wtsapi32.dll; returns the id of the session
        /// attached to the physical console.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern Int32 WTSGetActiveConsoleSessionId();

        public static int GetActiveConsoleSessionId()
        {
            return WTSGetActiveConsoleSessionId();
        }

        /// <summary>
        /// Get the Information for the current application session
        /// </summary>
        /// <returns>WtsSessionData with SessionId -1 on failure</returns>
        public static WtsSessionData GetWtsSessionData()
        {
            // Queries the session that the running process belongs to.
            return GetWtsSessionData(Process.GetCurrentProcess().SessionId);
        }

        /// <summary>
        /// Get Session Info Data for the given session id
        /// </summary>
        /// <param name="wtsSessionId"></param>
        /// <returns>WtsSessionData with SessionId -1 on failure</returns>
        public static WtsSessionData GetWtsSessionData(int wtsSessionId)
        {
            // The queries below are independent: one that fails only leaves its field at the
            // constructor default, so a partly filled result is possible.
            App.Log.Debug($"WtsSessionData.GetWtsSessionData({wtsSessionId}) - Start");
            IntPtr hServer = IntPtr.Zero;
            IntPtr userName = IntPtr.Zero;
            IntPtr domainName = IntPtr.Zero;
            IntPtr clientInfo = IntPtr.Zero;
            IntPtr protocolType = IntPtr.Zero;
            IntPtr connectState = IntPtr.Zero;
            uint bytesReturned = 0;
            var wtsSessionData = new WtsSessionData();

            try
            {
                // Set before anything else, so if a later step throws, the returned object still
                // carries the requested id while the other fields may keep their defaults.
                wtsSessionData._sessionId = wtsSessionId;

                // Open the server
                hServer = OpenServer(Environment.MachineName);
                // On failure a fresh object with _sessionId -1 is returned instead of the one
                // already holding the requested id.
                if (hServer == (IntPtr)0)
                {
                    App.Log.Fatal("#ERROR Can't open Server");
                    return new WtsSessionData();
                }

                // Get User and Domain name
                if (WTSQuerySessionInformation(hServer, wtsSessionId, WTS_INFO_CLASS.WTSUserName, out userName, out bytesReturned))
                {
                    // The API returns ANSI text; the buffer is freed right after it is copied into
                    // a managed string.
                    wtsSessionData._userName = Marshal.PtrToStringAnsi(userName);
                    WTSFreeMemory(userName);
                }

                if (WTSQuerySessionInformation(hServer, wtsSessionId, WTS_INFO_CLASS.WTSDomainName, out domainName, out bytesReturned))
                {
                    wtsSessionData._domainName = Marshal.PtrToStringAnsi(domainName);
                    WTSFreeMemory(domainName);
                }

                // The client address is fetched only to be released; its content is not stored.
                if (WTSQuerySessionInformation(hServer, wtsSessionId, WTS_INFO_CLASS.WTSClientAddress, out clientInfo, out bytesReturned))
                {
                    WTSFreeMemory(clientInfo);
                }

                // Get protocol type (0 = Console, 2 = RDP)
                if (WTSQuerySessionInformation(hServer, wtsSessionId, WTS_INFO_CLASS.WTSClientProtocolType, out protocolType, out bytesReturned))
                {
                    // The bytes are copied into managed memory before the buffer is freed, and
                    // only the first byte decides the type. A raw 0 maps to Console and a raw 2 to
                    // Rdp, whose enum value is 1; any other code maps to Unknown.
                    var siProtocolType = new byte[bytesReturned];
                    Marshal.Copy(protocolType, siProtocolType, 0, (int)bytesReturned);
                    WTSFreeMemory(protocolType);
                    switch (siProtocolType[0])
                    {
                        case 0:
                            wtsSessionData._protocolType = WtsSessionData.ProtocolType.Console;
                            break;
                        case 2:
                            wtsSessionData._protocolType = WtsSessionData.ProtocolType.Rdp;
                            break;
                        default:
                            wtsSessionData._protocolType = WtsSessionData.ProtocolType.Unknown;
                            break;
                    }
                }

                // Get the connect state
                if (WTSQuerySessionInformation(hServer, wtsSessionId, WTS_INFO_CLASS.WTSConnectState, out connectState, out bytesReturned))
                {
                    var csConnectState = new byte[bytesReturned];
                    Marshal.Copy(connectState, csConnectState, 0, (int)bytesReturned);
                    WTSFreeMemory(connectState);
                    // The first byte is cast to the enum, e.g. 0 is WTSActive and 4 is
                    // WTSDisconnected; all returned bytes are also kept in _connectStateBytes.
                    wtsSessionData._connectState = (WTS_CONNECTSTATE_CLASS)(csConnectState[0]);
                    wtsSessionData._connectStateBytes = csConnectState;
                }

                // Close the server
                CloseServer(hServer);
            }
            catch (Exception e)
            {
                // Exceptions are logged and swallowed, so the caller still receives
                // wtsSessionData.
                App.Log.Error("#Error in WtsSessionData.GetWtsSessionData()");
                App.Log.Error(" ex: " + e.Message);
                App.Log.Error(" st: " + e.StackTrace);

            }
            App.Log.Debug($"WtsSessionData.GetWtsSessionData({wtsSessionData == null}) - Stop");
            return wtsSessionData;
        }

        public static IntPtr OpenServer(string Name)
        {
            return WTSOpenServer(Name);
        }

        public static void CloseServer(IntPtr ServerHandle)
        {
            WTSCloseServer(ServerHandle);
        }

        /// <summary>
        /// Returns nothing; the results go only to the log. Reserved is passed as 0 and Version as
        /// 1.
        /// </summary>
        public static void ListUsers(string ServerName)
        {
            var serverHandle = IntPtr.Zero;
            var resultList = new List<string>();

            serverHandle = OpenServer(ServerName);
            try
            {
                var ppSessionInfo = IntPtr.Zero;
                var pUserName = IntPtr.Zero;
                var pDomain = IntPtr.Zero;
                var pClientInfo = IntPtr.Zero;
                var protocolType = IntPtr.Zero;

                var count = 0;
                // A nonzero retval means success; count then holds the number of WTS_SESSION_INFO
                // records stored back to back at ppSessionInfo.
                var retval = WTSEnumerateSessions(serverHandle, 0, 1, ref ppSessionInfo, ref count);
                var dataSize = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
                // The address is held as Int64 so the walk also works with 64-bit pointers; each
                // step advances by the marshalled size of one record.
                var current = ppSessionInfo.ToInt64();
                uint bytesReturned = 0;

                if (retval != 0)
                {
                    for (var i = 0; i < count; i++)
                    {
                        var siSessionInfo = (WTS_SESSION_INFO)Marshal.PtrToStructure((IntPtr)current, typeof(WTS_SESSION_INFO));
                        current += dataSize;
                        WTSQuerySessionInformation(serverHandle, siSessionInfo.SessionID, WTS_INFO_CLASS.WTSUserName, out pUserName, out bytesReturned);
                        WTSQuerySessionInformation(serverHandle, siSessionInfo.SessionID, WTS_INFO_CLASS.WTSDomainName, out pDomain, out bytesReturned);
                        WTSQuerySessionInformation(serverHandle, siSessionInfo.SessionID, WTS_INFO_CLASS.WTSClientAddress, out pClientInfo, out bytesReturned);
                        WTSQuerySessionInformation(serverHandle, siSessionInfo.SessionID, WTS_INFO_CLASS.WTSClientProtocolType, out protocolType, out bytesReturned);

                        var userName = Marshal.PtrToStringAnsi(pUserName);
                        var domain = Marshal.PtrToStringAnsi(pDomain);
                        var clientAddress = Marshal.PtrToStringAnsi(pClientInfo);
                        var protocol = new byte[bytesReturned];
                        Marshal.Copy(protocolType, protocol, 0, (int)bytesReturned);
                        // A protocol byte of 2 prints as RDP and any other value as Console,
                        // followed by the raw code, e.g. "RDP(2)".
                        var protocolForText = ((protocol[0] == 2) ? "RDP" : "Console") + "(" + protocol[0].ToString() + ")";

                        // Sessions with an empty user name are not logged.
                        if (userName != "")
                        {
                            App.Log.Debug($"Session {siSessionInfo.SessionID}  {domain}\\{userName}#{protocolForText}");
                        }
                        WTSFreeMemory(pUserName);
                        WTSFreeMemory(pDomain);
                    }
                    WTSFreeMemory(ppSessionInfo);
                }
            }
            finally
            {
                // The finally block closes the server handle even when a query or a copy throws.
                CloseServer(serverHandle);
            }
        }

        /// <summary>
        /// Returns true for anything other than Console, including Unknown, which is also the
        /// outcome when the protocol query fails or the server cannot be opened.
        /// </summary>
        public static bool isRemoteSession()
        {
            return  (GetWtsSessionData()._protocolType != WtsSessionData.ProtocolType.Console);
        }

        /// <summary>
        /// Contains the essential Session data
        /// </summary>
        public class WtsSessionData
        {
            public int _sessionId;
            public string _userName;
            public string _domainName;
            public ProtocolType _protocolType;
            public WTS_CONNECTSTATE_CLASS _connectState;
            public byte[] _connectStateBytes;

            /// <summary>
            /// Defaults that mark unfilled data: id -1, empty strings and Unknown protocol;
            /// _connectState stays at its zero value, WTSActive, and _connectStateBytes stays null.
            /// </summary>
            public WtsSessionData()
            {
                _sessionId = -1;
                _userName = "";
                _domainName = "";
                _protocolType = ProtocolType.Unknown;
            }

            /// <summary>
            /// These values follow their own numbering and differ from the raw protocol codes the
            /// API reports; GetWtsSessionData translates between the two.
            /// </summary>
            public enum ProtocolType
            {
                Console = 0,
                Rdp = 1,
                Ica = 2,
                Unknown = 3
            }
        }

        /// <summary>
        /// The field layout must match the native record, because Marshal.PtrToStructure reads it
        /// straight from the enumeration buffer; pWinStationName is marshalled from an ANSI string
        /// pointer.
        /// </summary>
        private struct WTS_SESSION_INFO
        {
            public Int32 SessionID;
            [MarshalAs(UnmanagedType.LPStr)]
            public String pWinStationName;
            public WTS_CONNECTSTATE_CLASS State;
        }

        /// <summary>
        /// Members are numbered implicitly from 0, and their order must match the native values,
        /// because raw bytes are cast directly to this enum.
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
            WTSInit
        }
        /// <summary>
        /// Each member's position is the number passed to WTSQuerySessionInformation, e.g.
        /// WTSUserName is 5 and WTSClientProtocolType is 16, so the order must not change.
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
            WTSClientProtocolType
        }
    }
}
