/*
 * Holds the connected reader's description as JSON and reads it through an info control call,
 * keeping both the parsed object and the raw text, and exposes its fields as properties. The
 * constructor calls UpdateReaderInfo, so the abstract raw DevIoControl of a derived class runs
 * before that class's constructor body and must work with field initializers alone.
 * UpdateReaderInfo maps the reader status to a connection state and writes or deletes a per-port
 * JSON file to match. Setters send small zero-terminated JSON objects through the set-param
 * control. License activation uses the checked path, which decodes an 8-byte pair of return and
 * response codes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using BRABENIA;

using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Version = BRABENIA.Version;

namespace driverPackageControlCenter.Core
{
    public abstract class ReaderDeviceInterfaceObj : ReaderDeviceObj
    {
        /// <summary>
        /// Decodes a driver reply of exactly 8 bytes into two little-endian 32-bit codes, return at
        /// bytes 0-3 and response at bytes 4-7. Only both codes being zero counts as success.
        /// </summary>
        public class DeviceResponse
        {
            int _ret = 0;
            int _rsp = 0;

            /// <summary>
            /// Assembles four bytes starting at offset, low byte first. Example: 0x01 0x02 0x00
            /// 0x00 gives 1 + (2 &lt;&lt; 8) = 513, and four 0xFF bytes give -1 because the top
            /// byte shifted by 24 sets the int's sign bit. offset + 3 must be inside the array, or
            /// IndexOutOfRangeException is thrown.
            /// </summary>
            public int BufferToInt(byte[] deviceResponse, uint offset)
            {
                int data = (int)(deviceResponse[offset] +
                                 (deviceResponse[offset + 1] << 8) +
                                 (deviceResponse[offset + 2] << 16) +
                                 (deviceResponse[offset + 3] << 24));
                return data;
            }

            public DeviceResponse(byte[] deviceResponse)
            {
                // Any other length is rejected before decoding, so a longer buffer is never
                // truncated to its first 8 bytes.
                if (deviceResponse.Length != 8)
                {
                    throw new UmdfException(UmdfException.EReason.DeviceInvResponseLen,
                                                String.Format("is{0} / should: 8", deviceResponse.Length));
                }
                _ret = BufferToInt(deviceResponse, 0);
                _rsp = BufferToInt(deviceResponse, 4);

            }

            public bool IsOK
            {
                get
                {
                    return ((_ret == 0) && (_rsp == 0));
                }
            }

            /// <summary>
            /// The exception text carries the caller's message plus both codes, so a log shows
            /// which command failed and how.
            /// </summary>
            public void ThrowExceptionIfFailed(String msg)
            {
                if (!IsOK)
                {
                    throw new UmdfException(UmdfException.EReason.DeviceInvResponse,
                                                String.Format("m:{0} ret:{1} rsp:{2}", msg, _ret, _rsp));
                }
            }
        }


        /// <summary>
        /// Parsed reader info; all getters read from it. It is set to null when an update fails,
        /// and getters without their own catch then throw NullReferenceException.
        /// </summary>
        public JObject _jsonReaderInfo = null;
        /// <summary>
        /// Text that WriteJsonFile saves: the full decoded driver buffer, or the re-serialized
        /// object when a user-defined firmware version was applied.
        /// </summary>
        public String _jsonReaderInfoString = null;
    
        public ReaderDeviceInterfaceObj(uint port) : base (port)
        {
            UpdateReaderInfo();
        }

        /// <summary>
        /// Translates the enum code with ScardCtrlCode and forwards to the abstract raw overload.
        /// The output array is passed by ref, so the implementation may replace it.
        /// </summary>
        public void DevIoControl(UmdfCtrl umdfControlCode, byte[] inBuffer, ref byte[] outBuffer)
        {
            DevIoControl(ScardCtrlCode(umdfControlCode), inBuffer, ref outBuffer);
        }

        /// <summary>
        /// Sends a command and turns a failed reply into UmdfException carrying msg. The reply
        /// array is passed by ref, and DeviceResponse accepts it only if it is exactly 8 bytes long
        /// when the call returns.
        /// </summary>
        public void DevIoControlCheckRsp(ReaderDeviceObj.UmdfCtrl umdfControlCode, byte[] inBuffer, String msg)
        {
            byte[] drvResponse = new byte[10];
            DevIoControl(ReaderDeviceObj.ScardCtrlCode(umdfControlCode), inBuffer, ref drvResponse);
            DeviceResponse devResponse = new DeviceResponse(drvResponse);
            devResponse.ThrowExceptionIfFailed(msg);
        }

        /// <summary>
        /// Same checked path, but the raw control code is sent as given without going through
        /// ScardCtrlCode.
        /// </summary>
        public void DevIoControlCheckRsp(uint rawControlCode, byte[] inBuffer, String msg)
        {
            byte[] drvResponse = new byte[10];
            DevIoControl(rawControlCode, inBuffer, ref drvResponse);
            DeviceResponse devResponse = new DeviceResponse(drvResponse);
            devResponse.ThrowExceptionIfFailed(msg);
        }

        public abstract void DevIoControl(uint rawControlCode, byte[] inBuffer, ref byte[] outBuffer);

        public override bool IsInfoInterfaceSupported()
        {
            return true;
        }

        private void CheckConnectionStatus (EReaderConnectionStatus status, string attribute)
        {
            if ( _connectionStatus != status)
            {
                  String f =              String.Format("Attribute: {0} - is: {1} - should: {2}", attribute, _connectionStatus.ToString(), status.ToString());

            }
        }

        /// <summary>
        /// Fetches the info JSON, maps reader.status to the connection state and syncs the JSON
        /// file. It returns true only when parsing and the status switch completed. Any exception
        /// is logged instead of thrown and leaves _jsonReaderInfo null. _connectionStatus keeps its
        /// previous value in that case.
        /// </summary>
        public override bool UpdateReaderInfo()
        {
            try
            {
                App.Log.Debug("ReaderDeviceInterfaceObj.UpdateReaderInfo () - Start");
                byte[] inBuffer = new byte[10];
                byte[] outBuffer = new byte[64000];
                {

                    DevIoControl(ReaderDeviceObj.UmdfCtrl.IOCTL_CJ_INFO, inBuffer, ref outBuffer);
                    // The whole 64000-byte buffer is decoded, so the string also holds the unused
                    // bytes after the JSON text. That full string is what is logged and written to
                    // the file.
                    _jsonReaderInfoString = Encoding.UTF8.GetString(outBuffer);
                    // Logs only when the first byte is non-zero, that is, when the driver put text
                    // into the buffer.
                    if (outBuffer[0] != 0)
                    {
                        App.Log.Debug(" - json: {0}", _jsonReaderInfoString);
                    }
                }

                _jsonReaderInfo = JObject.Parse(_jsonReaderInfoString);

                // The status is read as int and then switched on as uint. A negative status such
                // as -1 becomes 4294967295 and falls into the Error case.
                long status = (int)(_jsonReaderInfo["reader"]["status"]);
                switch ((uint)status)
                {
                    // Status 0 means no reader; the stale file for this port is removed.
                    case 0:
                                _connectionStatus = EReaderConnectionStatus.NotConnected;
                                DeleteJsonFile();
                                break;
                    // Status 1 saves the driver's text unchanged.
                    case 1: 
                                _connectionStatus = EReaderConnectionStatus.PreConnected;
                                WriteJsonFile();
                                break;
                    case 2: 
                                _connectionStatus = EReaderConnectionStatus.Connected;
                                // A user-defined firmware version replaces firmware_version with
                                // its first four parts, each cast to a byte, so a part of 300
                                // becomes 44. The string is re-serialized so the written file
                                // carries the override, and FirmwareVersion later reads it back.
                                if (ParameterManager.UserDefinedFirmwareVersion != "")
                                {
                                    Version verFirmware = new Version(ParameterManager.UserDefinedFirmwareVersion);
                                    byte[] FirmwareBuffer = new byte[4];
                                    for (int i = 0; i < 4; i++)
                                    {
                                        FirmwareBuffer[i] = (byte)verFirmware._version[i];
                                    }
                                    _jsonReaderInfo["reader"]["firmware_version"] = MemBlock.ToHexString(FirmwareBuffer);
                                    _jsonReaderInfoString = _jsonReaderInfo.ToString();
                                }
                                WriteJsonFile();
                                break;
                    // Any other status is treated as an error, and the file is deleted as for a
                    // missing reader.
                    default :
                                _connectionStatus = EReaderConnectionStatus.Error;
                                DeleteJsonFile();
                                break;
                }
            }
            catch (UmdfException exUmdf)
            {
                App.Log.Error("#UmdfException in ReaderDeviceInterfaceObj.UpdateReaderInfo ()");
                UmdfException.LogException(exUmdf);
                _jsonReaderInfo = null;
            }
            catch (Exception ex)
            {
                App.Log.Error("#Exception in ReaderDeviceInterfaceObj.UpdateReaderInfo ()");
                UmdfException.LogException(ex);
                _jsonReaderInfo = null;
            }
            App.Log.Debug("ReaderDeviceInterfaceObjReaderDeviceInterfaceObj.UpdateReaderInfo () - Stop");

            return _jsonReaderInfo != null;
        }

        /// <summary>
        /// Returns an empty string when the info or product_name is missing, rather than throwing.
        /// </summary>
        public override String ReaderName
        {
            get
            {
                App.Log.Debug("Getting <ReaderDeviceInterfaceObj.ReaderName> - Start");
                String name = "";
                try
                {
                    name = (String)_jsonReaderInfo["reader"]["product_name"];
                }
                catch (Exception) { }
                App.Log.Debug("Getting <ReaderDeviceInterfaceObj.ReaderName> = " + name);
                App.Log.Debug("Getting <ReaderDeviceInterfaceObj.ReaderName> - Stop");
                return name;
            }
        }

        /// <summary>
        /// Matching is case-insensitive through ToLower; any other platform name gives Unknown. A
        /// missing info object or platform field throws, and IsReaderFeature catches that as "no
        /// feature".
        /// </summary>
        public override EReaderPlatform ReaderPlatform
        {
            get
            {
                EReaderPlatform platform = EReaderPlatform.Unknown;
                switch (((String)_jsonReaderInfo["reader"]["platform"]).ToLower())
                {
                    case "eca" : platform = EReaderPlatform.ECA;
                        break;
                    case "ccid" : platform = EReaderPlatform.CCID;
                        break;
                }
                return platform;
            }
        }

        public override String PcScReaderName
        {
            get
            {
                return (String)_jsonReaderInfo["reader"]["pcsc_reader_name"];
            }
        }

        /// <summary>
        /// Upper-cased so that callers comparing hex text do not depend on the driver's letter
        /// case. It throws when the field is absent.
        /// </summary>
        public override String ATR
        {
            get
            {
                return ((String)_jsonReaderInfo["reader"]["atr"]).ToUpper();
            }
        }

        public String Serial
        {
            get
            {
                CheckConnectionStatus(EReaderConnectionStatus.Connected, "Serial");
                return (String)_jsonReaderInfo["reader"]["serial"];
            }
        }

        /// <summary>
        /// Any failure reading the field gives the marker "???" instead of an exception.
        /// </summary>
        public String ProductString
        {
            get
            {
                String prodString = "";
                try
                {
                    CheckConnectionStatus(EReaderConnectionStatus.Connected, "ProductString");
                    prodString = (String)_jsonReaderInfo["reader"]["product_string"];
                }
                catch (Exception)
                {
                    prodString = "???";
                }
                return prodString;
            }
        }

        /// <summary>
        /// Takes the first three characters of eca.hwstring; for example, "XYZ123" gives "XYZ".
        /// When there is no eca section or the string is shorter than three characters, it falls
        /// back to "BAS" for product string "DESCTCJBAS", otherwise "???".
        /// GetReaderImageResourceName relies on this always being at least three characters.
        /// </summary>
        public String HWtag
        {
            get
            {
                String hwTag = "";
                try
                { 
                        hwTag = ((String)_jsonReaderInfo["eca"]["hwstring"]).Substring(0, 3);
                }
                catch (Exception)
                {
                    if (ProductString == ("DESCTCJBAS"))
                    {
                        hwTag = "BAS";
                    }
                    else
                    {
                        hwTag = "???";
                    }
                }
                CheckConnectionStatus(EReaderConnectionStatus.Connected, "HWtag");
                return hwTag;
            }
        }

        /// <summary>
        /// Returns 0 when the key is missing, the info is null, or the value does not fit a UInt32
        /// (for example, a negative number), so 0 also stands for "unknown". The other config
        /// getters below follow the same rule.
        /// </summary>
        public UInt32 DisplayBacklight
        {
            get
            {
                UInt32 displayBacklight = 0;
                try
                {
                    displayBacklight = (UInt32)_jsonReaderInfo["config"]["display_backlight"];
                }
                catch (Exception) { }
                CheckConnectionStatus(EReaderConnectionStatus.Connected, "DisplayBacklight");
                return displayBacklight;
            }
        }

        public UInt32 DisplayTimeOut
        {
            get
            {
                UInt32 displayTimeOut = 0;
                try
                {
                    displayTimeOut = (UInt32)_jsonReaderInfo["config"]["display_timeout"];
                }
                catch (Exception) { }
                CheckConnectionStatus(EReaderConnectionStatus.Connected, "DisplayTimeOut");
                return displayTimeOut;
            }
        }

        public UInt32 BuzzerOnOff
        {
            get
            {
                UInt32 buzzerOnOff = 0;
                try
                {
                    buzzerOnOff = (UInt32)_jsonReaderInfo["config"]["buzzer_onoff"];
                }
                catch (Exception) { }
                CheckConnectionStatus(EReaderConnectionStatus.Connected, "BuzzerOnOff");
                return buzzerOnOff;
            }
        }
        public UInt32 DisplayContrast
        {
            get
            {
                UInt32 displayContrast = 0;
                try
                {
                    displayContrast = (UInt32)_jsonReaderInfo["config"]["display_contrast"];
                }
                catch (Exception) { }
                CheckConnectionStatus(EReaderConnectionStatus.Connected, "DisplayContrast");
                return displayContrast;
            }
        }

        /// <summary>
        /// Serializes the parsed object rather than the raw string, so a firmware override is
        /// included. ASCII encoding turns any non-ASCII character into '?' before Base64 encoding.
        /// </summary>
        public string Base64String
        {
            
            get
            {
                return Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(_jsonReaderInfo.ToString()),
                                                                                    Base64FormattingOptions.None);
            }
        }

        /// <summary>
        /// Maps a feature to its key under eca.hardware.features. Unmapped values return an empty
        /// string, which matches no key, so IsReaderFeature reports false for them.
        /// </summary>
        public String GetJsonFeatureTag(EReaderFeature readerFeature)
        {
            String tag = "";
            switch (readerFeature)
            {
                case EReaderFeature.KeyPad: tag = "keypad";
                    break;
                case EReaderFeature.Display: tag = "display";
                    break;
                case EReaderFeature.Biometric: tag = "biometric";
                    break;
                case EReaderFeature.Buzzer: tag = "buzzer";
                    break;
                case EReaderFeature.DisplayOnOff: tag = "display_onoff";
                    break;
                case EReaderFeature.Rfid: tag = "rfid";
                    break;
                case EReaderFeature.Pace: tag = "pace";
                    break;
                case EReaderFeature.Updateable: tag = "updateable";
                    break;
                case EReaderFeature.Modules: tag = "modules";
                    break;
                case EReaderFeature.BackLight: tag = "backlight";
                    break;
                case EReaderFeature.DisplayContrast: tag = "display_contrast";
                    break;
                case EReaderFeature.DisplayTimeOut: tag = "display_onoff";
                    break;
                default: break;
            }
            return tag;
        }

        /// <summary>
        /// Only ECA readers consult the feature table; a value above 0 means present. Example:
        /// features {"buzzer":1} makes Buzzer true. CCID and Unknown platforms always give false. A
        /// missing key makes the int cast throw, and that is caught as false.
        /// </summary>
        public bool IsReaderFeature(EReaderFeature readerFeature)
        {
            bool isFeature = false;
            try
            {
                switch (ReaderPlatform )
                {
                    case EReaderPlatform.ECA : 
                        isFeature = (int)(_jsonReaderInfo["eca"]["hardware"]["features"][GetJsonFeatureTag(readerFeature)]) > 0;
                        break;
                    case EReaderPlatform.CCID : 
                        isFeature = false;
                        break;
                }
            }
            catch (Exception) { isFeature = false; }
            return isFeature;
        }

        /// <summary>
        /// Builds a pack URI from the lower-cased hardware tag, and looks up the stream only to
        /// test whether that image exists. A failed lookup for an unknown tag, such as "???",
        /// switches to the default image.
        /// </summary>
        public override String GetReaderImageResourceName()
        {
            String name = "";
            try
            {
                name = string.Format("/dpcc;component/Assets/Images/Devices/brabenia_{0}.png", HWtag.Substring(0, 3).ToLower());
                var resource = System.Windows.Application.GetResourceStream(new Uri(name, UriKind.RelativeOrAbsolute));
            }
            catch (Exception e1)
            {
                name = "/dpcc;component/Assets/Images/Devices/brabenia_default.png";
            }
            return name;
        }

        /// <summary>
        /// One file per port in the log directory, so several readers do not overwrite each other.
        /// Port 2 gives "dm_2.json".
        /// </summary>
        public String GetJsonFileName()
        {
            return string.Format("{0}\\dm_{1}.json", ParameterManager.DriverPackageUmdfLogDir, _readerPort);
        }

        /// <summary>
        /// Overwrites any existing file. IO errors are swallowed and reported only as false.
        /// </summary>
        public bool WriteJsonFile()
        {
            bool result = false;
            try
            {
                File.WriteAllText(GetJsonFileName(), _jsonReaderInfoString);
                result = true;
            }
            catch (Exception) { }
            return result;
        }

        /// <summary>
        /// File.Delete does not throw for a file that is not there, so a missing file still returns
        /// true. Other errors give false.
        /// </summary>
        public bool DeleteJsonFile()
        {
            bool result = false;
            try
            {
                File.Delete(GetJsonFileName());
                result = true;
            }
            catch (Exception) { }
            return result;
        }

        /// <summary>
        /// Scans slots 0 to 15 and returns the first one whose fid matches. Slots that fail to
        /// parse come back null and are skipped. It returns null when nothing matches.
        /// </summary>
        public FunctionData GetFunctionDataByFunctionID (UInt32 fid)
        {
            FunctionData fd = null;
            for (uint i = 0; i < 16; i++)
            {
                fd = GetFunctionData(i);
                if (fd != null && fd._fid == fid)
                {
                    return fd;
                }
            }
            return null;
        }

        /// <summary>
        /// Reads functions.function{i}. It returns null when the functions section is absent, or
        /// when the slot, its name or its fid is missing, because the failing cast is caught. When
        /// ParameterManager.GetFidInReaderLicensed(1) returns true, every slot is reported licensed
        /// regardless of its status field; otherwise a status above 0 means licensed.
        /// </summary>
        public FunctionData GetFunctionData(uint i)
        {
            App.Log.Debug(String.Format("ReaderDeviceInterfaceObj.GetFunctionData (idx={0}) - Start ", i));
            FunctionData fd = null;
            CheckConnectionStatus(EReaderConnectionStatus.Connected, String.Format("Function{0}",i));
            try
            {
                if (_jsonReaderInfo["functions"] != null)
                {
                    fd = new FunctionData();
                    string functionString = String.Format("function{0}",i);
                    fd._name = (string)_jsonReaderInfo["functions"][functionString]["name"];
                    fd._fid = (uint)_jsonReaderInfo["functions"][functionString]["fid"];
                    if (ParameterManager.GetFidInReaderLicensed(1))
                    {
                        fd._isLicensed = true;
                    }
                    else
                    {
                        fd._isLicensed = ((int)(_jsonReaderInfo["functions"][functionString]["status"]) > 0);
                    }
                }
            }
            catch (Exception) { fd = null; }

            App.Log.Debug(String.Format("ReaderDeviceInterfaceObj.GetFunctionData (idx={0}) - Stop ", i));
            return fd;
        }

        /// <summary>
        /// Name of slot 0, or an empty string when the slot is absent.
        /// </summary>
        public String Function0
        {
            get
            {
                CheckConnectionStatus(EReaderConnectionStatus.Connected, "Function0");
                String name = "";
                try
                {
                    name = (String)_jsonReaderInfo["functions"]["function0"]["name"];
                }
                catch (Exception)
                { }
                App.Log.Debug("Getting <ReaderDeviceInterfaceObj.Function0> = " + name);
                return name;
            }
        }

        /// <summary>
        /// Decodes the firmware_version hex text and copies one byte into each version part, up to
        /// the shorter of the two lengths. Extra bytes are ignored, and missing ones leave the
        /// remaining parts at their default. Any parse failure returns a default Version.
        /// </summary>
        public Version FirmwareVersion
        {
            get
            {
                App.Log.Debug("Getting <ReaderDeviceInterfaceObj.FirmwareVersion> - Start ");
                CheckConnectionStatus(EReaderConnectionStatus.Connected, "FirmwareVersion");
                Version ver = new Version();
                try
                {
                    MemBlock verHex = new MemBlock((String)_jsonReaderInfo["reader"]["firmware_version"]);
                    ver = new Version();
                    for (int i = 0; (i < verHex.Length) && (i< ver._version.Length); i++ )
                    {
                        ver._version[i] = verHex.Data[i];
                    }
                   
                }
                catch (Exception) 
                { }
                App.Log.Debug("Getting <ReaderDeviceInterfaceObj.FirmwareVersion> V." + ver.GetAsString(3) + " - Stop ");
                return ver;
            }
        }

        /// <summary>
        /// Sends {"display_contrast": n} as ASCII with a trailing zero byte through set-param. The
        /// reply is not decoded, and the cached info is not changed, so getters show the old value
        /// until UpdateReaderInfo runs again.
        /// </summary>
        public void  SetDisplayContrast(UInt32 displayContrast)
        {
            byte[] outBuf = new byte[20480];
            JObject jparam = new JObject();
            JObject jrsp = new JObject();
            jparam["display_contrast"] = displayContrast;
            MemBlock param = new MemBlock(Encoding.ASCII.GetBytes(jparam.ToString()));
            param.Add(0);
            DevIoControl(ReaderDeviceObj.UmdfCtrl.IOCTL_CJ_SET_PARAM, param.Data, ref outBuf);
        }

        public void SetDisplayBacklight(UInt32 displayBackLight)
        {
            byte[] outBuf = new byte[20480];
            JObject jparam = new JObject();
            JObject jrsp = new JObject();
            jparam["display_backlight"] = displayBackLight;
            MemBlock param = new MemBlock(Encoding.ASCII.GetBytes(jparam.ToString()));
            param.Add(0);
            DevIoControl(ReaderDeviceObj.UmdfCtrl.IOCTL_CJ_SET_PARAM, param.Data, ref outBuf);
        }

        /// <summary>
        /// The flag is sent as 1 or 0, the same form BuzzerOnOff reads back.
        /// </summary>
        public void SetBuzzerOnOff(bool onOff)
        {
            byte[] outBuf = new byte[20480];
            JObject jparam = new JObject();
            JObject jrsp = new JObject();
            jparam["buzzer_onoff"] = onOff ? 1 : 0;
            MemBlock param = new MemBlock(Encoding.ASCII.GetBytes(jparam.ToString()));
            param.Add(0);
            DevIoControl(ReaderDeviceObj.UmdfCtrl.IOCTL_CJ_SET_PARAM, param.Data, ref outBuf);
        }

        /// <summary>
        /// A timeout of 0 is sent as UInt32.MaxValue (4294967295) rather than as 0.
        /// </summary>
        public void SetDisplayTimeout(UInt32 displayTimeOut)
        {
            byte[] outBuf = new byte[20480];
            JObject jparam = new JObject();
            JObject jrsp = new JObject();
            jparam["display_timeout"] = displayTimeOut == 0 ? UInt32.MaxValue : displayTimeOut;
            MemBlock param = new MemBlock(Encoding.ASCII.GetBytes(jparam.ToString()));
            param.Add(0);
            DevIoControl(ReaderDeviceObj.UmdfCtrl.IOCTL_CJ_SET_PARAM, param.Data, ref outBuf);
        }

        /// <summary>
        /// Same set-param pattern, with the key umdf_log_level.
        /// </summary>
        public void SetUmdfLoggingLevel(UInt32 logLevel)
        {
            byte[] outBuf = new byte[20480];
            JObject jparam = new JObject();
            JObject jrsp = new JObject();
            jparam["umdf_log_level"] = logLevel;
            MemBlock param = new MemBlock(Encoding.ASCII.GetBytes(jparam.ToString()));
            param.Add(0);
            DevIoControl(ReaderDeviceObj.UmdfCtrl.IOCTL_CJ_SET_PARAM, param.Data, ref outBuf);
        }

        /// <summary>
        /// Sends the license block unchanged through the checked path. Any failure, including a
        /// reply of the wrong length or non-zero codes, gives false. Function licence states stay
        /// cached until UpdateReaderInfo runs.
        /// </summary>
        public  bool ActiveFunctionLicense(UInt32 fid, MemBlock licenseData)
        {
            bool result = false;
            App.Log.Debug("ReaderDeviceInterfaceObj.ActiveFunctionLicense () - Start");
            try
            {
                DevIoControlCheckRsp(ReaderDeviceObj.UmdfCtrl.IOCTL_CJ_SET_MFT, licenseData.Data, "IOCTL_CJ_SET_MFT");
                result = true;
            }
            catch (Exception ) {  }
            App.Log.Debug(String.Format("ReaderDeviceInterfaceObj.ActiveFunctionLicense (ok={0}) - Stop", result));
            return result;
        }

    }
}
