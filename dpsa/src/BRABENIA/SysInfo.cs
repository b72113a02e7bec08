/*
 * Reads Windows Terminal Services session details through wtsapi32 and kernel32 calls, mainly to
 * tell a local console session from a remote one. GetWtsSessionData opens a handle to the local
 * machine by name and queries one session for user name, domain, client protocol and connect
 * state. It copies the results into a WtsSessionData and closes the handle; isRemoteSession builds
 * on it. ListUsers enumerates every session on a named server and writes the ones with a user name
 * to the debug log. All of these log through App.Log, so App.StartLog must have run before any of
 * them is called.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace BRABENIA
{
    public class SysInfo
    {
        [DllImport("wtsapi32.dll", SetLastError = true)]
        static extern IntPtr WTSOpenServer([MarshalAs(UnmanagedType.LPStr)] String pServerName);
        [DllImport("wtsapi32.dll")]
        static extern void WTSCloseServer(IntPtr hServer);
        [DllImport("wtsapi32.dll")]
        static extern Int32 WTSEnumerateSessions(IntPtr hServer, [MarshalAs(UnmanagedType.U4)] Int32 Reserved, [MarshalAs(UnmanagedType.U4)] Int32 Version, ref IntPtr ppSessionInfo, [MarshalAs(UnmanagedType.U4)] ref Int32 pCount);
        [DllImport("wtsapi32.dll", ExactSpelling = true, SetLastError = false)]
        static extern void WTSFreeMemory(IntPtr pMemory);
        [DllImport("Wtsapi32.dll", SetLastError = true)]
        static extern bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, WTS_INFO_CLASS wtsInfoClass, out IntPtr ppBuffer, out uint pBytesReturned);

        /// <summary>
        /// Managed copy of one entry in the array that WTSEnumerateSessions returns. The field
        /// order and ANSI string marshaling must match the native layout, because ListUsers steps
        /// through that array by Marshal.SizeOf of this struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        struct WTS_SESSION_INFO
        {
            public Int32 SessionID;
            [MarshalAs(UnmanagedType.LPStr)]
            public string pWinStationName;
            public WTS_CONNECTSTATE_CLASS State;
        }

        /// <summary>
        /// Returns the session attached to the physical console, which can differ from the calling
        /// process's own session as reported by Process.SessionId.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = false)]
        public static extern int WTSGetActiveConsoleSessionId();

        public static int GetActiveConsoleSessionId()
        {
            return WTSGetActiveConsoleSessionId();
        }


        /// <summary>
        /// Result holder filled by GetWtsSessionData. When one of its queries fails, the matching
        /// field keeps the default set here. _connectState has no explicit default, so it stays at
        /// the first enum member, WTSActive.
        /// </summary>
        public class WtsSessionData
        {
            public enum ProtocolType
            {
                Console,
                Rdp,
                Ica,
                Unknown
            }

            public int _sessionId;
            public string _userName;
            public string _domainName;
            public ProtocolType _protocolType;
            public WTS_CONNECTSTATE_CLASS _connectState;
            /// <summary>
            /// Raw bytes of the connect-state query, kept alongside the single byte cast into
            /// _connectState; null when that query fails.
            /// </summary>
            public byte[] _connectStateBytes;
            public WtsSessionData()
            {
                _sessionId = -1;
                _userName = "";
                _domainName = "";
                _protocolType = ProtocolType.Unknown;
            }
        }

        /// <summary>
        /// Uses the running process's own session, not the active console session.
        /// </summary>
        public static WtsSessionData GetWtsSessionData()
        {
            return GetWtsSessionData(Process.GetCurrentProcess().SessionId);
        }

        /// <summary>
        /// Each query runs independently: a failed query leaves its default field and the later
        /// queries still run. Null is returned only when the server handle can't be opened. An
        /// exception is logged and the partly filled object is returned.
        /// </summary>
        public static WtsSessionData GetWtsSessionData(int wtsSessionId)
        {
            App.Log.Debug($"WtsSessionData.GetWtsSessionData({wtsSessionId}) - Start");

            var serverHandle = IntPtr.Zero;
            IntPtr userNamePtr = IntPtr.Zero;
            IntPtr domainPtr = IntPtr.Zero;
            IntPtr clientAddr = IntPtr.Zero;
            IntPtr clientProtocol = IntPtr.Zero;
            IntPtr connectState = IntPtr.Zero;

            uint valueLength = 0;
            WtsSessionData wtsSessionData = new WtsSessionData();

            try
            {
                wtsSessionData._sessionId = wtsSessionId;
                serverHandle = OpenServer(System.Environment.MachineName);
                // A zero handle is treated as failure, and the caller then gets null instead of a
                // default object.
                if ((long)serverHandle == 0)
                {
                    App.Log.Fatal("#ERROR Can't open Server");
                    return null;
                }
                // Get User name
                if (WTSQuerySessionInformation(serverHandle, wtsSessionId, WTS_INFO_CLASS.WTSUserName, out userNamePtr, out valueLength) == true)
                {
                    wtsSessionData._userName = Marshal.PtrToStringAnsi(userNamePtr);
                }

                // Get Domain
                if (WTSQuerySessionInformation(serverHandle, wtsSessionId, WTS_INFO_CLASS.WTSDomainName, out domainPtr, out valueLength) == true)
                {
                    wtsSessionData._domainName = Marshal.PtrToStringAnsi(domainPtr);
                }

                // Get Client Address
                if (WTSQuerySessionInformation(
                        serverHandle, wtsSessionId, WTS_INFO_CLASS.WTSClientAddress, out clientAddr, out valueLength) == true)
                {
                }

                // Client Protocol Type
                if (WTSQuerySessionInformation(
                        serverHandle, wtsSessionId, WTS_INFO_CLASS.WTSClientProtocolType, out clientProtocol, out valueLength) == true)
                {
                    // Only the first byte of the returned buffer is used as the protocol code. 0
                    // maps to Console, 2 maps to Rdp, and any other value becomes Unknown.
                    byte[] valueBytes = new byte[valueLength];
                    Marshal.Copy(clientProtocol, valueBytes, 0, (int)valueLength);
                    switch (valueBytes[0])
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

                // Connect State
                if (WTSQuerySessionInformation(
                        serverHandle, wtsSessionId, WTS_INFO_CLASS.WTSConnectState, out connectState, out valueLength) == true)
                {
                    byte[] valueBytes = new byte[valueLength];
                    Marshal.Copy(connectState, valueBytes, 0, (int)valueLength);
                    // The first byte is cast straight to the enum by position; for example, a
                    // returned value of 4 gives WTSDisconnected, the fifth member.
                    wtsSessionData._connectState = (WTS_CONNECTSTATE_CLASS)valueBytes[0];
                    wtsSessionData._connectStateBytes = valueBytes;
                }

                CloseServer(serverHandle);
                foreach (IntPtr buffer in new[] { userNamePtr, domainPtr, clientAddr, clientProtocol, connectState })
                    if (buffer != IntPtr.Zero) WTSFreeMemory(buffer);
            } catch (System.Exception e)
            {
                App.Log.Error("#Error in WtsSessionData.GetWtsSessionData()");
                App.Log.Error(" ex: " + e.Message);
                App.Log.Error(" st: " + e.StackTrace);
            }
            App.Log.Debug($"WtsSessionData.GetWtsSessionData({wtsSessionData == null}) - Stop");
            return wtsSessionData;
        }


        /// <summary>
        /// Values are cast from raw integers, so each member's position is its numeric code,
        /// starting at 0 for WTSActive; reordering the members changes the meaning.
        /// </summary>
        public enum WTS_CONNECTSTATE_CLASS
        {
            WTSActive,              // User logged on to WinStation
            WTSConnected,           // WinStation connected to client
            WTSConnectQuery,        // In the process of connecting to client
            WTSShadow,              // Shadowing another WinStation
            WTSDisconnected,        // WinStation logged on without client
            WTSIdle,                // Waiting for client to connect
            WTSListen,              // WinStation is listening for connection
            WTSReset,               // WinStation is being reset
            WTSDown,                // WinStation is down due to error
            WTSInit,                // WinStation in initialization
        }
        /// <summary>
        /// Passed to WTSQuerySessionInformation as an integer, so positions must stay fixed:
        /// WTSUserName is 5, WTSDomainName 7, WTSConnectState 8, WTSClientAddress 14 and
        /// WTSClientProtocolType 16.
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

        /// <summary>
        /// The caller owns the returned handle and must hand it to CloseServer.
        /// </summary>
        public static IntPtr OpenServer(String Name)
        {
            return WTSOpenServer(Name);
        }

        public static void CloseServer(IntPtr ServerHandle)
        {
            WTSCloseServer(ServerHandle);
        }

        public static void ListUsers(String ServerName)
        {
            IntPtr server = IntPtr.Zero;
            server = OpenServer(ServerName);

            try
            {
                IntPtr ppSessionInfo = IntPtr.Zero;
                IntPtr userNamePtr = IntPtr.Zero;
                IntPtr domainPtr = IntPtr.Zero;
                IntPtr clientAddr = IntPtr.Zero;
                IntPtr clientProtocol = IntPtr.Zero;

                Int32 count = 0;
                Int32 retval = WTSEnumerateSessions(server, 0, 1, ref ppSessionInfo, ref count);
                Int32 dataSize = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
                // The array start is held as a 64-bit integer so dataSize can be added per step;
                // entry i is read at start plus i times dataSize.
                Int64 current = (Int64)ppSessionInfo;
                uint bytes = 0;

                // A nonzero return means success; on zero the loop and the array free are skipped
                // and only the server handle is closed.
                if (retval != 0)
                {
                    for (int i = 0; i < count; i++)
                    {
                        WTS_SESSION_INFO si = (WTS_SESSION_INFO)Marshal.PtrToStructure((System.IntPtr)current, typeof(WTS_SESSION_INFO));
                        current += dataSize;

                        WTSQuerySessionInformation(
                            server, si.SessionID, WTS_INFO_CLASS.WTSUserName, out userNamePtr, out bytes);

                        WTSQuerySessionInformation(
                            server, si.SessionID, WTS_INFO_CLASS.WTSDomainName, out domainPtr, out bytes);

                        WTSQuerySessionInformation(
                            server, si.SessionID, WTS_INFO_CLASS.WTSClientAddress, out clientAddr, out bytes);

                        WTSQuerySessionInformation(
                            server, si.SessionID, WTS_INFO_CLASS.WTSClientProtocolType, out clientProtocol, out bytes);

                        string userName = Marshal.PtrToStringAnsi(userNamePtr);
                        string domainName = Marshal.PtrToStringAnsi(domainPtr);
                        string clientAddress = Marshal.PtrToStringAnsi(clientAddr);
                        byte[] valueBytes = new byte[bytes];
                        Marshal.Copy(clientProtocol, valueBytes, 0, (int)bytes);

                        // The label is "RDP" only for code 2; every other code is labelled
                        // "Console" with its number, for example "Console(0)".
                        string protocolLabel = ((valueBytes[0] == 2) ? "RDP" : "Console") + "(" + valueBytes[0].ToString() + ")";
                        if (userName != "")
                        {
                            var s = $"Session {si.SessionID}  {domainName}\\{userName}#{protocolLabel}";
                            App.Log.Debug(s);
                        }
                        WTSFreeMemory(userNamePtr);
                        WTSFreeMemory(domainPtr);
                    }
                    WTSFreeMemory(ppSessionInfo);
                }
            } finally
            {
                CloseServer(server);
            }
        }

        /// <summary>
        /// True for anything other than Console, which includes Rdp and Unknown. A session whose
        /// protocol query failed also counts as remote, because Unknown is the default.
        /// </summary>
        public static bool isRemoteSession()
        {
            var wtsSd = GetWtsSessionData();
            return wtsSd._protocolType != WtsSessionData.ProtocolType.Console;
        }
    }
}
