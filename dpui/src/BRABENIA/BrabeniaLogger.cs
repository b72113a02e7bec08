using System;
using System.IO;
using System.Threading;
using System.Diagnostics.Eventing.Reader;

namespace BRABENIA
{
    /// <summary>
    /// A simple logger for writing plain-text logs to a file
    /// </summary>
    public class BrabeniaLogger
    {
        public const uint LOG_ATTRIB_TRUNCATE = 0x0001;
        public const uint LOG_ATTRIB_DATETIME = 0x0002;
        public String _logFilename;
        StreamWriter _logFile = null;
        State _state = State.Stopped;

        uint _debugMsgs = 0;
        uint _infoMsgs = 0;
        uint _successMsgs = 0;
        uint _warningMsgs = 0;
        uint _errorMsgs = 0;
        uint _fatalMsgs = 0;

        uint _logAttributes = LOG_ATTRIB_TRUNCATE | LOG_ATTRIB_DATETIME;
        uint _levels = (uint)Level.Warning;

        /// <summary>
        /// Creates a new BrabeniaLogger object on a given file
        /// </summary>
        /// <param name="logFilename"></param>
        public BrabeniaLogger(String logFilename, uint logAttributes, uint logLevels)
        {
            _logFilename = logFilename;
            _logAttributes = logAttributes;
            _levels = logLevels;
        }

        BrabeniaLogger()
        {
        }

        /// <summary>
        /// Gets or sets the log levels that will be written to the log
        ///
        /// E.g. (uint)Level.Error | (uint)Level.Success
        /// </summary>
        public uint Levels
        {
            get { return _levels; }
            set { _levels = value; }
        }

        /// <summary>
        /// Gets the state the logger is in
        /// </summary>
        public State LoggerState
        {
            get { return _state; }
        }

        /// <summary>
        /// Starts the logger and open the log file 
        /// </summary>
        /// <returns></returns>
        public bool Start()
        {
            lock (this)
            {
                if (LoggerState != State.Stopped)
                {
                    return false;
                }

                if (String.IsNullOrEmpty(_logFilename))
                {
                    return false;
                }

                if ((_logAttributes & LOG_ATTRIB_TRUNCATE) > 0)
                {
                    try
                    {
                        File.Delete(_logFilename);
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                }

                // Open or create the log file
                if (!File.Exists(_logFilename))
                {
                    try
                    {
                        _logFile = File.CreateText(_logFilename);
                    }
                    catch (Exception)
                    {
                        _logFile = null;
                        return false;
                    }
                }
                else
                {
                    try
                    {
                        _logFile = File.AppendText(_logFilename);
                    }
                    catch (Exception)
                    {
                        _logFile = null;
                        return false;
                    }
                }


                _logFile.AutoFlush = true;
                _state = State.Running;
                return true;
            }
        }

        /// <summary>
        /// Pause logging
        /// Call Resume() to start logging again.
        /// </summary>
        /// <returns></returns>
        public bool Pause()
        {
            lock (this)
            {
                if (LoggerState != State.Running)
                    return false;

                _state = State.Paused;
                return true;
            }
        }

        /// <summary>
        /// Resume logging
        /// </summary>
        /// <returns></returns>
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

        /// <summary>
        /// Stop logging
        /// </summary>
        /// <returns></returns>
        public bool Stop()
        {
            lock (this)
            {
                if (LoggerState != State.Running)
                {
                    return false;
                }

                // Close the log-file
                try
                {
                    _logFile.Close();
                    _logFile = null;
                }
                catch (Exception)
                {
                    return false;
                }

                _state = State.Stopped;
                return true;
            }
        }

        /// <summary>
        ///    Logs a debug message
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public bool Debug(string msg)
        {
            _debugMsgs++;
            return WriteLogMsg(Level.Debug, msg);
        }
        /// <summary>
        ///   Logs a debug message with format string
        /// </summary>
        /// <param name="format"></param>
        /// <param name="p0"></param>
        /// <param name="p1"></param>
        /// <param name="p2"></param>
        /// <param name="p3"></param>
        /// <param name="p4"></param>
        /// <param name="p5"></param>
        /// <param name="p6"></param>
        /// <param name="p7"></param>
        /// <returns></returns>
        public bool Debug(String format, object p0, object p1 = null, object p2 = null, object p3 = null, object p4 = null, object p5 = null, object p6 = null, object p7 = null)
        {
            _debugMsgs++;
            return WriteLogMsg(Level.Debug, format, p0, p1, p2, p3, p4, p5, p6, p7);
        }

        /// <summary>
        /// Logs an info message
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public bool Info(string msg)
        {
            _infoMsgs++;
            return WriteLogMsg(Level.Info, msg);
        }
        /// <summary>
        /// Logs an info message with format string
        /// </summary>
        /// <param name="format"></param>
        /// <param name="p0"></param>
        /// <param name="p1"></param>
        /// <param name="p2"></param>
        /// <param name="p3"></param>
        /// <param name="p4"></param>
        /// <param name="p5"></param>
        /// <param name="p6"></param>
        /// <param name="p7"></param>
        /// <returns></returns>
        public bool Info(String format, object p0, object p1 = null, object p2 = null, object p3 = null, object p4 = null, object p5 = null, object p6 = null, object p7 = null)
        {
            _infoMsgs++;
            return WriteLogMsg(Level.Info, format, p0, p1, p2, p3, p4, p5, p6, p7);
        }

        /// <summary>
        /// Logs a success message
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public bool Success(string msg)
        {
            _successMsgs++;
            return WriteLogMsg(Level.Success, msg);
        }
        /// <summary>
        /// Logs a success message with format string
        /// </summary>
        /// <param name="format"></param>
        /// <param name="p0"></param>
        /// <param name="p1"></param>
        /// <param name="p2"></param>
        /// <param name="p3"></param>
        /// <param name="p4"></param>
        /// <param name="p5"></param>
        /// <param name="p6"></param>
        /// <param name="p7"></param>
        /// <returns></returns>
        public bool Success(String format, object p0, object p1 = null, object p2 = null, object p3 = null, object p4 = null, object p5 = null, object p6 = null, object p7 = null)
        {
            _successMsgs++;
            return WriteLogMsg(Level.Success, format, p0, p1, p2, p3, p4, p5, p6, p7);
        }

        /// <summary>
        /// Logs a warning message
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public bool Warning(string msg)
        {
            _warningMsgs++;
            return WriteLogMsg(Level.Warning, msg);
        }
        /// <summary>
        /// Logs a warning message with format string
        /// </summary>
        /// <param name="format"></param>
        /// <param name="p0"></param>
        /// <param name="p1"></param>
        /// <param name="p2"></param>
        /// <param name="p3"></param>
        /// <param name="p4"></param>
        /// <param name="p5"></param>
        /// <param name="p6"></param>
        /// <param name="p7"></param>
        /// <returns></returns>
        public bool Warning(String format, object p0, object p1 = null, object p2 = null, object p3 = null, object p4 = null, object p5 = null, object p6 = null, object p7 = null)
        {
            _warningMsgs++;
            return WriteLogMsg(Level.Warning, format, p0, p1, p2, p3, p4, p5, p6, p7);
        }

        /// <summary>
        /// Logs an error message
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public bool Error(string msg)
        {
            _errorMsgs++;
            return WriteLogMsg(Level.Error, msg);
        }
        /// <summary>
        /// Logs an error message with format string
        /// </summary>
        /// <param name="format"></param>
        /// <param name="p0"></param>
        /// <param name="p1"></param>
        /// <param name="p2"></param>
        /// <param name="p3"></param>
        /// <param name="p4"></param>
        /// <param name="p5"></param>
        /// <param name="p6"></param>
        /// <param name="p7"></param>
        /// <returns></returns>
        public bool Error(String format, object p0, object p1 = null, object p2 = null, object p3 = null, object p4 = null, object p5 = null, object p6 = null, object p7 = null)
        {
            _errorMsgs++;
            return WriteLogMsg(Level.Error, format, p0, p1, p2, p3, p4, p5, p6, p7);
        }

        /// <summary>
        /// Logs a fatal message
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public bool Fatal(string msg)
        {
            _fatalMsgs++;
            return WriteLogMsg(Level.Fatal, msg);
        }
        /// <summary>
        /// Logs a fatal message with format string
        /// </summary>
        /// <param name="format"></param>
        /// <param name="p0"></param>
        /// <param name="p1"></param>
        /// <param name="p2"></param>
        /// <param name="p3"></param>
        /// <param name="p4"></param>
        /// <param name="p5"></param>
        /// <param name="p6"></param>
        /// <param name="p7"></param>
        /// <returns></returns>
        public bool Fatal(String format, object p0, object p1 = null, object p2 = null, object p3 = null, object p4 = null, object p5 = null, object p6 = null, object p7 = null)
        {
            _fatalMsgs++;
            return WriteLogMsg(Level.Fatal, format, p0, p1, p2, p3, p4, p5, p6, p7);
        }

        /// <summary>
        /// Returns a line for logging a job start or stop.
        /// </summary>
        /// <param name="id">The Id of the job</param>
        /// <param name="start">true if a job start log line should be build</param>
        /// <returns></returns>
        public static string GetJobLine(string id, bool start)
        {
            string sLogLine;
            if (start)
            {
                sLogLine = String.Format("Job {0} start", id);
            }
            else
            {
                sLogLine = String.Format("Job {0} stop", id);
            }
            return sLogLine;
        }

        /// <summary>
        /// Logs a job start.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool StartJob(string id)
        {
            return Info(GetJobLine(id, true));
        }

        /// <summary>
        /// Logs a job stop.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool StopJob(string id)
        {
            return Info(GetJobLine(id, false));
        }

        /// <summary>
        /// Counts the messages of all levels up to the given one (as Levels), e.g. Level.Error counts errors and fatal errors
        /// </summary>
        public uint GetMessageCount(uint levelMask)
        {
            uint nMsgCount = 0;
            if (levelMask >= (uint)Level.Debug)
            {
                nMsgCount = nMsgCount + _debugMsgs;
            }

            if (levelMask >= (uint)Level.Info)
            {
                nMsgCount = nMsgCount + _infoMsgs;
            }

            if (levelMask >= (uint)Level.Success)
            {
                nMsgCount = nMsgCount + _successMsgs;
            }

            if (levelMask >= (uint)Level.Warning)
            {
                nMsgCount = nMsgCount + _warningMsgs;
            }

            if (levelMask >= (uint)Level.Error)
            {
                nMsgCount = nMsgCount + _errorMsgs;
            }

            if (levelMask >= (uint)Level.Fatal)
            {
                nMsgCount = nMsgCount + _fatalMsgs;
            }

            return nMsgCount;
        }

        /// <summary>
        /// Internal function for writing a message into the log file
        /// </summary>
        /// <param name="level"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        bool WriteLogMsg(Level level, string msg)
        {
            lock (this)
            {
                try
                {
                    if (LoggerState == State.Stopped)
                    {
                        return false;
                    }

                    if (LoggerState == State.Paused || _levels < (uint)level)
                    {
                        return true;
                    }

                    string sDateTime = "";
                    string sLogLine = "";

                    // 0x02 = display Date & Time
                    if ((_logAttributes & LOG_ATTRIB_DATETIME) > 0)
                    {
                        DateTime curDateTime = DateTime.Now;
                        sDateTime = String.Format("{0} {1}.{2:000} ", curDateTime.ToShortDateString(), curDateTime.ToLongTimeString(), curDateTime.Millisecond);
                    }

                    sLogLine = string.Format("{0}: [{1:D5}] {2}", level.ToString().Substring(0, 1), Thread.CurrentThread.ManagedThreadId, msg);
                    _logFile.WriteLine((sDateTime + sLogLine));
                }
                catch (Exception)
                {
                }
            }
            return true;
        }

        bool WriteLogMsg(Level level, string format, object p0, object p1 = null, object p2 = null, object p3 = null, object p4 = null, object p5 = null, object p6 = null, object p7 = null)
        {
            return WriteLogMsg(level, string.Format(format, p0, p1, p2, p3, p4, p5, p6, p7));
        }

        /// <summary>
        /// The enum type of the state of a Device
        /// </summary>
        public enum State
        {
            Stopped = 0,
            Running = 1,
            Paused = 2,
        }

        /// <summary>
        /// The available log message levels
        /// </summary>
        public enum Level
        {
            All = 1000, // Pseudo Level to also log debug messages
            Debug2 = 8, // Pseudo level to log debugging informations like chiplist select
            Debug1 = 7, // pseudo level, only used as log level, not as log type
            Debug = 6,
            Info = 5,
            Success = 4,
            Warning = 3,
            Error = 2,
            Fatal = 1,
            None = 0,  //  Pseudo level to disable any logging
        }
    }
}
