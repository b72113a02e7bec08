/*
 * Writes levelled log lines to a single file under a Stopped/Running/Paused state machine, with
 * the state changes and the writes serialized by lock(this). Start opens the file, deleting it
 * first if the truncate flag is set, and Stop closes it. A message is written only while Running
 * and only if its level value is at or below the Levels threshold. Each public level method bumps
 * its counter before writing, outside the lock, so GetMessageCount also counts messages that were
 * filtered out, paused, or sent while stopped.
 */
using System;
using System.IO;
using System.Threading;

namespace BRABENIA
{
    public class BrabeniaLogger
    {
        //#####################
        // definitions
        //#####################
        public enum State
        {
            /// <summary>
            /// Stopped is the default value of _state, so a new logger starts stopped and needs
            /// Start before it writes anything.
            /// </summary>
            Stopped = 0,
            Running = 1,
            Paused = 2
        };

        /// <summary>
        /// A lower value means more severe. With Levels at Warning (3), Warning, Error and Fatal
        /// are written; All passes everything and None passes nothing.
        /// </summary>
        public enum Level
        {
            All      = 1000,
            Debug2   = 8,
            Debug1   = 7,
            Debug    = 6,
            Info     = 5,
            Success  = 4,
            Warning  = 3,
            Error    = 2,
            Fatal    = 1,                
            None     = 0
        };

        //##########################
        //  class variables
        //##########################
        public const UInt32 LOG_ATTRIB_TRUNCATE = 0x00000001;
        /// <summary>
        /// The flags are combined with '|'. TRUNCATE deletes the file on Start, and DATETIME
        /// prefixes each line with a timestamp.
        /// </summary>
        public const UInt32 LOG_ATTRIB_DATETIME = 0x00000002;

        public string _logFilename;
        StreamWriter _logFile;
        State _state;

        // statistics
        uint _debugMsgs;
        uint _infoMsgs;
        uint _successMsgs;
        uint _warningMsgs;
        uint _errorMsgs;
        uint _fatalMsgs;

        /// <summary>
        /// These defaults hold only for the private constructor; the public one overwrites both.
        /// </summary>
        UInt32 _logAttributes = LOG_ATTRIB_DATETIME | LOG_ATTRIB_TRUNCATE;
        UInt32 _levels = (UInt32)BrabeniaLogger.Level.Warning;


        //#######################
        // constructor
        //#######################

        // creates the log file name and specifies open behavior
        public BrabeniaLogger(string logFilename, UInt32 logAttributes, UInt32 logLevels)
        {
            // Only stores its arguments and does not touch the file until Start. logLevels is a
            // threshold value such as (uint)Level.Info and is compared with '<', not tested bit by
            // bit.
            this._logFilename = logFilename;
            this._logAttributes = logAttributes;
            this._levels = logLevels;
        }

        // hide the default ctor
        private BrabeniaLogger() { }


        //#######################
        // properties
        //#######################
        public UInt32 Levels
        {
            // display all levels up to this one, e.g. Level.Warning
            get { return _levels; }
            set { _levels = value; }
        }

        public State LoggerState
        {
            get { return _state; }
        }

        //#######################
        // public methods
        //#######################
        public bool Start()
        {
            lock (this)
            {
                //
                // logger state machine
                //

                // start only if stopped
                if (LoggerState != State.Stopped) return false;
                // we need a logfilename
                if (String.IsNullOrEmpty(_logFilename)) return false;


                // If the delete throws, for example because another process holds the file open,
                // Start returns false and the state stays Stopped.
                if ((this._logAttributes & BrabeniaLogger.LOG_ATTRIB_TRUNCATE) > 0)
                    // delete existing log (if existant)
                    try { File.Delete(_logFilename); }
                    catch (Exception) { return false; }

                // After a truncate the file no longer exists, so it is recreated; without a
                // truncate, new lines are appended to an existing log.
                if (!File.Exists(_logFilename))
                {
                    // create log file
                    try { _logFile = File.CreateText(_logFilename); }
                    catch (Exception) { _logFile = null; return false; }
                }
                else
                {
                    // append to existing log file
                    try { _logFile = File.AppendText(_logFilename); }
                    catch (Exception) { _logFile = null; return false; }
                }
                // Each line reaches the file as it is written instead of waiting for Stop.
                _logFile.AutoFlush = true; // directly write log to file
                _state = State.Running;
                return true;
            }
        }

        public bool Pause()
        {
            lock (this)
            {
                if (LoggerState != State.Running) return false;
                _state = State.Paused;
                return true;
            }
        }

        public bool Resume()
        {
            lock (this)
            {
                if (LoggerState != State.Paused) return false;
                _state = State.Running;
                return true;
            }
        }

        public bool Stop()
        {
            lock (this)
            {
                // Only a running logger can be stopped, so a paused one must be resumed first. If
                // Close throws, Stop returns false and the state stays Running.
                if (LoggerState != State.Running) return false;
                try { _logFile.Close(); _logFile = null; }
                catch (Exception) { return false; }
                _state = State.Stopped;
                return true;
            }
        }

        // Log
        // shift parameters from calling (python) wrapper into function
        public bool Debug(string msg) { ++_debugMsgs; return WriteLogMsg(Level.Debug, msg); }
        /// <summary>
        /// The format overloads require p0, so a call with only a string binds to the plain
        /// overload, which skips String.Format; braces in such a message are written literally.
        /// </summary>
        public bool Debug(string format, object p0, object p1 = null, object p2 = null, object p3 = null, object p4 = null, object p5 = null, object p6 = null, object p7 = null)
        { ++_debugMsgs; return WriteLogMsg(Level.Debug, format, p0, p1, p2, p3, p4, p5, p6, p7); }

        public bool Info(string msg) { ++_infoMsgs;  return WriteLogMsg(Level.Info, msg); }
        public bool Info(string format, object p0, object p1 = null, object p2 = null, object p3 = null, object p4 = null, object p5 = null, object p6 = null, object p7 = null)
        { ++_infoMsgs; return WriteLogMsg(Level.Info, format, p0, p1, p2, p3, p4, p5, p6, p7); }

        public bool Success(string msg) { ++_successMsgs; return WriteLogMsg(Level.Success, msg); }
        public bool Success(string format, object p0, object p1 = null, object p2 = null, object p3 = null, object p4 = null, object p5 = null, object p6 = null, object p7 = null)
        { ++_successMsgs; return WriteLogMsg(Level.Success, format, p0, p1, p2, p3, p4, p5, p6, p7); }

        public bool Warning(string msg) { ++_warningMsgs; return WriteLogMsg(Level.Warning, msg); }
        public bool Warning(string format, object p0, object p1 = null, object p2 = null, object p3 = null, object p4 = null, object p5 = null, object p6 = null, object p7 = null)
        { ++_warningMsgs; return WriteLogMsg(Level.Warning, format, p0, p1, p2, p3, p4, p5, p6, p7); }

        public bool Error(string msg) { ++_errorMsgs; return WriteLogMsg(Level.Error, msg); }
        public bool Error(string format, object p0, object p1 = null, object p2 = null, object p3 = null, object p4 = null, object p5 = null, object p6 = null, object p7 = null)
        { ++_errorMsgs; return WriteLogMsg(Level.Error, format, p0, p1, p2, p3, p4, p5, p6, p7); }

        public bool Fatal(string msg) { ++_fatalMsgs; return WriteLogMsg(Level.Fatal, msg); }
        public bool Fatal(string format, object p0, object p1 = null, object p2 = null, object p3 = null, object p4 = null, object p5 = null, object p6 = null, object p7 = null)
        { ++_fatalMsgs; return WriteLogMsg(Level.Fatal, format, p0, p1, p2, p3, p4, p5, p6, p7); }

        // interface to simulate old job marker
        // used to log virtual "job" start and stop marker
        public static string GetJobLine(string id, bool start)
        {
            // GetJobLine("42", true) gives "Job 42 start".
            string mark = (start) ? "start" : "stop";
            return String.Format("Job {0} {1}", id, mark);
        }

        public bool StartJob(string id)
        {
            // Job markers are logged at Info, so with the default Warning threshold they are
            // filtered out.
            return Info(GetJobLine(id, true));
        }

        public bool StopJob(string id)
        {
            return Info(GetJobLine(id, false));
        }

        // delivers the number of messages of all levels up to the specified one (as Levels), e.g. Level.Warning
        public uint GetMessageCount(uint levelMask)
        {
            // levelMask uses the same threshold rule as Levels. Level.Warning (3) sums the
            // warning, error and fatal counts, while Level.All sums every counter.
            uint ret = 0;
            if (levelMask >= (uint)(BrabeniaLogger.Level.Debug)) ret += _debugMsgs;
            if (levelMask >= (uint)(BrabeniaLogger.Level.Info)) ret += _infoMsgs;
            if (levelMask >= (uint)(BrabeniaLogger.Level.Success)) ret += _successMsgs;
            if (levelMask >= (uint)(BrabeniaLogger.Level.Warning)) ret += _warningMsgs;
            if (levelMask >= (uint)(BrabeniaLogger.Level.Error)) ret += _errorMsgs;
            if (levelMask >= (uint)(BrabeniaLogger.Level.Fatal)) ret += _fatalMsgs;
            return ret;
        }


        //##########################
        // private methods
        //##########################
        private bool WriteLogMsg(BrabeniaLogger.Level level, string msg)
        {
            lock (this)
            {
                // Returns false only when stopped. Paused or filtered messages return true, and so
                // do writes that throw, because the catch swallows the exception.
                try
                {
                    // logger must not be stopped
                    if (LoggerState == State.Stopped) return false;
                    // do nothing if paused or level has to high prio
                    if (LoggerState == State.Paused || _levels < (UInt32)level) return true;

                    // pre-concatenate string
                    string dateTime = "";
                    if ((this._logAttributes & BrabeniaLogger.LOG_ATTRIB_DATETIME) > 0)
                    {
                        // log date / time
                        DateTime now = DateTime.Now;
                        // The date and time use the current culture's short-date and long-time
                        // formats, and the milliseconds are zero-padded, as in ".007".
                        dateTime = String.Format("{0} {1}.{2:000} ", now.ToShortDateString(), now.ToLongTimeString(), now.Millisecond);
                    }
                    string logmsg = dateTime;
                    // For example "… .045 W: [00012] Disk full": the first letter of the level
                    // name, then the managed thread ID padded to five digits.
                    logmsg += String.Format("{0}: [{1:D5}] {2}", level.ToString().Substring(0,1), Thread.CurrentThread.ManagedThreadId, msg);
                    _logFile.WriteLine(logmsg);
                }
                catch (Exception) { } // whatever happends: catch all
                return true;
            }
        }

        // version witch placeholder
        // calling sprintf with variable list of paramaters
        // format string contains format statement like that :"Connect to reader {0}. hR {1:X}"
        private bool WriteLogMsg(BrabeniaLogger.Level level, string format, object p0, object p1 = null, object p2 = null, object p3 = null, object p4 = null, object p5 = null, object p6 = null, object p7 = null)
        {
            // Unused parameters are null and String.Format renders them as empty. A malformed
            // format string throws here, before the inner try, so that exception reaches the
            // caller.
            return WriteLogMsg(level, String.Format(format, p0, p1, p2, p3, p4, p5, p6, p7));
        }

    }

}
