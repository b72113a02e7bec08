/*
 * Writes levelled lines to a log file, reads Terminal Services details about Windows sessions, and
 * unpacks a container file. BrabeniaLogger owns a StreamWriter that Start opens and Stop closes.
 * Every level method bumps a counter and then goes through one locked writer that filters by state
 * and threshold. SysInfo opens a WTS server handle, queries one session or all sessions through
 * wtsapi32, and reports through App.Log, so that logger must exist before these calls.
 * TransferFileContainer checks a four-byte signature, gunzips the rest into memory and splits it
 * into a TransferContainerDescriptor header and a data block that holds a table of
 * TransferFileHeader entries; it then hands out each file's bytes XORed with a one-byte key.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using driverPackageControlCenter;

namespace BRABENIA {
    /*
     *************************************************
     * Class BrabeniaLogger
     *************************************************
     */
    public class BrabeniaLogger {
        /// <summary>
        /// Bit flag: when set, Start deletes any existing log before opening it, so each run begins
        /// with an empty file.
        /// </summary>
        public const uint LOG_ATTRIB_TRUNCATE = 1;
        /// <summary>
        /// Bit flag: when set, each line is prefixed with the local date, the time and three-digit
        /// milliseconds.
        /// </summary>
        public const uint LOG_ATTRIB_DATETIME = 2;
        public String _logFilename;
        /// <summary>
        /// Set by Start and closed and cleared by Stop; WriteLogMsg only touches it while the state
        /// is Running.
        /// </summary>
        private StreamWriter _logFile = null;
        private State       _state = State.Stopped;
        private uint        _logAttributes = LOG_ATTRIB_TRUNCATE | LOG_ATTRIB_DATETIME;
        /// <summary>
        /// WriteLogMsg uses this as a numeric threshold, not as a bitmask: a message is written
        /// only when its level's enum value is at most this number.
        /// </summary>
        private uint        _levels = (uint)(Level.Error | Level.Fatal);
        /// <summary>
        /// Per-level counters are raised by the public level methods before any filtering, so they
        /// also count messages that were suppressed or never written; GetMessageCount sums them.
        /// </summary>
        private uint        _debugMsgs = 0;
        private uint        _infoMsgs = 0;
        private uint        _successMsgs = 0;
        private uint        _warningMsgs = 0;
        private uint        _errorMsgs = 0;
        private uint        _fatalMsgs = 0;

        /// <summary>
        /// Numeric order doubles as severity, with lower values more severe, because WriteLogMsg
        /// compares a message's value with the threshold. A threshold of None (0) suppresses every
        /// level and All (1000) lets every level through. The first letter of the member name
        /// becomes the line's level tag.
        /// </summary>
        public enum Level
        {
            None,
            Fatal,
            Error,
            Warning,
            Success,
            Info,
            Debug,
            Debug1,
            Debug2,
            All = 1000
        }

        /// <summary>
        /// Start moves Stopped to Running, Pause and Resume switch between Running and Paused, and
        /// Stop returns Running to Stopped. Each transition checks the current state under the
        /// object's lock and returns false if it does not match.
        /// </summary>
        public enum State {
            Stopped = 0,
            Running = 1,
            Paused =2
        }

        /// <summary>
        /// logLevels is stored as the threshold that WriteLogMsg compares against; no file is
        /// opened until Start is called.
        /// </summary>
        public BrabeniaLogger(String logFilename, uint logAttributes, uint logLevels)
        {
            _logFilename = logFilename;
            _logAttributes = logAttributes;
            _levels = (uint)(logLevels);
        }

        /// <summary>
        /// Keeps the default attributes and threshold of the fields above.
        /// </summary>
        public BrabeniaLogger(String logFilename)
        {
            _logFilename = logFilename;
        }

        /// <summary>
        /// Private, so a logger cannot be built without a file name.
        /// </summary>
        private BrabeniaLogger(){}
        /// <summary>
        /// May be changed at any time; the next write compares against the new value.
        /// </summary>
        public uint Levels
        {
                get { return _levels; }
                set { _levels = value; }
        }

        public State LoggerState
        {
            get { return _state; }
        }
        /*
         *************************************************
         * Function Start()
         *************************************************
         */
        public bool Start()
        {
            // only start stopped logger
            lock (this)
            {
                if (LoggerState != State.Stopped)
                    return false;

                // A null or empty name fails without touching the disk and leaves the logger
                // Stopped.
                if (String.IsNullOrEmpty(_logFilename))
                    return false;

                // setup attributes
                if ((_logAttributes & LOG_ATTRIB_TRUNCATE) > 0)
                {
                    try {
                        // File.Delete does not throw when the file is absent, so this fails only
                        // for a file that exists but cannot be removed; Start then returns false
                        // and stays Stopped.
                        System.IO.File.Delete(_logFilename);
                    }
                    catch (Exception e)
                    { 
                        return false;
                    }
                }
                // Without truncation an existing log is appended to; with truncation the file was
                // just deleted, so CreateText runs.
                if (!System.IO.File.Exists(_logFilename))
                {
                    try
                    {
                        _logFile = System.IO.File.CreateText(_logFilename);
                    }
                    catch (Exception e)
                    {
                        _logFile = null;
                        return false;
                    }
                }
                else
                {
                    try
                    {
                        _logFile = System.IO.File.AppendText(_logFilename);
                    }
                    catch (Exception e)
                    {
                        _logFile = null;
                        return false;
                    }
                }

                // AutoFlush pushes every WriteLine to disk at once, so written lines are on disk
                // even if Stop is never called.
                _logFile.AutoFlush = true;
                _state = State.Running;
                return true;
            }                       
        }
        /*
         *************************************************
         * Function Pause()
         *************************************************
         */
        public bool Pause()
        {
            lock (this)
            {
                // Pausing keeps the file open; writes made while paused are dropped but still
                // report success.
                if (LoggerState != State.Running)
                    return false;

                _state = State.Paused;
                return true;
            }
        }
        /*
         *************************************************
         * Function Resume()
         *************************************************
         */
        public bool Resume()
        {
            lock (this)
            {
                if (LoggerState != State.Paused)
                    return false;

                _state = State.Running;
                return true;
            }
        }
        /*
         *************************************************
         * Function Stop()
         *************************************************
         */
        public bool Stop()
        {
            lock (this)
            {
                // Only a Running logger can be stopped: Stop on a Paused logger returns false and
                // leaves the file open until Resume and Stop are called.
                if (LoggerState != State.Running)
                    return false;
                // If Close throws, the state stays Running and _logFile keeps its reference.
                try
                {
                    _logFile.Close();
                    _logFile = null;
                }
                catch (Exception e)
                {
                    return false;
                }
                _state = State.Stopped;
                return true;
            }
        }
        /*
         *************************************************
         * Function Debug()
         *************************************************
         */
        public bool Debug(String msg)
        {
            // The counter rises before WriteLogMsg filters, so the call is counted even when
            // nothing is written or the logger is stopped.
            _debugMsgs++;
            return WriteLogMsg(BrabeniaLogger.Level.Debug, msg);
        }

        /// <summary>
        /// Up to eight arguments are passed to String.Format; unused slots are null, and a null
        /// argument formats as empty text if the format string refers to it.
        /// </summary>
        public bool Debug(String format, Object p0, Object p1 = null, Object p2 = null,
                            Object p3 = null, Object p4 = null, Object p5 = null, Object p6 = null, Object p7 = null)
        {
            _debugMsgs++;
            return WriteLogMsg(BrabeniaLogger.Level.Debug, format, p0, p1, p2, p3, p4, p5, p6, p7);
        }
        /*
         *************************************************
         * Function Info()
         *************************************************
         */
        public bool Info(String msg)
        {
            _infoMsgs++;
            return WriteLogMsg(BrabeniaLogger.Level.Info, msg);
        }
        /// <summary>
        /// Same pattern as Debug: count the call first, then write at Info level.
        /// </summary>
        public bool Info(String format, Object p0, Object p1 = null, Object p2 = null,
                            Object p3 = null, Object p4 = null, Object p5 = null, Object p6 = null, Object p7 = null)
        {
            _infoMsgs++;
            return WriteLogMsg(BrabeniaLogger.Level.Info, format, p0, p1, p2, p3, p4, p5, p6, p7);
        }
        /*
         *************************************************
         * Function Success()
         *************************************************
         */
        public bool Success(String msg)
        {
            _successMsgs++;
            return WriteLogMsg(BrabeniaLogger.Level.Success, msg);
        }
        public bool Success(String format, Object p0, Object p1 = null, Object p2 = null,
                            Object p3 = null, Object p4 = null, Object p5 = null, Object p6 = null, Object p7 = null)
        {
            _successMsgs++;
            return WriteLogMsg(BrabeniaLogger.Level.Success, format, p0, p1, p2, p3, p4, p5, p6, p7);
        }
        /*
         *************************************************
         * Function Warning()
         *************************************************
         */
        public bool Warning(String msg)
        {
            _warningMsgs++;
            return WriteLogMsg(BrabeniaLogger.Level.Warning, msg);
        }
        public bool Warning(String format, Object p0, Object p1 = null, Object p2 = null,
                            Object p3 = null, Object p4 = null, Object p5 = null, Object p6 = null, Object p7 = null)
        {
            _warningMsgs++;
            return WriteLogMsg(BrabeniaLogger.Level.Warning, format, p0, p1, p2, p3, p4, p5, p6, p7);
        }
        /*
         *************************************************
         * Function Error()
         *************************************************
         */
        public bool Error(String msg)
        {
            _errorMsgs++;
            return WriteLogMsg(BrabeniaLogger.Level.Error, msg);
        }
        public bool Error(String format, Object p0, Object p1 = null, Object p2 = null,
                            Object p3 = null, Object p4 = null, Object p5 = null, Object p6 = null, Object p7 = null)
        {
            _errorMsgs++;
            return WriteLogMsg(BrabeniaLogger.Level.Error, format, p0, p1, p2, p3, p4, p5, p6, p7);
        }
        /*
         *************************************************
         * Function Fatal()
         *************************************************
         */
        public bool Fatal(String msg)
        {
            _fatalMsgs++;
            return WriteLogMsg(BrabeniaLogger.Level.Fatal, msg);
        }
        public bool Fatal(String format, Object p0, Object p1 = null, Object p2 = null,
                            Object p3 = null, Object p4 = null, Object p5 = null, Object p6 = null, Object p7 = null)
        {
            _fatalMsgs++;
            return WriteLogMsg(BrabeniaLogger.Level.Fatal, format, p0, p1, p2, p3, p4, p5, p6, p7);
        }

        /// <summary>
        /// Builds the bracketing line for a job; for example, id "42" with start true gives "Job 42
        /// start". StartJob and StopJob log it at Info level, so it appears only when the threshold
        /// reaches Info.
        /// </summary>
        public static String GetJobLine(string id, bool start)
        {
            // Job {id}...start
            // Job {id}...stop
            String msg;
            if (start)
                msg = String.Format("Job {0} start", id);
            else
                msg = String.Format("Job {0} stop", id);
            return msg;
        }
        public bool StartJob(string id)
        {
            return Info(GetJobLine(id, true));
        }
        public bool StopJob(string id)
        {
            return Info(GetJobLine(id, false));
        }

        /// <summary>
        /// Adds the counter of each level up to levelMask, the same threshold as the log levels,
        /// e.g. Level.Error counts errors and fatal errors; the result counts calls made, not lines written.
        /// </summary>
        public uint GetMessageCount(uint levelMask)
        {
            uint count = 0;
            if (levelMask >= (uint)Level.Debug)
            {
                count += _debugMsgs;
            }
            if (levelMask >= (uint)Level.Info)
            {
                count += _infoMsgs;
            }
            if (levelMask >= (uint)Level.Success)
            {
                count += _successMsgs;
            }
            if (levelMask >= (uint)Level.Warning)
            {
                count += _warningMsgs;
            }
            if (levelMask >= (uint)Level.Error)
            {
                count += _errorMsgs;
            }
            if (levelMask >= (uint)Level.Fatal)
            {
                count += _fatalMsgs;
            }

            return count;
        }
        /// <summary>
        /// Returns false only when the logger is Stopped. Paused, filtered-out and failed writes
        /// all return true, because any exception thrown while writing is caught and discarded.
        /// </summary>
        private bool WriteLogMsg(BrabeniaLogger.Level level, string msg)
        {
            lock (this)
            {
                try
                {
                    // check if logger is stopped
                    if (LoggerState == State.Stopped)
                    {
                        return false;
                    }
                    // check if logger disabled or logLevel == None return true
                    if ((LoggerState == State.Paused) || (_levels < (uint)level))
                    {
                        return true;
                    }

                    string timeStamp = "";
                    string logLine = "";

                    if ((_logAttributes & LOG_ATTRIB_DATETIME) > 0)
                    {
                        // Uses local time in the current culture's short date and long time
                        // formats, followed by zero-padded milliseconds; for example, 45 ms after
                        // 14:03:07 ends as "14:03:07.045 ".
                        DateTime dt = DateTime.Now;
                        timeStamp = string.Format(
                            "{0} {1}.{2:000} ",
                            dt.ToShortDateString(),
                            dt.ToLongTimeString(),
                            dt.Millisecond
                        );
                    }

                    // The tag is the first letter of the level name and the thread id is
                    // zero-padded to five digits; for example, Warning on thread 12 gives "W:
                    // [00012] text". Debug, Debug1 and Debug2 all share the tag "D".
                    logLine = string.Format(
                        "{0}: [{1:D5}] {2}",
                        level.ToString().Substring(0, 1),
                        System.Threading.Thread.CurrentThread.ManagedThreadId,
                        msg
                    );

                    _logFile.WriteLine(timeStamp + logLine);
                }
                catch (Exception e)
                {

                }
                return true;
            }
        }

        private bool WriteLogMsg(BrabeniaLogger.Level level, string format, Object p0, Object p1 = null, Object p2 = null,
                            Object p3 = null, Object p4 = null, Object p5 = null, Object p6 = null, Object p7 = null)
        {
            // Formatting runs before the lock and the state check, so a format string that does
            // not match its arguments throws a FormatException to the caller instead of being
            // swallowed.
            string msg = String.Format(format, p0, p1, p2, p3, p4, p5, p6, p7);
            return WriteLogMsg(level, msg);
        }
    }

    /*
     *************************************************
     * Class SysInfo
     *************************************************
     */
    public class SysInfo
    {
        /// <summary>
        /// Native Terminal Services entry points; handles and buffers they return belong to the
        /// native side and are released with WTSCloseServer and WTSFreeMemory.
        /// </summary>
        [DllImport("wtsapi32.dll")]
        private static extern IntPtr WTSOpenServer([MarshalAs(UnmanagedType.LPStr)] String pServerName);
        [DllImport("wtsapi32.dll")]
        private static extern void WTSCloseServer(IntPtr hServer);
        /// <summary>
        /// Reserved must be 0 and Version 1. A nonzero return means success, with ppSessionInfo
        /// pointing to an array of pCount WTS_SESSION_INFO records.
        /// </summary>
        [DllImport("wtsapi32.dll")]
        private static extern Int32 WTSEnumerateSessions(IntPtr hServer, [MarshalAs(UnmanagedType.U4)] Int32 Reserved, [MarshalAs(UnmanagedType.U4)] Int32 Version, ref IntPtr ppSessionInfo, [MarshalAs(UnmanagedType.U4)] ref Int32 pCount);
        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr pMemory);
        [DllImport("Wtsapi32.dll")]
        private static extern bool WTSQuerySessionInformation(System.IntPtr hServer, int sessionId, WTS_INFO_CLASS wtsInfoClass, out System.IntPtr ppBuffer, out uint pBytesReturned);
        /// <summary>
        /// This function lives in kernel32, not wtsapi32, and returns the id of the session
        /// attached to the physical console.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern int WTSGetActiveConsoleSessionId();

        public static int GetActiveConsoleSessionId()
        {
            return WTSGetActiveConsoleSessionId();
        }

        // Enum WTS_INFO_CLASS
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
        /// Values are cast from the first byte of the native reply, so the order must match the
        /// native enumeration.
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
        /// Holds the result of one session query; each field keeps its constructor default when its
        /// query fails.
        /// </summary>
        public class WtsSessionData
        {
            public int _sessionId;
            public string _userName;
            public string _domainName;
            public ProtocolType _protocolType;
            public SysInfo.WTS_CONNECTSTATE_CLASS _connectState;
            public byte[] _connectStateBytes;

            /// <summary>
            /// _connectState is not set here, so it keeps its default, the first member WTSActive,
            /// and _connectStateBytes stays null until a connect-state query succeeds.
            /// </summary>
            public WtsSessionData()
            {
                _sessionId = -1;
                _userName = "";
                _domainName = "";
                _protocolType = ProtocolType.Unknown;
            }
            /// <summary>
            /// Filled from the first byte of the WTSClientProtocolType reply in GetWtsSessionData.
            /// </summary>
            public enum ProtocolType
            {
                Console,
                Rdp,     // Remote Desktop protocol
                Ica,     // CITRIX protocol
                Unknown
            }
        }

        /// <summary>
        /// Queries the session the current process runs in.
        /// </summary>
        public static WtsSessionData GetWtsSessionData()
        {
            return GetWtsSessionData(System.Diagnostics.Process.GetCurrentProcess().SessionId);
        }
            /// <summary>
            /// Opens the local machine by name, then runs separate queries for user, domain, client
            /// address, protocol and connect state; a successful query fills its field and a failed
            /// one leaves the default. It returns null only when the server handle cannot be
            /// opened. An exception is logged and the partly filled object is still returned.
            /// App.Log must already be set up.
            /// </summary>
            public static WtsSessionData GetWtsSessionData(int wtsSessionId)
        {
            App.Log.Debug(String.Format("WtsSessionData.GetWtsSessionData({0}) - Start",wtsSessionId));
            IntPtr server = IntPtr.Zero;
            IntPtr userNamePtr = IntPtr.Zero;
            IntPtr domainPtr = IntPtr.Zero;
            IntPtr clientAddr = IntPtr.Zero;
            IntPtr clientProtocol = IntPtr.Zero;
            IntPtr connectState = IntPtr.Zero;
            uint bytesReturned = 0;

            WtsSessionData wsd = new WtsSessionData();

            try
            {
                wsd._sessionId = wtsSessionId;

                server = OpenServer(Environment.MachineName);
                if (server == System.IntPtr.Zero)
                {
                    App.Log.Fatal("#ERROR Can't open Server");
                    return null;
                }

                if (WTSQuerySessionInformation(server, wtsSessionId, WTS_INFO_CLASS.WTSUserName, out userNamePtr, out bytesReturned))
                {
                    wsd._userName = Marshal.PtrToStringAnsi(userNamePtr);
                }
                if (WTSQuerySessionInformation(server, wtsSessionId, WTS_INFO_CLASS.WTSDomainName, out domainPtr, out bytesReturned))
                {
                    wsd._domainName = Marshal.PtrToStringAnsi(domainPtr);
                }
                WTSQuerySessionInformation(server, wtsSessionId, WTS_INFO_CLASS.WTSClientAddress, out clientAddr, out bytesReturned);
                if (WTSQuerySessionInformation(server, wtsSessionId, WTS_INFO_CLASS.WTSClientProtocolType, out clientProtocol, out bytesReturned))
                {
                    // The copy length comes from bytesReturned, so it takes exactly what the
                    // native side produced; only byte 0 is examined afterwards.
                    byte[] data = new byte[bytesReturned];
                    Marshal.Copy(clientProtocol, data, 0, (int)bytesReturned);

                    // 0 maps to Console and 2 maps to Rdp; any other value maps to Unknown.
                    switch (data[0])
                    {
                        case 0:
                            wsd._protocolType = WtsSessionData.ProtocolType.Console;
                            break;
                        case 2:
                            wsd._protocolType = WtsSessionData.ProtocolType.Rdp;
                            break;
                        default:
                            wsd._protocolType = WtsSessionData.ProtocolType.Unknown;
                            break;
                    }
                }
                if (WTSQuerySessionInformation(server, wtsSessionId, WTS_INFO_CLASS.WTSConnectState, out connectState, out bytesReturned))
                {
                    byte[] data = new byte[bytesReturned];
                    Marshal.Copy(connectState, data, 0, (int)bytesReturned);
                    // The first byte is cast to the connect state, and the whole reply is also
                    // kept in _connectStateBytes.
                    wsd._connectState = (WTS_CONNECTSTATE_CLASS)data[0];
                    wsd._connectStateBytes = data;
                }
            }
            catch (Exception ex)
            {
                App.Log.Error("#Error in WtsSessionData.GetWtsSessionData()");
                App.Log.Error(" ex: " + ex.Message);
                App.Log.Error(" st: " + ex.StackTrace);
            }
            finally
            {
                foreach (IntPtr b in new IntPtr[] { userNamePtr, domainPtr, clientAddr, clientProtocol, connectState })
                    if (b != IntPtr.Zero) WTSFreeMemory(b);
                if (server != IntPtr.Zero) CloseServer(server);
            }
            App.Log.Debug(String.Format("WtsSessionData.GetWtsSessionData({0}) - Stop", (wsd == null)));
            return wsd;
        }
        /// <summary>
        /// WTSOpenServer returns IntPtr.Zero on failure, and GetWtsSessionData checks for that.
        /// </summary>
        public static IntPtr OpenServer(string Name)
        {
            IntPtr server = WTSOpenServer(Name);

            return server;
        }
        public static void CloseServer(IntPtr ServerHandle)
        {
            WTSCloseServer(ServerHandle);
        }
        public static void ListUsers(string ServerName)
        {
            IntPtr server = System.IntPtr.Zero;
            List<string> UserList = new List<string>();
            server = OpenServer(ServerName);

            try
            {
                IntPtr ppSessionInfo = System.IntPtr.Zero;
                IntPtr userNamePtr = System.IntPtr.Zero;
                IntPtr domainPtr = System.IntPtr.Zero;
                IntPtr clientAddr = System.IntPtr.Zero;
                IntPtr clientProtocol = System.IntPtr.Zero;

                int count = 0;
                int retval = WTSEnumerateSessions(server, 0, 1, ref ppSessionInfo, ref count);
                // Records are read one after another by advancing a raw address by the marshalled
                // struct size; for example, record 3 starts at ppSessionInfo + 3 * dataSize.
                int dataSize = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
                long current = ppSessionInfo.ToInt64();
                uint bytes_returned = 0;
                // A nonzero retval means the enumeration succeeded; otherwise count stays 0 and
                // nothing is logged.
                if (retval != 0)
                {
                    for (int i = 0; i < count; i++)
                    {
                        WTS_SESSION_INFO si = (WTS_SESSION_INFO)Marshal.PtrToStructure((System.IntPtr)current, typeof(WTS_SESSION_INFO));
                        current += dataSize;

                        WTSQuerySessionInformation(server, si.SessionID, WTS_INFO_CLASS.WTSUserName, out userNamePtr, out bytes_returned);
                        WTSQuerySessionInformation(server, si.SessionID, WTS_INFO_CLASS.WTSDomainName, out domainPtr, out bytes_returned);
                        WTSQuerySessionInformation(server, si.SessionID, WTS_INFO_CLASS.WTSClientAddress, out clientAddr, out bytes_returned);
                        WTSQuerySessionInformation(server, si.SessionID, WTS_INFO_CLASS.WTSClientProtocolType, out clientProtocol, out bytes_returned);

                        String name = Marshal.PtrToStringAnsi(userNamePtr);
                        String domain = Marshal.PtrToStringAnsi(domainPtr);
                        String ip = Marshal.PtrToStringAnsi(clientAddr);
                        byte[] protocolData = new byte[bytes_returned];
                        Marshal.Copy(clientProtocol, protocolData, 0, (int)bytes_returned);
                        // Only value 2 is labelled RDP and every other value reads Console; the
                        // raw byte is appended, giving for example "RDP(2)" or "Console(0)".
                        String protocol = ((protocolData[0] == 2) ? "RDP" : "Console") + "(" + protocolData[0].ToString() + ")";

                        // Sessions that return an empty user name are not logged.
                        if (name != "")
                        {
                            App.Log.Debug(String.Format("Session {0}  {1}\\{2}#{3}", si.SessionID, domain, name, protocol));
                        }

                        WTSFreeMemory(userNamePtr);
                        WTSFreeMemory(domainPtr);      //REQUIRED Over 50 Sessions or memory leak
                        WTSFreeMemory(clientAddr);
                        WTSFreeMemory(clientProtocol);
                    }
                    WTSFreeMemory(ppSessionInfo);           //REQUIRED Over 50 Sessions or memory leak
                }
            }
            finally
            {
                CloseServer(server);
            }
        }

        /// <summary>
        /// Anything that is not Console counts as remote, so an Unknown protocol also returns true.
        /// </summary>
        public static bool isRemoteSession()
        {
            return GetWtsSessionData()._protocolType != WtsSessionData.ProtocolType.Console;
        }

        /// <summary>
        /// The sequential layout mirrors the native record, because Marshal.PtrToStructure fills
        /// fields in declaration order; the station name is read through an ANSI string pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WTS_SESSION_INFO
        {
            public Int32 SessionID;

            [MarshalAs(UnmanagedType.LPStr)]
            public String pWinStationName;

            public WTS_CONNECTSTATE_CLASS State;
        }
    }

    /*
     * TransferContainerDescriptor - Transfer Container Descriptor = 1058 Byte
      */
    public class TransferContainerDescriptor {
        public MemBlock _headerData;                       //!< Headerdata
        /// <summary>
        /// Wraps the header buffer read from the decompressed stream; every property reads directly
        /// from it.
        /// </summary>
        public TransferContainerDescriptor(MemBlock headerData)
        {
            _headerData = headerData;
        }

        /// <summary>
        /// 1024 + 32 + 2 = 1058 bytes, the fixed amount TransferFileContainer reads for the header
        /// regardless of HeaderSize.
        /// </summary>
        public const int MAX_HEADER_SIZE = 1024+32+2;

        /// <summary>
        /// Little-endian: byte idx is the low byte, so the bytes 0x34, 0x12 give 0x1234.
        /// </summary>
        public ushort getUShort(int idx)
        {
            return (ushort)(_headerData.m_aData[idx + 1] << 8 | _headerData.m_aData[idx]);
        }
        /// <summary>
        /// Little-endian over four bytes, so 0x78, 0x56, 0x34, 0x12 give 0x12345678.
        /// </summary>
        public uint getUInt32(int idx)
        {
            return (uint)(_headerData.m_aData[idx + 3] << 24 | _headerData.m_aData[idx + 2] << 16 | _headerData.m_aData[idx + 1] << 8 | _headerData.m_aData[idx]);
        }

        /// <summary>
        /// returns the MAGIC
        /// </summary>
        public MemBlock Magic
        {
            // Bytes 0 to 3 of the decompressed content, separate from the signature checked before
            // decompression.
            get { return _headerData.Mid(0, 4); }
        }

        /// <summary>
        /// Size of the Header
        /// </summary>
        public UInt16 HeaderSize
        {
            // Bytes 4-5; TransferFileContainer uses this as the header length when it sizes the
            // data block and converts file offsets.
            get { return getUShort(4); }
        }
        /// <summary>
        /// Version
        /// </summary>
        public MemBlock Version
        {
            get { return _headerData.Mid(6, 2); }
        }

        /// <summary>
        /// verschluesselt
        /// </summary>
        public uint Encrypt
        {
            // Bytes 8-11, returned as a plain number; GetFileData does not consult it before
            // XORing file bytes.
            get { return getUInt32(8); }
        }
        /// <summary>
        /// Dateiklasse
        /// </summary>
        public UInt32 FileClass
        {
            get { return getUInt32(12); }
        }
        /// <summary>
        /// Dateityp
        /// </summary>
        public UInt32 FileType
        {
            get { return getUInt32(16); }
        }
        /// <summary>
        /// Dateianzahl
        /// </summary>
        public UInt16 FileCount
        {
            // Bytes 20-21; the number of 288-byte entries TransferFileContainer reads from the
            // start of the data block.
            get { return getUShort(20); }
        }
        /// <summary>
        /// Erstellungszeitpunkt auf NULL setzen
        /// </summary>
        public UInt32 DateStartAt
        {
            // Bytes 22-25, returned as an unsigned number.
            get { return getUInt32(22); }
        }
        /// <summary>
        /// CreationDate - Erstellungszeit als unixtime
        /// </summary>
        public UInt32 CreationDate
        {
            // Bytes 26-29, a count of seconds since 1970 UTC that CreationDateString converts.
            get { return getUInt32(26); }
        }
        /// <summary>
        /// Autorendaten als String
        /// </summary>
        public MemBlock Author
        {
            // Bytes 30-61 hold zero-padded text; the title, company and description fields that
            // follow sit at 62-93, 94-125 and 126-893.
            get { return _headerData.Mid(30, 32); }
        }
        /// <summary>
        /// Titel - Titelangabe
        /// </summary>
        public MemBlock Title
        {
            get { return _headerData.Mid(62, 32); }
        }
        /// <summary>
        /// Firmenangabe
        /// </summary>
        public MemBlock Company
        {
            get { return _headerData.Mid(94, 32); }
        }
        /// <summary>
        /// Dateibeschreibung
        /// </summary>
        public MemBlock FileDesc
        {
            get { return _headerData.Mid(126, 768); }
        }

        /// <summary>
        /// CreationDateString - return Time as nice readable string
        /// </summary>
        public String CreationDateString
        {
            get
            {
                DateTime dateTime = new DateTime(1970, 1, 1, 0, 0, 0, 0, System.DateTimeKind.Utc);
                // For example, 3600 gives one hour past the epoch in UTC; the result is then
                // shifted to the machine's time zone and formatted with the current culture.
                dateTime = dateTime.AddSeconds(CreationDate).ToLocalTime();
                return dateTime.ToString();
            }
        }
        public String AuthorString
        {
            get
            {
                return memBlockToString(Author);
            }
        }
        public String TitleString
        {
            get
            {
                return memBlockToString(Title);
            }
        }
        public String CompanyString
        {
            get
            {
                return memBlockToString(Company);
            }
        }
        public String FileDescString
        {
            get
            {
                return memBlockToString(FileDesc);
            }
        }

        public static String memBlockToString(MemBlock data)
        {
            // Decodes the bytes as UTF-8 and removes every NUL character, so zero padding
            // disappears; NULs inside the text are removed as well instead of ending the string.
            return Encoding.UTF8.GetString(data.Data).Replace("\0", string.Empty);
        }
    }

    /*
     * @class TransferFileHeader
     */
    public class TransferFileHeader
    {
        /// <summary>
        /// The data block shared by all entries; _objIdx selects which 288-byte entry this object
        /// reads.
        /// </summary>
        public MemBlock _data;
        public int _objIdx;
        public TransferFileHeader(MemBlock data,int objIdx)
        {
            _data = data;
            _objIdx = objIdx;
        }
        public UInt32 StartDataIdx
        {
            // Entry i begins at i * 288 in the data block, so entry 2 begins at 576.
            get { return (UInt32)(_objIdx * 288); }
        }
        /// <summary>
        /// idx is relative to the start of the entry and read little-endian, as in
        /// TransferContainerDescriptor.
        /// </summary>
        public UInt16 getUShort(int idx)
        {
            return (ushort)(_data.m_aData[StartDataIdx + idx + 1] << 8 | _data.m_aData[StartDataIdx + idx]);
        }
        public uint getUInt(int idx)
        {
            return (uint)(_data.m_aData[StartDataIdx + idx + 3] << 24 | _data.m_aData[StartDataIdx + idx + 2] << 16 | _data.m_aData[StartDataIdx + idx + 1] << 8 | _data.m_aData[StartDataIdx + idx]);
        }

        public MemBlock FileName
        {
            // Bytes 8-263 of the entry hold a zero-padded name.
            get { return _data.Mid((int)StartDataIdx + 8, 256); }
        }
        public uint FileSize
        {
            // Bytes 268-271 of the entry; for entry 2 these are block bytes 844-847.
            get { return getUInt(268); }
        }
        public uint FileStartOffset
        {
            // Bytes 264-267, counted from the start of the decompressed content with the header
            // included; GetFileData adjusts for this.
            get { return getUInt(264); }
        }
        public String FileNameString
        {
            get { return TransferContainerDescriptor.memBlockToString(FileName); }
        }
    }

    public class TransferFileContainer
    {
        public TransferContainerDescriptor _trfDescriptor;
        public List<TransferFileHeader> _trfFileHeader;
        public string _fileName;
        /// <summary>
        /// Decompressed bytes that follow the header read: the entry table first, then the file
        /// contents.
        /// </summary>
        public MemBlock _fileDataBlock;
        /// <summary>
        /// Parses everything up front, and any check that fails throws from the constructor.
        /// </summary>
        public TransferFileContainer(string fileName)
        {
            _fileName = fileName;

            MemBlock fileData = MemBlock.CreateFromFile(fileName);

            // The first four raw bytes must equal a fixed signature; only the bytes after it are
            // gzip data.
            if (fileData.Mid(0, 4) != new MemBlock("23 A6 59 D5"))
            {
                throw new Exception("This is not a brabenia file");
            }

            // Everything after the signature is treated as a single gzip stream and decompressed
            // fully into memory.
            MemoryStream memoryStream = new MemoryStream(fileData.Mid(4).Data);

            Stream destination = new MemoryStream();

            using (GZipStream stream = new GZipStream(memoryStream, CompressionMode.Decompress))
            {
                stream.CopyTo(destination);
            }
            MemBlock headerData = new MemBlock(TransferContainerDescriptor.MAX_HEADER_SIZE);
            // Rewinds the decompressed stream; the header read takes up to MAX_HEADER_SIZE bytes
            // and leaves the position right after them.
            destination.Position = 0;
            destination.Read(headerData.Data, 0, headerData.Length);

            _trfDescriptor = new TransferContainerDescriptor(headerData);

            // Rejects a header size larger than the content, which would otherwise give the data
            // block a negative size.
            if (_trfDescriptor.HeaderSize > destination.Length)
            {
                throw new Exception("Invalid header size in brabenia file");
            }

            // The block starts at HeaderSize, whatever the header read took. For example, 5000
            // decompressed bytes with a HeaderSize of 1058 give a 3942-byte block covering bytes
            // 1058 to 4999.
            _fileDataBlock = new MemBlock((int)(destination.Length - _trfDescriptor.HeaderSize));
            destination.Position = _trfDescriptor.HeaderSize;
            destination.Read(_fileDataBlock.Data, 0, _fileDataBlock.Length);

            // The product is computed as a long so a large count cannot overflow; for example, 3
            // entries need 864 bytes.
            if ((long)_trfDescriptor.FileCount * 288 > _fileDataBlock.Length)
            {
                throw new Exception("Invalid file count in brabenia file");
            }

            _trfFileHeader = new List<TransferFileHeader>();
            // Each entry stores only its index, and its fields are decoded from the shared block
            // when they are read.
            for (int i = 0; i < _trfDescriptor.FileCount;i++)
            {
                _trfFileHeader.Add(new TransferFileHeader(_fileDataBlock, i));
            }

            return;
        }

        public MemBlock GetFileData(TransferFileHeader trfFileHeader)
        {
            // FileStartOffset counts from the start of the decompressed content, so HeaderSize is
            // subtracted to index into the data block; offset 2000 with HeaderSize 1058 gives 942.
            // Using long keeps a huge offset or size from wrapping before the bounds check.
            long start = (long)trfFileHeader.FileStartOffset - _trfDescriptor.HeaderSize;
            if (start < 0 || start + (long)trfFileHeader.FileSize > _fileDataBlock.Length)
            {
                throw new Exception("Invalid file entry in brabenia file");
            }
            int startOffset = (int)start;

            MemBlock ret = new MemBlock(_fileDataBlock.Data, startOffset, (int)trfFileHeader.FileSize);
            // Each returned byte is XORed with the fixed key 0x75; applying the same XOR again
            // gives back the stored bytes.
            for (uint i=0;i<ret.Length;i++)
            {
                ret.m_aData[i] ^= 0x75; // decrypt with 0x75
            }
            return ret;
        }

        /// <summary>
        /// Looks the entry up by name and then returns its decoded bytes.
        /// </summary>
        public MemBlock GetFileData(string trfFileName)
        {
            return GetFileData(GetFileHeader(trfFileName));
        }

        /// <summary>
        /// Compares upper-cased names, so the match ignores case; the first matching entry wins,
        /// and null is returned when none matches.
        /// </summary>
        public TransferFileHeader GetFileHeader(string trfFileName)
        {
            for (uint i=0;i<_trfFileHeader.Count;i++)
            {
                TransferFileHeader fh = _trfFileHeader[(int)i];
                if (fh.FileNameString.ToUpper() == trfFileName.ToUpper())
                {
                    return fh;
                }
            }
            return null;
        }

        /// <summary>
        /// File.WriteAllBytes replaces any existing file at fileName with the decoded bytes.
        /// </summary>
        public  void SaveFile(string fileName, TransferFileHeader trfFileHeader)
        {
            File.WriteAllBytes(fileName, GetFileData(trfFileHeader).Data);
        }

    }
}
