/*
 * Exception type that carries a reason code and a separate optional message. Its static helpers
 * write any exception's message, source and stack trace to the application log as two error lines.
 */
using System;

namespace driverPackageControlCenter.Core
{
    /// <summary>
    /// UMDF common Exception
    /// </summary>
    public class UmdfException : Exception
    {
        /// <summary>
        /// Codes are grouped by tens: 0 for success, the tens for reader state and port errors, the
        /// twenties for driver device errors.
        /// </summary>
        public enum EReason
        {
            // common errors
            OK = 0,
            InvReaderConnectonState = 10,
            InvPortIdx = 11,
            // UMDF driver errors
            DeviceNotAvailable = 20,
            DeviceAccessDenied = 21,
            DeviceError = 22,
            DeviceNotOpen = 23,
            DeviceInvResponseLen = 24,
            DeviceInvResponse = 25,
            UserCancel = 26,
            InvAccessType = 27,
            DeviceErrorOpen = 28,
            DeviceIoCtrl = 29
        }

        /// <summary>
        /// member for exception reason
        /// </summary>
        private EReason _reason;

        /// <summary>
        /// member for exception message
        /// </summary>
        private string _msg;

        /// <summary>
        /// The base Exception message stays at its default text; the given text is kept only in
        /// UmdfMessage.
        /// </summary>
        public UmdfException(
            EReason reason)
        {
            _reason = reason;
        }

        public UmdfException(
            EReason reason,
            string msg)
        {
            _reason = reason;
            _msg = msg;
        }

        public EReason Reason
        {
            get
            {
                return _reason;
            }
            set
            {
                _reason = value;
            }
        }

        public string UmdfMessage
        {
            get
            {
                return _msg;
            }
            set
            {
                _msg = value;
            }
        }

        /// <summary>
        /// Returns the enum name; for example, DeviceNotOpen gives DeviceNotOpen, and a number
        /// without a name gives the number as text.
        /// </summary>
        public static string StatusDesc(EReason reason)
        {
            return $"{reason.ToString()}";
        }

        /// <summary>
        /// The overload is chosen by static type, so an UmdfException held in an Exception variable
        /// goes to the Exception overload and its reason is not logged.
        /// </summary>
        public static void LogException(UmdfException ux)
        {
            App.Log.Error(string.Format("#UmdfException - r:<{0}> m:<{1}> s:<{2}>", ux._reason, ux._msg, ux.Source));
            App.Log.Error($"#Stack: - m:<{ux.StackTrace}");
        }

        public static void LogException(UmdfException ux, string function)
        {
            App.Log.Error(string.Format("#UmdfException in {0} - r:<{1}> m:<{2}> s:<{3}>", function, ux._reason, ux._msg, ux.Source));
            App.Log.Error($"#Stack: - m:<{ux.StackTrace}");
        }

        public static void LogException(Exception e)
        {
            App.Log.Error($"#Exception - m:<{e.Message}> s:<{e.Source}>");
            App.Log.Error($"#Stack: - m:<{e.StackTrace}");
        }

        public static void LogException(Exception e, string function)
        {
            App.Log.Error(string.Format("#Exception in <{0}> - m:<{1}> s:<{2}>", function, e.Message, e.Source));
            App.Log.Error($"#Stack: - m:<{e.StackTrace}");
        }
    }
}
