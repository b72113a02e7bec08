/*
 * Reads and writes the driver package's settings as values in the 64-bit registry view. The
 * ERegFolder value picks both a subkey path and a hive: machine-wide (LocalMachine) for dpCore and
 * umdf, per-user (CurrentUser) for the rest. Every property goes through four helpers. GetParam
 * and GetParamInt turn any failure into the caller's default. SetParam and SetParamInt create the
 * subkey before writing and report success as a bool. Some properties chain lookups (a per-user
 * value before a machine value), build file paths under the common application data folder, or
 * fill placeholders into the update URL, and nothing is cached, so each read sees the registry as
 * it is at that moment.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;

namespace BRABENIA
{
    /// <summary>
    /// Every property read goes to the registry anew, so a value written through one property is
    /// seen by the next read of any property that uses the same folder and value name.
    /// </summary>
    public class ParameterManager
    {
        /// <summary>
        /// These paths are relative to the hive chosen by GetFolderHive, so the same path string
        /// can point at a machine-wide or a per-user key depending on the ERegFolder value used.
        /// </summary>
        public const string REG_MAIN_PATH_DRIVER_PACKAGE = "SOFTWARE\\DALTAVIK EVRIVIK\\cyberJackDriverPackage";
        public const string REG_MAIN_PATH_DRIVER_PACKAGE_UMDF = "SOFTWARE\\DALTAVIK EVRIVIK\\cyberJackDriverPackage\\umdf";
        public const string REG_MAIN_PATH_DRIVER_PACKAGE_CTAPI = "SOFTWARE\\DALTAVIK EVRIVIK\\cyberJackDriverPackage\\ctapi";
        public const string REG_MAIN_PATH_DRIVER_PACKAGE_DPCC = "SOFTWARE\\DALTAVIK EVRIVIK\\cyberJackDriverPackage\\dpcc";
        public const string REG_MAIN_PATH_DRIVER_PACKAGE_TEST_USER = "SOFTWARE\\DALTAVIK EVRIVIK\\cyberJackDriverPackage\\test";

        /// <summary>
        /// Both are read only from the dpCore folder, which lives in LocalMachine, so they are
        /// shared by every user of the machine.
        /// </summary>
        public const string REG_ENT_DRIVER_PACKAGE_VERSION = "Version";
        public const string REG_ENT_DRIVER_PACKAGE_INSTALL_DIR = "InstallDir";

        public const string REG_ENT_SID = "SID";
        public const string REG_ENT_UID = "UID";
        public const string REG_ENT_ISBETA = "IsBeta";
        public const string REG_ENT_ISDEBUG = "IsDebug";
        public const string REG_ENT_LANGUAGE_ID = "LanguageID";
        /// <summary>
        /// Last fallback of ActiveLanguageID, used when neither the per-user dpcc folder nor the
        /// machine dpCore folder holds a LanguageID.
        /// </summary>
        public const string REG_ENT_LANGUAGE_ID_DEF = "de";

        /// <summary>
        /// Templates chosen by HttpVersionFileUrl for the stable and beta channels, whose {DP},
        /// {SID}, {UID} and {LID} placeholders are filled on each read there; they are static
        /// fields rather than constants, so they can be reassigned at run time.
        /// </summary>
        public static string HTTP_UPDATE_VERSION_FILE_STABLE = "https://dp.driverpackage.example/dpcc/versions.dat?dp={DP}&sid={SID}&uid={UID}&lid={LID}";
        public static string HTTP_UPDATE_VERSION_FILE_BETA = "https://dp.driverpackage.example/dpcc/versions.beta.dat?dp={DP}&sid={SID}&uid={UID}&lid={LID}";

        public static string SA_OPEN_IN_BROWSER_PREFIX = "open_in_browser:";

        public const string URL_OPEN_IN_EXTERNAL_BROWSER = "open_in_browser";

        /// <summary>
        /// The default 0 corresponds to Auto in ForceReaderAccessMethode.
        /// </summary>
        public const string REG_ENT_FORCE_READER_ACCESS_METHODE = "ForceReaderAccessMethode";
        public const int REG_ENT_FORCE_READER_ACCESS_METHODE_DEF = 0;

        public const string REG_ENT_FORCE_REMOTE = "ForceRemote";
        /// <summary>
        /// The default is -1 (Auto), which ForceRemote returns when the value is missing or
        /// unreadable.
        /// </summary>
        public const int REG_ENT_FORCE_REMOTE_DEF = (int)EForceRemote.Auto;

        public const Microsoft.Win32.RegistryView __regView = Microsoft.Win32.RegistryView.Registry64;
        
        /// <summary>
        /// Window geometry values are stored as whole numbers even though the matching properties
        /// expose doubles.
        /// </summary>
        public const string REG_ENT_DPCC_LAST_START_POS_X = "LastPosX";
        public const string REG_ENT_DPCC_LAST_START_POS_Y = "LastPosY";
        public const int REG_ENT_DPCC_LAST_NOT_DEFINED = 0;
        public const int REG_ENT_DPCC_LAST_START_POS_DEF = 0;

        public const string REG_ENT_DPCC_LAST_VIRT_SCREEN_X = "LastVirtScreenX";
        public const string REG_ENT_DPCC_LAST_VIRT_SCREEN_Y = "LastVirtScreenY";

        public const string REG_ENT_DPCC_LAST_WIDTH = "LastWidth";
        public const string REG_ENT_DPCC_LAST_HEIGHT = "LastHeight";
        public const int REG_ENT_DPCC_LAST_WIDTH_DEF = 0;
        public const int REG_ENT_DPCC_LAST_HEIGHT_DEF = 0;

        /// <summary>
        /// The single value name LogLevel is shared by the dpcc, dpCore, ctapi and umdf folders;
        /// each folder has its own default below.
        /// </summary>
        public const string REG_ENT_LOG_LEVEL = "LogLevel";
        public const int REG_ENT_APP_LOG_LEVEL_DEF = 0;
        public const int REG_ENT_UMDF_LOG_LEVEL_DEF = 0;
        public const int REG_ENT_CTAPI_LOG_LEVEL_DEF = 0;
        public const string REG_ENT_LOG_LEVEL_READER_TEST = "LogLevelReaderTest";
        public const int REG_ENT_LOG_LEVEL_READER_TEST_DEF = 5;
        public const string REG_ENT_LOG_DIR = "LogDir";
        public const string REG_ENT_LOG_ATTRIB = "LogAttrib";
        public const int REG_ENT_LOG_ATTRIB_DEF = 3;

        public const string REG_ENT_LAST_CTAPI_ACCESS = "LastAccess";
        public const string REG_ENT_LAST_CTAPI_ACCESS_DEF = "";

        public const string REG_ENT_FORCE_LEGACY_WEBVIEW = "ForceLegacyWebView";
        public const int REG_ENT_FORCE_LEGACY_WEBVIEW_DEF = 0;

        /// <summary>
        /// Holds an EBrowserControl number; a missing value reads as Unknown (0).
        /// </summary>
        public const string REG_ENT_BROWSER_CONTROL = "brcntl";
        public const int REG_ENT_BROWSER_CONTROL_DEF = (int)EBrowserControl.Unknown;

        public const string REG_ENT_BROWSER_CONTROL_VERSION = "brcntlVersion";
        public const string REG_ENT_BROWSER_CONTROL_VERSION_DEF = "";

        /// <summary>
        /// Stored in the registry as its integer; a number outside these members still casts
        /// without error and comes back as an unnamed value.
        /// </summary>
        public enum EBrowserControl: int
        {
            Unknown = 0,
            WebView2 = 1,
            Legacy = 2,
        }

        /// <summary>
        /// Stored as its int under ForceRemote; because Auto is -1, a missing entry cannot be
        /// confused with ForceNotRemote (0).
        /// </summary>
        public enum EForceRemote : int
        {
            Auto = -1,              // Selection depends on Sessions (remote or local/physical)
            ForceNotRemote = 0,     // Overwrites any session. Session can be remot or not
            ForceRemote = 1,        // Overwrites any session. Session can be remot or not
        }


        public const string REG_ENT_DIM_DESKTOP = "DimDesktop";
        public const int REG_ENT_DIM_DESKTOP_DEF = 8;

        public const string REG_ENT_DIM_DESKTOP_CONTROL_PANEL = "DimDesktopControlPanel";
        public const int REG_ENT_DIM_DESKTOP_CONTROL_PANEL_DEF = 2;

        public const string REG_ENT_SPEECH_SUPPORT = "SpeechSupport";
        public const int REG_ENT_SPEECH_SUPPORT_DEF = 0;

        public const string REG_ENT_PIN_DIALOG = "PinDialog";
        public const int REG_ENT_PIN_DIALOG_DEF = 1;

        public const string REG_ENT_SHOW_APPS = "ShowApps";
        public const int REG_ENT_SHOW_APPS_DEF = 1;

        public const string REG_ENT_UPDATE_CHANNEL = "UpdateChannel";
        /// <summary>
        /// UpdateChannel returns manual whenever a VersionFileUrl override exists, whatever number
        /// is stored. A stored 100 without an override also yields manual, and HttpVersionFileUrl
        /// then has no template and returns an empty string.
        /// </summary>
        public enum UpdateChannelValues
        {
            stable = 0,
            beta = 1,
            manual = 100,
        }
        public const UpdateChannelValues REG_ENT_UPDATE_CHANNEL_DEF = UpdateChannelValues.stable;

        public const string REG_ENT_FUNC_LIC_SERVER_STATUS = "FuncLicServerStatus";
        /// <summary>
        /// Returned by FuncLicServerStatus when the testUser entry is empty or missing.
        /// </summary>
        public const int REG_ENT_FUNC_LIC_SERVER_STATUS_DEF = (-1000);

        public const string REG_ENT_FUNC_LIC_SERVER_DATA = "FuncLicServerData";
        public const string REG_ENT_FUNC_LIC_SERVER_DATA_DEF = "";

        public const string REG_ENT_WEB_PROXY = "WebProxy";
        public const string REG_ENT_WEB_PROXY_DEF = "";

        public const string REG_ENT_MAX_READERS = "MaxReaders";
        public const int REG_ENT_MAX_READERS_DEF = 10;

        public const string REG_ENT_NO_DPUI_TOOLTIP = "NoDpUiTooltip";
        public const int REG_ENT_NO_DPUI_TOOLTIP_DEF = 0;

        public const string REG_ENT_DPUI_DELAY_START = "DpUiDelayStart";
        public const int REG_ENT_DPUI_DELAY_START_DEF = 0;

        public const string REG_ENT_VERSION_FILE_URL = "VersionFileUrl";


        /// <summary>
        /// Read by ForceReaderAccess; a missing entry gives Auto (0), not Unknown.
        /// </summary>
        public enum ForceReaderAccessMethode
        {
            Auto = 0,
            ForceDeviceInterfaceFile = 1,
            ForceDeviceInterfacePCSC = 2,
            ForceRawPCSC = 3,
            Unknown = -1,
        }


        /// <summary>
        /// Each member selects a subkey path in GetFolderPath and a hive in GetFolderHive; unknown
        /// has no path of its own and resolves to the main package path in the CurrentUser hive.
        /// </summary>
        public enum ERegFolder
        {
            dpCore = 0,
            umdf = 1,
            ctapi = 2,
            dpcc = 3,
            testUser = 4,
            unknown = 5,
        }

        /// <summary>
        /// The default label shares the dpCore branch, so unknown and any out-of-range value such
        /// as (ERegFolder)9 give the main package path.
        /// </summary>
        public static string GetFolderPath(ERegFolder regFolder)
        {
            string res = "";

            switch (regFolder)
            {
                case ERegFolder.umdf:
                    res = REG_MAIN_PATH_DRIVER_PACKAGE_UMDF;
                    break;

                case ERegFolder.ctapi:
                    res = REG_MAIN_PATH_DRIVER_PACKAGE_CTAPI;
                    break;

                case ERegFolder.dpcc:
                    res = REG_MAIN_PATH_DRIVER_PACKAGE_DPCC;
                    break;

                case ERegFolder.testUser:
                    res = REG_MAIN_PATH_DRIVER_PACKAGE_TEST_USER;
                    break;


                default:
                case ERegFolder.dpCore:
                    res = REG_MAIN_PATH_DRIVER_PACKAGE;
                    break;
            }

            return res;
        }

        /// <summary>
        /// dpCore and umdf resolve to LocalMachine, and every other value, unknown included,
        /// resolves to CurrentUser. Writing to the LocalMachine folders needs rights to that hive;
        /// without them SetParam and SetParamInt return false.
        /// </summary>
        public static Microsoft.Win32.RegistryHive GetFolderHive(ERegFolder regFolder)
        {
            Microsoft.Win32.RegistryHive hive = Microsoft.Win32.RegistryHive.CurrentUser;

            switch (regFolder)
            {
                case ERegFolder.dpCore:
                case ERegFolder.umdf:
                    hive = Microsoft.Win32.RegistryHive.LocalMachine;
                    break;

                default:
                    hive = Microsoft.Win32.RegistryHive.CurrentUser;
                    break;
            }

            return hive;
        }



        /// <summary>
        /// Returns defaultValue in three cases: the subkey is missing (OpenSubKey returns null, so
        /// the next call throws into the catch), the value is absent, or the value is not a string,
        /// because the cast throws. A DWORD stored under the name therefore yields the default, not
        /// its digits.
        /// </summary>
        public static string GetParam(ERegFolder regFolder, string paramName, string defaultValue)
        {
            string retValue = defaultValue;

            try
            {
                using Microsoft.Win32.RegistryKey key = Microsoft.Win32.RegistryKey.OpenBaseKey(GetFolderHive(regFolder), Microsoft.Win32.RegistryView.Registry64);
                using Microsoft.Win32.RegistryKey key_BRABENIA = key.OpenSubKey(GetFolderPath(regFolder), false);


                // Example: a REG_SZ value "en" returns "en"; a DWORD 5 fails the cast and the
                // catch returns defaultValue.
                retValue = (string)key_BRABENIA.GetValue(paramName);

                if (retValue == null)
                {
                    retValue = defaultValue;
                }

            }
            catch (Exception)
            {
                retValue = defaultValue;
            }

            return retValue;
        }

        /// <summary>
        /// Any exception, including a missing subkey, returns defaultValue. GetValue already
        /// supplies defaultValue for an absent value. Convert.ToInt32 accepts both a DWORD and a
        /// string of digits, so text "5" gives 5, while "abc" throws and also falls back to
        /// defaultValue.
        /// </summary>
        public static int GetParamInt(ERegFolder regFolder, string paramName, int defaultValue)
        {
            int retValue = defaultValue;

            try
            {
                using Microsoft.Win32.RegistryKey key = Microsoft.Win32.RegistryKey.OpenBaseKey(GetFolderHive(regFolder), Microsoft.Win32.RegistryView.Registry64);
                using Microsoft.Win32.RegistryKey key_BRABENIA = key.OpenSubKey(GetFolderPath(regFolder), false);


                var objValue = key_BRABENIA.GetValue(paramName, defaultValue);
                if (objValue == null)
                {
                    retValue = defaultValue;
                }
                else
                {
                    retValue = Convert.ToInt32(objValue);
                }

            }
            catch (Exception)
            {
                retValue = defaultValue;
            }
            return retValue;
        }

        /// <summary>
        /// CreateSubKey builds any missing part of the folder path first, so the writable
        /// OpenSubKey that follows finds the key. Any exception, such as denied access to
        /// LocalMachine, becomes false. The property setters in this class ignore that result.
        /// </summary>
        public static bool SetParam(ERegFolder regFolder, string paramName, string value)
        {
            bool retValue = false;

            try
            {
                string folder = GetFolderPath(regFolder);
                Microsoft.Win32.RegistryKey key = Microsoft.Win32.RegistryKey.OpenBaseKey(GetFolderHive(regFolder), Microsoft.Win32.RegistryView.Registry64);
                // The key returned here is not kept; the path is reopened for writing on the next
                // statement.
                key.CreateSubKey(folder);

                Microsoft.Win32.RegistryKey key_BRABENIA = key.OpenSubKey(folder, true);
                key_BRABENIA.SetValue(paramName, value);
                retValue = true;
            }
            catch (Exception)
            {
                retValue = false;
            }
            return retValue;
        }

        /// <summary>
        /// Works like SetParam but passes an int, which RegistryKey.SetValue stores as a DWORD;
        /// GetParamInt reads it back through Convert.ToInt32.
        /// </summary>
        public static bool SetParamInt(ERegFolder regFolder, string paramName, int value)
        {
            bool retValue = false;

            try
            {
                string folder = GetFolderPath(regFolder);
                Microsoft.Win32.RegistryKey key = Microsoft.Win32.RegistryKey.OpenBaseKey(GetFolderHive(regFolder), Microsoft.Win32.RegistryView.Registry64);
                key.CreateSubKey(folder);

                Microsoft.Win32.RegistryKey key_BRABENIA = key.OpenSubKey(folder, true);
                key_BRABENIA.SetValue(paramName, value);
                retValue = true;
            }
            catch (Exception)
            {
                retValue = false;
            }
            return retValue;
        }

        /// <summary>
        /// Each Replace reads its source from the registry again at call time. Example: with SID
        /// "S1", UID "U1" and language "en", "?sid={SID}&amp;uid={UID}&amp;lid={LID}" becomes
        /// "?sid=S1&amp;uid=U1&amp;lid=en". A template without placeholders comes back unchanged,
        /// but the {DP} step still reads DriverPackageVersion.
        /// </summary>
        public static string CompleteUrlTemplate(string urlTemplate)
        {
            string retUrl = urlTemplate;

            retUrl = retUrl.Replace("{SID}", ParameterManager.SID);
            retUrl = retUrl.Replace("{UID}", ParameterManager.UID);
            retUrl = retUrl.Replace("{LID}", ParameterManager.ActiveLanguageID);
            retUrl = retUrl.Replace("{DP}", ParameterManager.DriverPackageVersion.GetAsString(3));


            return retUrl;
        }

        /// <summary>
        /// Only {PID} is replaced; any other placeholder stays in the returned string.
        /// </summary>
        public static string GetHttpReaderManual(string urlTemplate, string productString)
        {
            return urlTemplate.Replace("{PID}", productString);
        }




        /// <summary>
        /// Stored in the machine-wide dpCore folder and reads as "" when absent. The setter writes
        /// to LocalMachine and drops the bool from SetParam, so a denied write goes unnoticed.
        /// </summary>
        public static string SID
        {
            get
            {
                return GetParam(ERegFolder.dpCore, REG_ENT_SID, "");
            }
            set
            {
                SetParam(ERegFolder.dpCore, REG_ENT_SID, value);
            }
        }

        /// <summary>
        /// Parses the dpCore Version string into System.Version; for example, "3.2.10" gives major
        /// 3, minor 2 and build 10.
        /// </summary>
        public static Version DriverPackageVersion
        {
            get
            {
                return new Version(GetParam(ERegFolder.dpCore, REG_ENT_DRIVER_PACKAGE_VERSION, ""));
            }
        }

        /// <summary>
        /// Falls back to the folder of the running assembly when dpCore holds no InstallDir.
        /// </summary>
        public static string DriverPackageInstallDir
        {
            get
            {
                string retPath = GetParam(ERegFolder.dpCore, REG_ENT_DRIVER_PACKAGE_INSTALL_DIR, "");
                if (retPath == "")
                {
                    retPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                }
                return retPath;
            }
        }

        public static string DriverPackageInfDir
        {
            get
            {
                string strArch = "";

                if (Environment.Is64BitOperatingSystem)
                {
                    strArch = "x64";
                }
                else
                {
                    strArch = "i32";
                }
                return string.Format("{0}\\drivers\\usb\\{1}", DriverPackageInstallDir, strArch);
            }
        }


        /// <summary>
        /// Common application data plus a fixed subfolder, ending in a backslash so that callers
        /// can append plain names, as DriverPackageDownloadDir and the data file paths below do.
        /// </summary>
        public static string DriverPackageDataDir
        {
            get
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\DALTAVIK EVRIVIK\\DriverPackage\\";
            }
        }

        /// <summary>
        /// This path has no trailing separator, unlike DriverPackageDownloadDir.
        /// </summary>
        public static string WebView2DataDir
        {
            get
            {
                return DriverPackageDataDir + "wv2";
            }
        }


        public static string DriverPackageDownloadDir
        {
            get
            {
                return DriverPackageDataDir + "download\\";
            }
        }

        public static string TempDir
        {
            get
            {
                return Path.GetTempPath();
            }
        }


        /// <summary>
        /// Only exactly 1 counts as true; 2 or -1 give false, unlike IsBeta, which treats any
        /// non-zero value as true.
        /// </summary>
        public static bool ForceLegacyHtmlView
        {
            get
            {
                int forceLegacy = GetParamInt(ERegFolder.dpcc, REG_ENT_FORCE_LEGACY_WEBVIEW, REG_ENT_FORCE_LEGACY_WEBVIEW_DEF);

                return (forceLegacy == 1);
            }
        }

        /// <summary>
        /// Any non-zero value, negatives included, means true; it is read from the machine-wide
        /// dpCore folder and has no setter.
        /// </summary>
        public static bool IsBeta
        {
            get
            {
                int isBeta = GetParamInt(ERegFolder.dpCore, REG_ENT_ISBETA, 0);

                return (isBeta != 0);
            }
        }

        /// <summary>
        /// Kept in the per-user dpcc folder; the setter stores 1 or 0.
        /// </summary>
        public static bool IsDebug
        {
            get
            {
                int isDebug = GetParamInt(ERegFolder.dpcc, REG_ENT_ISDEBUG, 0);

                return (isDebug != 0);
            }

            set
            {
                SetParamInt(ERegFolder.dpcc, REG_ENT_ISDEBUG, value ? 1 : 0);
            }
        }

        public static Version VersionExecutingAssembly
        {
            get
            {
                FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                return new Version(string.Format("{0}.{1}.{2}", fvi.FileMajorPart, fvi.FileMinorPart, fvi.FileBuildPart));
            }
        }

        /// <summary>
        /// Lookup order is the per-user dpcc value, then the machine dpCore value, then "de". The
        /// setter writes only to dpcc, so a user's choice overrides the machine value without
        /// changing it.
        /// </summary>
        public static string ActiveLanguageID
        {
            get
            {
                string lang = GetParam(ERegFolder.dpcc, REG_ENT_LANGUAGE_ID, "");
                if (lang == "")
                {
                    lang = GetParam(ERegFolder.dpCore, REG_ENT_LANGUAGE_ID, REG_ENT_LANGUAGE_ID_DEF);
                }
                return lang;
            }

            set
            {
                SetParam(ERegFolder.dpcc, REG_ENT_LANGUAGE_ID, value);
            }
        }

        /// <summary>
        /// This path and the data file paths below are rebuilt from DriverPackageDataDir on every
        /// read.
        /// </summary>
        public static string PnpIdFileNamePath
        {
            get
            {
                return string.Format(DriverPackageDataDir + "\\pnp.id");
            }
        }

        public static string UiDriverDataFileNamePath
        {
            get
            {
                return string.Format(DriverPackageDataDir + "ui.dat");
            }
        }

        public static string UiDpccDataFileNamePath
        {
            get
            {
                return string.Format(DriverPackageDataDir + "ui_dpcc.dat");
            }
        }

        public static string UiCtapiDataFileNamePath
        {
            get
            {
                return string.Format(DriverPackageDataDir + "uic.dat");
            }
        }

        public static string GlobalSettingsChangedDataFileNamePath
        {
            get
            {
                return string.Format(DriverPackageDataDir + "gs.dat");
            }
        }


        /// <summary>
        /// Unlike SID, UID lives in the per-user dpcc folder, so each Windows user has their own
        /// value.
        /// </summary>
        public static string UID
        {
            get
            {
                return GetParam(ERegFolder.dpcc, REG_ENT_UID, "");
            }
            set
            {
                SetParam(ERegFolder.dpcc, REG_ENT_UID, value);
            }
        }


        /// <summary>
        /// The uint cast turns a stored negative such as -1 into 4294967295, and the setter casts
        /// back to int, so a round trip keeps the same bits.
        /// </summary>
        public static uint CtapiLogLevel
        {
            get
            {
                return (uint)GetParamInt(ERegFolder.ctapi, REG_ENT_LOG_LEVEL, REG_ENT_CTAPI_LOG_LEVEL_DEF);
            }
            set
            {
                SetParamInt(ERegFolder.ctapi, REG_ENT_LOG_LEVEL, (int)value);
            }
        }

        /// <summary>
        /// Read-only here; it reads as an empty string when absent.
        /// </summary>
        public static string CtapiLastAccess
        {
            get
            {
                return GetParam(ERegFolder.ctapi, REG_ENT_LAST_CTAPI_ACCESS, REG_ENT_LAST_CTAPI_ACCESS_DEF);
            }
        }

        /// <summary>
        /// The default is a subfolder named after Environment.UserName under the common log folder,
        /// so each user logs separately. Every read calls Directory.CreateDirectory, which does
        /// nothing if the folder exists; its exceptions are not caught and reach the caller.
        /// </summary>
        public static string AppLogDir
        {
            get
            {
                string retDir = GetParam(ERegFolder.dpcc, REG_ENT_LOG_DIR, "");
                if (retDir == "")
                {
                    retDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
                            + "\\DALTAVIK EVRIVIK\\log\\"
                            + Environment.UserName;
                }
                System.IO.Directory.CreateDirectory(retDir);
                return retDir;
            }
        }

        public static uint AppLogLevel
        {
            get
            {
                // 0x1234 only marks "not found". If dpcc has no LogLevel, GetParamInt returns the
                // marker and the dpCore value (default 0) is used instead. Example: dpcc absent
                // and dpCore 3 gives 3; dpcc 2 gives 2. A dpcc value of exactly 4660 is also
                // treated as missing.
                int probeValue = 0x1234;
                uint retValue = (uint)GetParamInt(ERegFolder.dpcc, REG_ENT_LOG_LEVEL, probeValue);
                
                if (retValue == probeValue)
                {
                    // entry not found. Take value from dpCore
                    retValue = (uint)GetParamInt(ERegFolder.dpCore, REG_ENT_LOG_LEVEL, REG_ENT_APP_LOG_LEVEL_DEF);
                }
                return retValue;
            }
            set
            {
                SetParamInt(ERegFolder.dpcc, REG_ENT_LOG_LEVEL, (int)value);
            }
        }

        /// <summary>
        /// Kept in dpcc with no cast; a missing value reads as 5.
        /// </summary>
        public static int LogLevelReaderTest
        {
            get
            {
                return GetParamInt(ERegFolder.dpcc, REG_ENT_LOG_LEVEL_READER_TEST, REG_ENT_LOG_LEVEL_READER_TEST_DEF);
            }
            set
            {
                SetParamInt(ERegFolder.dpcc, REG_ENT_LOG_LEVEL_READER_TEST, value);
            }
        }


        /// <summary>
        /// Uses the same uint cast as CtapiLogLevel, so a stored negative reads as a large unsigned
        /// number; a missing value reads as 3.
        /// </summary>
        public static uint AppLogAttributes
        {
            get
            {
                return (uint)GetParamInt(ERegFolder.dpcc, REG_ENT_LOG_ATTRIB, REG_ENT_LOG_ATTRIB_DEF);
            }
            set
            {
                SetParamInt(ERegFolder.dpcc, REG_ENT_LOG_ATTRIB, (int)value);
            }
        }

        /// <summary>
        /// Reading AppLogDir creates the log folder before this path is returned.
        /// </summary>
        public static string FirmwareUpdateLogFile
        {
            get
            {
                return ParameterManager.AppLogDir + "\\FirmwareUpdate.log";
            }
        }

        /// <summary>
        /// Example: SID "S1" and serial "123" give "&lt;AppLogDir&gt;\test_S1_123.log"; an empty
        /// SID gives "test__123.log".
        /// </summary>
        public static string TestLogFilePath(string serialNumber)
        {
            return string.Format("{0}\\test_{1}_{2}.log", AppLogDir, SID, serialNumber);
        }


        /// <summary>
        /// Read from the machine-wide umdf folder; unlike AppLogDir, the default has no per-user
        /// part. The folder is created on every read.
        /// </summary>
        public static string DriverPackageUmdfLogDir
        {
            get
            {
                string retDir = GetParam(ERegFolder.umdf, REG_ENT_LOG_DIR, "");
                if (retDir == "")
                {
                    retDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
                            + "\\DALTAVIK EVRIVIK\\log\\";
                }
                System.IO.Directory.CreateDirectory(retDir);
                return retDir;
            }
        }

        public static uint DriverPackageUmdfLogLevel
        {
            get
            {
                return (uint)GetParamInt(ERegFolder.umdf, REG_ENT_LOG_LEVEL, REG_ENT_UMDF_LOG_LEVEL_DEF);
            }
            set
            {
                SetParamInt(ERegFolder.umdf, REG_ENT_LOG_LEVEL, (int)value);
            }
        }

        /// <summary>
        /// The stored int is cast to the enum without a range check; a missing value gives Auto
        /// (0).
        /// </summary>
        public static ForceReaderAccessMethode ForceReaderAccess
        {
            get
            {
                int retValue = (int)ForceReaderAccessMethode.Unknown;

                retValue = GetParamInt(ERegFolder.dpcc, REG_ENT_FORCE_READER_ACCESS_METHODE, REG_ENT_FORCE_READER_ACCESS_METHODE_DEF);
                return (ForceReaderAccessMethode)retValue;
            }

            set
            {
                SetParamInt(ERegFolder.dpcc, REG_ENT_FORCE_READER_ACCESS_METHODE, (int)value);
            }
        }

        /// <summary>
        /// A missing value gives Auto (-1); a stored 5 comes back as an unnamed EForceRemote value.
        /// </summary>
        public static EForceRemote ForceRemote
        {
            get
            {
                int retValue = (int)EForceRemote.Auto;

                retValue = GetParamInt(ERegFolder.dpcc, REG_ENT_FORCE_REMOTE, REG_ENT_FORCE_REMOTE_DEF);
                return (EForceRemote)retValue;
            }

            set
            {
                SetParamInt(ERegFolder.dpcc, REG_ENT_FORCE_REMOTE, (int)value);
            }
        }




        /// <summary>
        /// The setter truncates toward zero, so 120.9 is stored as 120 and -15.6 as -15, and the
        /// getter widens the int back to double. A missing value reads as 0, the same as a stored
        /// 0.
        /// </summary>
        public static double DpccLastStartPosX
        {
            get
            {
                return GetParamInt(ERegFolder.dpcc, REG_ENT_DPCC_LAST_START_POS_X, REG_ENT_DPCC_LAST_START_POS_DEF);
            }
            set
            {
                SetParamInt(ERegFolder.dpcc, REG_ENT_DPCC_LAST_START_POS_X, (int)value);
            }
        }


        public static double DpccLastStartPosY
        {
            get
            {
                return GetParamInt(ERegFolder.dpcc, REG_ENT_DPCC_LAST_START_POS_Y, REG_ENT_DPCC_LAST_START_POS_DEF);
            }
            set
            {
                SetParamInt(ERegFolder.dpcc, REG_ENT_DPCC_LAST_START_POS_Y, (int)value);
            }
        }


        /// <summary>
        /// The virtual-screen values reuse the start-position default 0.
        /// </summary>
        public static double DpccLastVirtScreenX
        {
            get
            {
                return GetParamInt(ERegFolder.dpcc, REG_ENT_DPCC_LAST_VIRT_SCREEN_X, REG_ENT_DPCC_LAST_START_POS_DEF);
            }
            set
            {
                SetParamInt(ERegFolder.dpcc, REG_ENT_DPCC_LAST_VIRT_SCREEN_X, (int)value);
            }
        }


        public static double DpccLastVirtScreenY
        {
            get
            {
                return GetParamInt(ERegFolder.dpcc, REG_ENT_DPCC_LAST_VIRT_SCREEN_Y, REG_ENT_DPCC_LAST_START_POS_DEF);
            }
            set
            {
                SetParamInt(ERegFolder.dpcc, REG_ENT_DPCC_LAST_VIRT_SCREEN_Y, (int)value);
            }
        }


        /// <summary>
        /// Truncated to int like the start position; a missing width or height reads as 0.
        /// </summary>
        public static double DpccLastWidth
        {
            get
            {
                return GetParamInt(ERegFolder.dpcc, REG_ENT_DPCC_LAST_WIDTH, REG_ENT_DPCC_LAST_WIDTH_DEF);
            }
            set
            {
                SetParamInt(ERegFolder.dpcc, REG_ENT_DPCC_LAST_WIDTH, (int)value);
            }
        }


        public static double DpccLastHeight
        {
            get
            {
                return GetParamInt(ERegFolder.dpcc, REG_ENT_DPCC_LAST_HEIGHT, REG_ENT_DPCC_LAST_HEIGHT_DEF);
            }
            set
            {
                SetParamInt(ERegFolder.dpcc, REG_ENT_DPCC_LAST_HEIGHT, (int)value);
            }
        }


        /// <summary>
        /// A missing value gives Unknown; any other stored number is cast unchecked.
        /// </summary>
        public static EBrowserControl DpccWebBrowserControl
        {
            get
            {
                int retValue = (int)EBrowserControl.Unknown;

                retValue = GetParamInt(ERegFolder.dpcc, REG_ENT_BROWSER_CONTROL, REG_ENT_BROWSER_CONTROL_DEF);
                return (EBrowserControl)retValue;
            }
            set
            {
                SetParamInt(ERegFolder.dpcc, REG_ENT_BROWSER_CONTROL, (int)value);
            }
        }

        /// <summary>
        /// A free-form string in dpcc, read as "" when absent.
        /// </summary>
        public static string DpccWebBrowserControlVersion
        {
            get
            {
                return GetParam(ERegFolder.dpcc, REG_ENT_BROWSER_CONTROL_VERSION, REG_ENT_BROWSER_CONTROL_VERSION_DEF);
            }
            set
            {
                SetParam(ERegFolder.dpcc, REG_ENT_BROWSER_CONTROL_VERSION, value);
            }
        }

        /// <summary>
        /// Stored in the umdf folder, which is in LocalMachine, so the setter needs write access to
        /// that hive; without it nothing is stored and no error surfaces.
        /// </summary>
        public static string WebProxy
        {
            get
            {
                return GetParam(ERegFolder.umdf, REG_ENT_WEB_PROXY, REG_ENT_WEB_PROXY_DEF);
            }
            set
            {
                SetParam(ERegFolder.umdf, REG_ENT_WEB_PROXY, value);
            }
        }

        /// <summary>
        /// The template comes from the channel and the override from the registry; the four
        /// placeholders are then filled.
        /// </summary>
        public static string HttpVersionFileUrl
        {
            get
            {
                string urlTemplate = "";
                // When an override exists, UpdateChannel returns manual, the template becomes "",
                // and the override read below supplies the URL.
                switch (UpdateChannel)
                {
                    case UpdateChannelValues.stable:
                        urlTemplate = HTTP_UPDATE_VERSION_FILE_STABLE;
                        break;

                    case UpdateChannelValues.beta:
                        urlTemplate = HTTP_UPDATE_VERSION_FILE_BETA;
                        break;

                    default:
                        urlTemplate = "";
                        break;
                }

                // The dpCore override wins over the dpcc one, and the channel template is used
                // only as the default of the second read, when both are empty. Example: no
                // overrides and a stored channel 1 give the beta template; a stored 100 or any
                // unknown number without an override gives "".
                string retUrl = GetParam(ERegFolder.dpCore, REG_ENT_VERSION_FILE_URL, "");
                if (retUrl == "")
                {
                    retUrl = GetParam(ERegFolder.dpcc, REG_ENT_VERSION_FILE_URL, urlTemplate);
                }
                // These are the same four replacements as in CompleteUrlTemplate, applied to the
                // override too, so an override URL can use the same placeholders.
                retUrl = retUrl.Replace("{SID}", ParameterManager.SID);
                retUrl = retUrl.Replace("{UID}", ParameterManager.UID);
                retUrl = retUrl.Replace("{LID}", ParameterManager.ActiveLanguageID);
                retUrl = retUrl.Replace("{DP}", ParameterManager.DriverPackageVersion.GetAsString(3));


                return retUrl;
            }
        }

        /// <summary>
        /// Kept in dpcc; a missing value reads as REG_ENT_DIM_DESKTOP_DEF.
        /// </summary>
        public static int DimDesktop
        {
            get
            {
                return GetParamInt(ERegFolder.dpcc, REG_ENT_DIM_DESKTOP, REG_ENT_DIM_DESKTOP_DEF);
            }
            set
            {
                SetParamInt(ERegFolder.dpcc, REG_ENT_DIM_DESKTOP, value);
            }
        }

        public static int DimDesktopControlPanel
        {
            get
            {
                return GetParamInt(ERegFolder.dpcc, REG_ENT_DIM_DESKTOP_CONTROL_PANEL, REG_ENT_DIM_DESKTOP_CONTROL_PANEL_DEF);
            }
            set
            {
                SetParamInt(ERegFolder.dpcc, REG_ENT_DIM_DESKTOP_CONTROL_PANEL, value);
            }
        }


        /// <summary>
        /// Only a positive value counts as true, so a stored -1 reads as false, unlike IsBeta's
        /// non-zero test. The setter writes 1 or 0.
        /// </summary>
        public static bool SpeechSupport
        {
            get
            {
                bool retValue = (GetParamInt(ERegFolder.dpcc, REG_ENT_SPEECH_SUPPORT, REG_ENT_SPEECH_SUPPORT_DEF) > 0);

                return retValue;
            }
            set
            {
                SetParamInt(ERegFolder.dpcc, REG_ENT_SPEECH_SUPPORT, value ? 1 : 0);
            }
        }

        /// <summary>
        /// The default is 1, so a missing entry means true.
        /// </summary>
        public static bool PinDialog
        {
            get
            {
                int keyValue = GetParamInt(ERegFolder.dpcc, REG_ENT_PIN_DIALOG, REG_ENT_PIN_DIALOG_DEF);
                bool retValue = (keyValue > 0);

                return retValue;
            }
            set
            {
                SetParamInt(ERegFolder.dpcc, REG_ENT_PIN_DIALOG, value ? 1 : 0);
            }
        }



        /// <summary>
        /// The default is 0, so a missing entry means false; only positive values give true.
        /// </summary>
        public static bool NoDpUiTooltip
        {
            get
            {
                bool retValue = (GetParamInt(ERegFolder.dpcc, REG_ENT_NO_DPUI_TOOLTIP, REG_ENT_NO_DPUI_TOOLTIP_DEF) > 0);

                return retValue;
            }
            set
            {
                SetParamInt(ERegFolder.dpcc, REG_ENT_NO_DPUI_TOOLTIP, value ? 1 : 0);
            }
        }


        /// <summary>
        /// A plain int in dpcc, read as 0 when absent.
        /// </summary>
        public static int DpUiDelayStart
        {
            get
            {
                return GetParamInt(ERegFolder.dpcc, REG_ENT_DPUI_DELAY_START, REG_ENT_DPUI_DELAY_START_DEF);
            }
            set
            {
                SetParamInt(ERegFolder.dpcc, REG_ENT_DPUI_DELAY_START, value);
            }
        }

        /// <summary>
        /// Read-only here; it reads as 10 when absent or unreadable.
        /// </summary>
        public static int MaxReaders
        {
            get
            {
                return GetParamInt(ERegFolder.dpcc, REG_ENT_MAX_READERS, REG_ENT_MAX_READERS_DEF);
            }
        }

        /// <summary>
        /// The default is 1, so a missing entry means true.
        /// </summary>
        public static bool ShowApps
        {
            get
            {
                int keyValue = GetParamInt(ERegFolder.dpcc, REG_ENT_SHOW_APPS, REG_ENT_SHOW_APPS_DEF);
                bool retValue = (keyValue > 0);

                return retValue;
            }
            set
            {
                SetParamInt(ERegFolder.dpcc, REG_ENT_SHOW_APPS, value ? 1 : 0);
            }
        }


        /// <summary>
        /// The override test comes first: any non-empty VersionFileUrl in dpCore or dpcc returns
        /// manual without looking at the stored channel. Otherwise the stored int is cast
        /// unchecked, and a missing one gives stable. The setter writes only the number, so it
        /// changes nothing while an override exists.
        /// </summary>
        public static UpdateChannelValues UpdateChannel
        {
            get
            {
                string urlManual = ParameterManager.GetParam(ERegFolder.dpCore, REG_ENT_VERSION_FILE_URL, "");
                if (urlManual == "")
                {
                    urlManual = ParameterManager.GetParam(ERegFolder.dpcc, REG_ENT_VERSION_FILE_URL, "");
                }
                if (urlManual != "")
                {
                    return UpdateChannelValues.manual;
                }

                int keyValue = GetParamInt(ERegFolder.dpcc, REG_ENT_UPDATE_CHANNEL, (int)REG_ENT_UPDATE_CHANNEL_DEF);
                UpdateChannelValues retValue = (UpdateChannelValues)keyValue;

                return retValue;
            }
            set
            {
                SetParamInt(ERegFolder.dpcc, REG_ENT_UPDATE_CHANNEL, (int)value);
            }
        }




        /// <summary>
        /// Eigentlich nicht mehr in Nutzung.
        /// Wurde zuerst für den Funktionstest von Lizenzen genutzt.
        /// Davor wurde Funktionstest von Lizenzen anders gehandhabt.
        /// Dieser Eintrag wird aber noch für den Test der Lizenzoption Lizenzzähler benötigt.
        /// Der Test des Lizenzzählers verwendet noch die vorherige Art der Testabfage
        /// </summary>
        public static int FuncLicServerStatus
        {
            // Stored as a string in the per-user testUser folder, not as a DWORD; empty or missing
            // reads as -1000. A non-empty value must hold an integer, because int.Parse runs
            // outside any try and a non-numeric string throws to the caller. The setter stores
            // value.ToString(), so -3 becomes "-3".
            get
            {
                int retValue;
                string temp;

                temp = ParameterManager.GetParam(ERegFolder.testUser, REG_ENT_FUNC_LIC_SERVER_STATUS, "");
                if (temp == "")
                {
                    return ParameterManager.REG_ENT_FUNC_LIC_SERVER_STATUS_DEF;
                }

                retValue = int.Parse(temp);

                return retValue;
            }
            set
            {
                ParameterManager.SetParam(ERegFolder.testUser, REG_ENT_FUNC_LIC_SERVER_STATUS, value.ToString());
            }
        }

        /// <summary>
        /// A string in testUser, read as "" when absent.
        /// </summary>
        public static string FuncLicServerData
        {
            get
            {
                return ParameterManager.GetParam(ERegFolder.testUser, REG_ENT_FUNC_LIC_SERVER_DATA, REG_ENT_FUNC_LIC_SERVER_DATA_DEF);
            }
            set
            {
                ParameterManager.SetParam(ERegFolder.testUser, REG_ENT_FUNC_LIC_SERVER_DATA, value);
            }
        }


        /// <summary>
        /// Example: fid 42 sets the value "fid_42" to 1 in the per-user testUser folder.
        /// </summary>
        public static void SetFidInReaderLicensed(uint fid)
        {
            ParameterManager.SetParamInt(ERegFolder.testUser, string.Format("fid_{0}", fid), 1);
        }

        /// <summary>
        /// Reads the same "fid_&lt;n&gt;" name; a missing or zero value gives false.
        /// </summary>
        public static bool GetFidInReaderLicensed(uint fid)
        {
            int value = ParameterManager.GetParamInt(ERegFolder.testUser, string.Format("fid_{0}", fid), 0);

            return (value != 0);
        }


        /// <summary>
        /// Read-only flag in testUser; any non-zero value means true.
        /// </summary>
        public static bool NoFunctionFrame
        {
            get
            {
                int value = ParameterManager.GetParamInt(ERegFolder.testUser, "NoFunctionFrame", 0);

                return (value != 0);
            }
        }

        /// <summary>
        /// A string in testUser, returned as "" when absent.
        /// </summary>
        public static string UserDefinedFirmwareVersion
        {
            get
            {
                string value = ParameterManager.GetParam(ERegFolder.testUser, "UserDefinedFirmwareVersion", "");

                return value;
            }
        }
    }
}
