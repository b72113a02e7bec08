/*
 * Base type for reader access. It holds the port number and connection status, and defines the
 * vendor control codes, attribute classes, feature flags and status values. It also turns those
 * codes into the raw values passed to the reader. Subclasses supply the reader identity, the ATR
 * and the loading of reader info. The static _isLinuxMac switch decides the raw control-code form
 * for every instance at once.
 */
using BRABENIA;
using static driverPackageControlCenter.Core.ReaderDeviceObj;

namespace driverPackageControlCenter.Core
{
    public abstract class ReaderDeviceObj
    {
        /// <summary>
        /// Logical control numbers; ScardCtrlCode turns them into raw codes before they are sent.
        /// </summary>
        public enum UmdfCtrl
        {
            // standard
            IOCTL_SMARTCARD_GET_ATTRIBUTE = 2,

            // 3k-Functional
            IOCTL_CJ_DISABLE_PCSC = 0x1770,
            IOCTL_CJ_ENABLE_PCSC = 0x1771,
            IOCTL_CJ_CTAPI_REQUEST = 0x01772,
            IOCTL_CJ_INFO = 0x1773,
            IOCTL_CJ_SET_PARAM = 0x1774,
            IOCTL_CJ_SHOW_AUTH = 0x1775,
            IOCTL_CJ_GET_CONNECTION_STATUS = 0x1776,

            IOCTL_CJ_GET_PNP_ID = 0x17d4,

            IOCTL_CJ_FIRMWARE_DELETE_MODULE = 0x1838,
            IOCTL_CJ_FIRMWARE_LOAD_MODULE = 0x1839,
            IOCTL_CJ_FIRMWARE_UPDATE_KEY = 0x183a,
            IOCTL_CJ_SET_MFT = 0x183b,
            IOCTL_CJ_FIRMWARE_LOAD_MODULE_BUFFER = 0x183c,
            IOCTL_CJ_FIRMWARE_SET_MODSTORE_INFO = 0x183d,
        };


        // Scards
        public enum SCardClass
        {
            SCARD_CLASS_VENDOR_INFO = 1,                // Vendor info definitions
            SCARD_CLASS_COMMUNICATIONS = 2,             // Communication definitions
            SCARD_CLASS_PROTOCOL = 3,                   // Protocol definitions
            SCARD_CLASS_POWER_MGMT = 4,                 // Power Management definitions
            SCARD_CLASS_SECURITY = 5,                   // Security Assurance definitions
            SCARD_CLASS_MECHANICAL = 6,                 // Mechanical characteristic definitions
            SCARD_CLASS_VENDOR_DEFINED = 7,             // Vendor specific definitions
            SCARD_CLASS_IFD_PROTOCOL = 8,               // Interface Device Protocol options
            SCARD_CLASS_ICC_STATE = 9,                  // ICC State specific definitions
            SCARD_CLASS_PERF = 0x7ffe,                  // performace counters
            SCARD_CLASS_SYSTEM = 0x7fff,                // System-specific definitions
        };


        public class FunctionData
        {
            public string _name;
            public uint _fid;
            public bool _isLicensed;
            public int _idxUI;
        };

        /// <summary>
        /// Called with the new hex ATR from the subclass's polling thread.
        /// </summary>
        public delegate void OnAtrChangedDelegate(string atr);
        public OnAtrChangedDelegate _delegateOnAtrChanged;

        public enum EReaderConnectionStatus
        {
            PreConnected = 0,
            PreInit = 1,
            Connected = 2,
            Error = 3,

            NotConnected = 100,
            Opening = 101,
            Locked = 102,
            Suspended = 103,
            Unknown = 255,
        };


        /// <summary>
        /// Bit flags, so a reader's features combine with OR; for example, KeyPad|Display gives
        /// 0x3.
        /// </summary>
        public enum EReaderFeature
        {
            None        = 0x00000000,

            KeyPad      = 0x00000001,
            Display     = 0x00000002,
            Biometric   = 0x00000004,
            Buzzer      = 0x00000008,
            DisplayOnOff    = 0x00000010,

            Rfid        = 0x00000020,
            Pace        = 0x00000040,
            Updateable  = 0x00000080,
            Modules     = 0x00000100,
            BackLight   = 0x00000200,

            DisplayContrast = 0x0000400,
            DisplayTimeOut = 0x000000800,

            Unknown     = 0x00008000,
        };

        // Reader Objects
        public static bool _isLinuxMac = false;
        public enum EReaderPlatform
        {
            ECA = 0,
            CCID = 1,
            Unknown = 2
        };

        /// <summary>
        /// Zero-based port; the PC/SC name lookup matches port+1.
        /// </summary>
        public uint _readerPort;
        /// <summary>
        /// Stays Unknown until a DevIoControl call sets it.
        /// </summary>
        public EReaderConnectionStatus _connectionStatus = EReaderConnectionStatus.Unknown;

        public ReaderDeviceObj(uint port)
        {
            _readerPort = port;
        }

        /// <summary>
        /// On the Linux/Mac path the code is added to 0x42000000. Otherwise it is shifted left two
        /// bits and ORed into 0x00310000, because &lt;&lt; binds tighter than |. Example:
        /// IOCTL_CJ_INFO 0x1773 shifts to 0x5DCC, giving 0x315DCC. Because it reads the static
        /// _isLinuxMac, the same code can give different values depending on when it is called.
        /// </summary>
        public static uint ScardCtrlCode(uint code)
        {
            uint rawControlCode = 0;
            if(_isLinuxMac)
            {
                rawControlCode = (0x42000000 + code);
            }
            else
            {
                rawControlCode = (0x00310000 | code << 2);
            }
            return rawControlCode;
        }
        public static uint ScardCtrlCode(UmdfCtrl code)
        {
            return ScardCtrlCode((uint)code);
        }

        /// <summary>
        /// Puts the class in the upper 16 bits and ORs the tag into the lower bits.
        /// SCARD_CLASS_VENDOR_INFO with tag 0x0100 gives 0x00010100. A tag above 0xFFFF would
        /// overlap the class bits.
        /// </summary>
        public static uint ScardAttrValue(SCardClass classCode, uint tagCode)
        {
            return ((uint)classCode << 16) | tagCode;
        }

        public abstract bool IsInfoInterfaceSupported();
        public abstract uint GetPnpID();

        public abstract string ReaderName { get; }
        public abstract EReaderPlatform ReaderPlatform { get; }
        public abstract string PcScReaderName { get; }
        /// <summary>
        /// Logs every read at debug level.
        /// </summary>
        public EReaderConnectionStatus ConnectionStatus
        {
            get
            {
                App.Log.Debug("Getting <ReaderDeviceObj.ConnectionStatus> = " + _connectionStatus.ToString());
                return _connectionStatus;
            }
        }
        public abstract string ATR { get; }
        public abstract string GetReaderImageResourceName();

        public abstract bool UpdateReaderInfo();
    }
}
