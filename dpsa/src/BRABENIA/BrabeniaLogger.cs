/*
 * Writes timestamped, level-filtered text lines to one log file. Start opens the file, fresh or
 * appended, and moves the logger from Stopped to Running. Pause and Resume switch between Running
 * and Paused, and Stop closes the file. Each level method first counts the call, then passes the
 * text to WriteLogMsg, which writes only while Running and only if the level's bit is set in
 * Levels. State changes, counter updates and writes lock on the instance, so several threads can
 * share one logger.
 */
using System;
using System.IO;

/// <summary>
///		RATS Logging Utility (v1.3).
///		Supports concurrent logger instances via unique instantiating objects.
/// </summary>
namespace BRABENIA
{
    public class BrabeniaLogger
    {
        #region LOGGING LEVELS
        /// <summary>
        /// Each level is its own bit, so levels can be OR-ed into the Levels mask; All has the low
        /// 16 bits set and so includes every level.
        /// </summary>
        public enum Level
        {
            DebugE1 = 64,
            Debug = 32,
            Info = 16,
            Success = 8,
            Warning = 4,
            Error = 2,
            Fatal = 1,
            All = 65535
        }
        #endregion LOGGING LEVELS

        #region PUBLIC PROPERTS

        /// <summary>
        /// Bitmask of the levels that are written. The default is Warning, Error and Fatal, which
        /// is 4 + 2 + 1 = 7, so Info and Debug lines are counted but not written.
        /// </summary>
        public uint Levels
        {
            get { return _levels; }
            set { _levels = value; } // Implementor is responsible for 'sensible' defaults and thread safety
        }

        public State LoggerState
        {
            get { return _state; }
        }

        #endregion PUBLIC PROPERTIES

        #region CONSTRUCTOR

        /// <summary>
        /// Only stores the settings; the file is opened by Start. This overload leaves the size
        /// limit at 0, so only bAppend false makes Start delete the old file.
        /// </summary>
        public BrabeniaLogger(string logFilename, bool bAppend, uint logLevels)
        {
            _logFilename = logFilename;
            _bAppend = bAppend;
            _levels = logLevels;
        }

        /// <summary>
        /// Appends to an existing log unless it has grown past logFileMaxSizeBytes (0: no limit);
        /// a larger file is started anew.
        /// </summary>
        public BrabeniaLogger(string logFilename, bool appendToLogOnStart, uint logFileMaxSizeBytes, uint logLevels = (uint)Level.All)
            : this(logFilename, appendToLogOnStart, logLevels)
        {
            _logFileMaxSizeBytes = logFileMaxSizeBytes;
        }

        private BrabeniaLogger()
        {
        }

        #endregion CONSTRUCTOR

        #region LOGGING OPERATIONS

        public bool Start()
        {
            lock (this)
            {
                // STATE
                if (LoggerState != State.Stopped)
                {
                    return (false);
                }

                // FILENAME
                if ((String.IsNullOrEmpty(_logFilename)) == true)
                {
                    return (false);
                }

                // CREATE/OVERWRITE
                if (_bAppend == false || (_logFileMaxSizeBytes > 0 && File.Exists(_logFilename) && new FileInfo(_logFilename).Length > _logFileMaxSizeBytes))
                {
                    // The file is deleted when appending is off, or when a limit is set and the
                    // existing file exceeds it. With a limit of 1000, a 1500-byte file is deleted,
                    // but one of exactly 1000 bytes is kept. If the delete throws, for example on
                    // a locked file, Start returns false and the logger stays Stopped.
                    try
                    {
                        File.Delete(_logFilename);
                    }
                    catch (Exception e)
                    {
                        return (false);
                    }
                }

                // OPEN
                if (File.Exists(_logFilename) == false)
                {
                    try
                    {
                        _logFile = File.CreateText(_logFilename);
                    }
                    catch (Exception e)
                    {
                        _logFile = null;
                        return (false);
                    }
                }
                else
                {
                    try
                    {
                        _logFile = File.AppendText(_logFilename);
                    }
                    catch (Exception e)
                    {
                        _logFile = null;
                        return (false);
                    }
                }
                // AutoFlush pushes each line to the file as it is written, so the log is complete
                // up to the last message even if Stop is never called.
                _logFile.AutoFlush = true;

                _state = State.Running;
                return (true);
            }
        }

        public bool Pause()
        {
            lock (this)
            {
                if (LoggerState != State.Running)
                {
                    return (false);
                }

                _state = State.Paused;
                return (true);
            }
        }

        /// <summary>
        /// Resume works only from Paused and Pause only from Running, so calling either twice in a
        /// row returns false the second time.
        /// </summary>
        public bool Resume()
        {
            lock (this)
            {
                if (LoggerState != State.Paused)
                {
                    return (false);
                }

                _state = State.Running;
                return (true);
            }
        }

        public bool Stop()
        {
            lock (this)
            {
                if (LoggerState == State.Stopped)
                {
                    return (false);
                }

                // CLOSE
                try
                {
                    // Stop is allowed from Running or Paused. If Close throws, false is returned
                    // and the state and the writer are left as they were.
                    _logFile.Close();
                    _logFile = null;
                }
                catch (Exception e)
                {
                    return (false);
                }

                _state = State.Stopped;
                return (true);
            }
        }

        public bool DebugE1(string msg)
        {
            // The counter is raised before WriteLogMsg, in its own lock, so every call is counted,
            // even when the message is filtered out, the logger is paused or it is stopped.
            lock (this) { _debugE1Msgs++; }
            return (WriteLogMsg(Level.DebugE1, msg));
        }

        public bool Debug(string msg)
        {
            lock (this) { _debugMsgs++; }
            return (WriteLogMsg(Level.Debug, msg));
        }

        public bool Debug(string format, params object[] args)
        {
            return Debug(String.Format(format, args));
        }

        public bool Info(string msg)
        {
            lock (this) { _infoMsgs++; }
            return (WriteLogMsg(Level.Info, msg));
        }

        public bool Success(string msg)
        {
            lock (this) { _successMsgs++; }
            return (WriteLogMsg(Level.Success, msg));
        }

        public bool Warning(string msg)
        {
            lock (this) { _warningMsgs++; }
            return (WriteLogMsg(Level.Warning, msg));
        }

        public bool Error(string msg)
        {
            lock (this) { _errorMsgs++; }
            return (WriteLogMsg(Level.Error, msg));
        }

        public bool Fatal(string msg)
        {
            lock (this) { _fatalMsgs++; }
            return (WriteLogMsg(Level.Fatal, msg));
        }

        public static String GetJobLine(String id, bool start)
        {
            String strJobLine;
            if (start == true)
            {
                strJobLine = String.Format("Job {0} start", id);
            }
            else
            {
                strJobLine = String.Format("Job {0} stop", id);
            }
            return (strJobLine);
        }

        public bool StartJob(String id)
        {
            // GetJobLine("7", true) gives "Job 7 start". Job lines are logged at Info, so they are
            // written only when Info is in Levels.
            return Info(GetJobLine(id, true));
        }

        public bool StopJob(String id)
        {
            return Info(GetJobLine(id, false));
        }

        public uint GetMessageCount(uint levelMask)
        {
            // Sums the counters whose bits are in levelMask: with mask Error | Fatal = 3, two
            // errors and one fatal give 3. Bits outside the seven levels add nothing.
            uint count = 0;
            if ((levelMask & (uint)Level.DebugE1) != 0)
            {
                count += _debugE1Msgs;
            }
            if ((levelMask & (uint)Level.Debug) != 0)
            {
                count += _debugMsgs;
            }
            if ((levelMask & (uint)Level.Info) != 0)
            {
                count += _infoMsgs;
            }
            if ((levelMask & (uint)Level.Success) != 0)
            {
                count += _successMsgs;
            }
            if ((levelMask & (uint)Level.Warning) != 0)
            {
                count += _warningMsgs;
            }
            if ((levelMask & (uint)Level.Error) != 0)
            {
                count += _errorMsgs;
            }
            if ((levelMask & (uint)Level.Fatal) != 0)
            {
                count += _fatalMsgs;
            }
            return (count);
        }

        #endregion LOGGING OPERATIONS

        #region FIELDS

        public string _logFilename;
        private StreamWriter _logFile;
        private State _state = State.Stopped;
        private bool _bAppend = true;
        private uint _logFileMaxSizeBytes = 0;
        private uint _levels = (uint)(Level.Warning | Level.Error | Level.Fatal);
        private uint _debugE1Msgs = 0;
        private uint _debugMsgs = 0;
        private uint _infoMsgs = 0;
        private uint _successMsgs = 0;
        private uint _warningMsgs = 0;
        private uint _errorMsgs = 0;
        private uint _fatalMsgs = 0;

        #endregion FIELDS

        #region STATIC

        public enum State
        {
            Stopped = 0x0,
            Running,
            Paused
        }


        #endregion STATIC

        #region PRIVATE METHODS
        private bool WriteLogMsg(Level level, string msg)
        {
            lock (this)
            {
                if (LoggerState == State.Stopped)
                {
                    return (false);
                }

                // A paused or filtered message returns true without writing; only a stopped logger
                // returns false. The test needs every bit of level to be set in _levels.
                if ((LoggerState == State.Paused) ||
                     ((_levels & (uint)level) != (uint)level)
                   )
                {
                    return (true);
                }

                string value = "";
                DateTime now = DateTime.Now;
                // The level is shown by the first letter of its name, so Debug and DebugE1 both
                // print "D". The milliseconds are padded to three digits, so 45 ms prints as 045.
                // Date and time use the current culture's formats.
                value = String.Format("{0} {1}.{2:000} {3}: {4}",
                    now.ToShortDateString(), now.ToLongTimeString(), now.Millisecond, level.ToString().Substring(0, 1), msg);

                _logFile.WriteLine(value);
                
                return (true);
            }
        }

        #endregion PRIVATE METHODS
    }
}
