/*
 * Collects a snapshot of the Windows machine into one nested JSON object, either with every check
 * or with installed applications only. Analyze stores the caller's progress callback in a static
 * field and picks the mode. Each mode then calls the section builders in a fixed order, reporting
 * a percentage and a translated label before each one, and finally writes the total elapsed
 * milliseconds under general. The sections read WMI classes, the Uninstall registry keys, the USB
 * controller, hub and device tree, the PC/SC readers plus two helper executables, the dm_*.json
 * files in the log folder, and selected registry trees with their ACLs. Repeated entries are
 * stored as numbered keys such as item_0 beside a count, and most sections record their own
 * time_elapsed.
 */
using Newtonsoft.Json.Linq;
using NativeUsbLib;
using NativeUsbLib.WinApis.UsbIoControl;
using NativeUsbLib.WinApis.UsbApi;
using NativeUsbLib.WinApis.UsbSpec;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using AlneTia;
using driverPackageControlCenter;


namespace BRABENIA
{
    class SystemAnalyzer
    {
        /// <summary>
        /// Mode passed to Analyze. Only AnalyzeAll and AnalyzeAppsOnly build a result; CurrentUser
        /// and Unknown make Analyze return null.
        /// </summary>
        public enum AnalyzeMode
        {
            AnalyzeAll = 0,
            AnalyzeAppsOnly = 1,
            CurrentUser = 2,
            Unknown = 3
        }

        /// <summary>
        /// Progress callback. In AnalyzeAll, percent rises from 5 to 80, and text is a label from
        /// the language section below.
        /// </summary>
        public delegate void ProgressNotifier(int percent, string text);
        /// <summary>
        /// Language section whose keys supply the progress labels, the insert-card message and that
        /// message's window title.
        /// </summary>
        public const string LM_SECTION = "FormMain";
        /// <summary>
        /// Set by Analyze and called by AnalyzeAll and AnalyzeAppsOnly without a null check.
        /// Calling those two directly therefore needs an earlier Analyze call with a non-null
        /// callback.
        /// </summary>
        static private ProgressNotifier __progressNotifier;

        private int nLastError = Marshal.GetLastWin32Error();

        /// <summary>
        /// Bit flags for the dwFlags argument of the FormatMessage import declared below.
        /// </summary>
        private const UInt32 FORMAT_MESSAGE_ALLOCATE_BUFFER = 0x00000100;
        private const UInt32 FORMAT_MESSAGE_IGNORE_INSERTS = 0x00000200;
        private const UInt32 FORMAT_MESSAGE_FROM_SYSTEM = 0x00001000;
        private const UInt32 FORMAT_MESSAGE_ARGUMENT_ARRAY = 0x00002000;
        private const UInt32 FORMAT_MESSAGE_FROM_HMODULE = 0x00000800;
        private const UInt32 FORMAT_MESSAGE_FROM_STRING = 0x00000400;
        [DllImport("kernel32.dll")]
        private static extern uint FormatMessage(uint dwFlags, IntPtr lpSource, uint dwMessageId, uint dwLanguageId, [Out] StringBuilder lpBuffer, uint nSize, IntPtr Arguments);

        public static JObject Analyze(AnalyzeMode analyzeMode, ProgressNotifier progressNotifier)
        {
            JObject result = null;

            // Must be stored before either mode runs, because both report progress only through
            // this static field. A later Analyze call replaces it.
            __progressNotifier = progressNotifier;

            // Only two modes are handled. For any other value, result stays null and no progress
            // is reported.
            switch (analyzeMode)
            {
                case AnalyzeMode.AnalyzeAll:
                    result = AnalyzeAll();
                    break;
                case AnalyzeMode.AnalyzeAppsOnly:
                    result = AnalyzeAppsOnly();
                    break;
            }

            return result;
        }

        public static JObject AnalyzeAll()
        {
            JObject data = new JObject();
            // Start time for the whole run. The difference is written into general.time_elapsed
            // once every section has finished.
            DateTime tsExecution = DateTime.Now;

            // Progress is reported before each step starts, so the callback at 80 arrives while
            // the registry section is still being read, and no 100 is sent here.
            __progressNotifier(5, LanguageManager.T(LM_SECTION, "Progress.General"));
            data["general"] = AnalyzeGeneral();

            __progressNotifier(10, LanguageManager.T(LM_SECTION, "Progress.SysInfo"));
            data["system"] = AnalyzeWmi("Win32_OperatingSystem");

            __progressNotifier(15, LanguageManager.T(LM_SECTION, "Progress.Services"));
            data["services"] = AnalyzeWmi("Win32_Service");

            __progressNotifier(20, LanguageManager.T(LM_SECTION, "Progress.PNP"));
            data["pnp_devices"] = AnalyzeWmi("Win32_PnPEntity");

            __progressNotifier(25, LanguageManager.T(LM_SECTION, "Progress.DeviceDriver"));
            data["signed_drivers"] = AnalyzeWmi("Win32_PnPSignedDriver");

            __progressNotifier(27, LanguageManager.T(LM_SECTION, "Progress.Hotfixes"));
            data["hotfixed"] = AnalyzeWmi("Win32_QuickFixEngineering");

            __progressNotifier(30, LanguageManager.T(LM_SECTION, "Progress.BC"));
            data["base_components"] = AnalyzeBC();

            __progressNotifier(40, LanguageManager.T(LM_SECTION, "Progress.Applications"));
            data["applications"] = AnalyzeInstalledApplicationsReg();

            __progressNotifier(50, LanguageManager.T(LM_SECTION, "Progress.Processes"));
            data["processes"] = AnalyzeWmi("Win32_Process");

            __progressNotifier(60, LanguageManager.T(LM_SECTION, "Progress.USB"));
            data["usb"] = AnalyzeUSB();

            __progressNotifier(70, LanguageManager.T(LM_SECTION, "Progress.PCSC"));
            data["pcsc"] = AnalyzePcSc();

            __progressNotifier(75, LanguageManager.T(LM_SECTION, "Progress.DeviceInfos"));
            data["device_info"] = AnalyzeDeviceInfo();

            __progressNotifier(80, LanguageManager.T(LM_SECTION, "Progress.Registry"));
            data["registry"] = AnalyzeRegistry();

            // This works because AnalyzeGeneral returns a JObject even after an exception. The
            // cast truncates, so 1234.9 ms is stored as 1234.
            data["general"]["time_elapsed"] = (int)(DateTime.Now - tsExecution).TotalMilliseconds;

            return data;
        }

        public static JObject AnalyzeAppsOnly()
        {
            JObject data = new JObject();
            DateTime tsExecution = DateTime.Now;

            // Only general, operating system and applications are gathered, and they use the same
            // percentages AnalyzeAll uses for these steps: 5, 10, then 40.
            __progressNotifier(5, LanguageManager.T(LM_SECTION, "Progress.General"));
            data["general"] = AnalyzeGeneral();

            __progressNotifier(10, LanguageManager.T(LM_SECTION, "Progress.SysInfo"));
            data["system"] = AnalyzeWmi("Win32_OperatingSystem");

            __progressNotifier(40, LanguageManager.T(LM_SECTION, "Progress.Applications"));
            data["applications"] = AnalyzeInstalledApplicationsReg();
            data["general"]["time_elapsed"] = (int)(DateTime.Now - tsExecution).TotalMilliseconds;

            return data;
        }

        public static JObject AnalyzeGeneral()
        {
            JObject data = new JObject();

            // Fields are filled one by one inside a single try. On an exception, the fields
            // already set are kept, the rest are missing, and the error is only logged.
            try
            {
                // Day-month-year with 24-hour time; AnalyzeWmi uses the same pattern for date
                // values.
                data["date"] = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss");
                data["app_version"] = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                data["struct_version"] = 2;
                data["x64"] = Environment.Is64BitOperatingSystem;
                data["is_admin"] = App.IsAdministrator();
                // Stored as 1 or 0, whereas x64 and is_admin are stored as booleans.
                data["remote_session"] = SysInfo.isRemoteSession() ? 1 : 0;
                data["protocol"] = SysInfo.GetWtsSessionData()._protocolType.ToString();
                data["user_name"] = Environment.UserName;

                // 3-digit language code  Language/Sublanguage
                CultureInfo culture = CultureInfo.InstalledUICulture;
                // Values come from the installed UI language rather than the current user's
                // culture, e.g. en and eng for English.
                data["windows_lang_iso_2"] = culture.TwoLetterISOLanguageName;
                data["windows_lang_iso_3"] = culture.ThreeLetterISOLanguageName;
            }
            catch (Exception ex)
            {
                App.Log.Fatal("#Exception in  AnalyzeGeneral()");
                App.Log.Fatal("# err: " + ex.Message);
            }
            return data;
        }

        public static JObject AnalyzeWmi(string wmiObjName)
        {
            DateTime ts = DateTime.Now;
            JObject resultElement = new JObject();
            // The class name is inserted into the WQL query as given. An invalid name makes Get
            // throw, and nothing here or in AnalyzeAll catches it.
            ManagementObjectCollection moc = new ManagementObjectSearcher(String.Format("SELECT * FROM {0}", wmiObjName)).Get();

            int itemCnt = 0;
            // count is taken before the loop. Items are keyed item_0, item_1 and so on, in
            // enumeration order.
            resultElement["count"] = moc.Count;

            foreach (ManagementObject mo in moc)
            {
                JObject item = new JObject();
                foreach (PropertyData p in mo.Properties)
                {
                    // Null properties are still written, as JSON null, so an empty value shows as
                    // null rather than as an absent key.
                    if (p.Value != null)
                    {
                        TypeCode typeCode = Type.GetTypeCode(p.Value.GetType());
                        // Booleans, bytes, 16-bit integers and the unsigned 32-bit and 64-bit
                        // types stay numeric. Char, SByte, Int32 and Int64 jump to default and
                        // become strings, so an Int32 of 4 is stored as "4".
                        switch (typeCode)
                        {
                            case TypeCode.Boolean: item[p.Name] = (Boolean)p.Value; break;
                            case TypeCode.Char: goto default;
                            case TypeCode.SByte: goto default;
                            case TypeCode.Byte: item[p.Name] = (Byte)p.Value; break;
                            case TypeCode.Int16: item[p.Name] = (Int16)p.Value; break;
                            case TypeCode.UInt16: item[p.Name] = (UInt16)p.Value; break;
                            case TypeCode.Int32: goto default;
                            case TypeCode.UInt32: item[p.Name] = (UInt32)p.Value; break;
                            case TypeCode.Int64: goto default;
                            case TypeCode.UInt64: item[p.Name] = (UInt64)p.Value; break;
                            // A DateTime value is written in the same day-first format as
                            // general.date.
                            case TypeCode.DateTime: item[p.Name] = ((DateTime)p.Value).ToString("dd-MM-yyyy HH:mm:ss"); break;
                            case TypeCode.String: item[p.Name] = (String)p.Value; break;
                            default:
                                // String and DateTime arrays are joined with a trailing separator:
                                // {"a","b"} becomes "a, b, ", and an empty array becomes an empty
                                // string.
                                if( p.Value.GetType() == typeof(String[]) )
                                {
                                    String values = "";
                                    foreach( string value in (p.Value as String[]) )
                                    {
                                        values += value;
                                        values += ", ";
                                    }
                                    item[p.Name] = values;
                                } else if (p.Value.GetType() == typeof(DateTime[]))
                                {
                                    String values = "";

                                    foreach (DateTime value in (p.Value as DateTime[]))
                                    {
                                        values += value.ToString("dd-MM-yyyy HH:mm:ss");
                                        values += ", ";
                                    }
                                    item[p.Name] = values;
                                } else {
                                    // Every other type, including arrays of other element types,
                                    // is stored as its ToString text.
                                    item[p.Name] = p.Value.ToString();
                                }
                                break;
                        }
                    }
                    else
                    {
                        item[p.Name] = null;
                    }
                }

                resultElement[string.Format("item_{0}", itemCnt++)] = item;
            }

            resultElement["time_elapsed"] = (int)(DateTime.Now - ts).TotalMilliseconds;

            return resultElement;
        }

        public static JObject AnalyzeInstalledApplicationsReg()
        {
            JObject data = new JObject();
            // On a 64-bit OS the 32-bit and 64-bit registry views hold separate Uninstall lists,
            // so both are read, as i32 and x64; a 32-bit OS gives i32 only. Current-user entries
            // go under cu in both cases.
            if (Environment.Is64BitOperatingSystem)
            {
                data["i32"] = AnalyzeInstalledApplicationsRegEx(AppInstallLocation.LocalMachine32);
                data["x64"] = AnalyzeInstalledApplicationsRegEx(AppInstallLocation.LocalMachine64);
            }
            else
            {
                data["i32"] = AnalyzeInstalledApplicationsRegEx(AppInstallLocation.LocalMachine32);
            }

            data["cu"] = AnalyzeInstalledApplicationsRegEx(AppInstallLocation.CurrentUser);

            return data;
        }

        /// <summary>
        /// Selects the registry root and view that AnalyzeInstalledApplicationsRegEx reads; Unknown
        /// maps to none.
        /// </summary>
        public enum AppInstallLocation
        {
            LocalMachine32 = 0,
            LocalMachine64 = 1,
            CurrentUser = 2,
            Unknown = 3
        }

        public static JObject AnalyzeInstalledApplicationsRegEx(AppInstallLocation installLocation)
        {
            DateTime ts = DateTime.Now;
            JObject data = new JObject();

            int itemCnt = 0;

            RegistryKey rk = null;
            // Unknown leaves rk null, so the OpenSubKey call below would throw.
            // AnalyzeInstalledApplicationsReg passes only the other three values.
            switch (installLocation)
            {
                case AppInstallLocation.CurrentUser:
                    rk = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32);
                    break;
                case AppInstallLocation.LocalMachine32:
                    // The Registry32 view of HKLM is the 32-bit software view, WOW6432Node on
                    // 64-bit Windows; Registry64 is the native view.
                    rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                    break;
                case AppInstallLocation.LocalMachine64:
                    rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                    break;
            }
            string subkey_name = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
            using (RegistryKey key = rk.OpenSubKey(subkey_name))
            {
                // A missing Uninstall key gives count 0 and no app entries. The jump skips the
                // loop but still records time_elapsed.
                if (key == null)
                {
                    data["count"] = 0;

                    goto __end__;
                }

                // count is the number of subkeys. The app_N entries are numbered in the order the
                // subkeys are read.
                data["count"] = key.GetSubKeyNames().Length;

                foreach (string appKeyName in key.GetSubKeyNames())
                {
                    using (RegistryKey appKey = key.OpenSubKey(appKeyName))
                    {
                        JObject app = new JObject();

                        // The uuid is the last segment of the key's full name, e.g. a key ending
                        // in Uninstall\Example gives Example.
                        string[] sp = appKey.Name.Split('\\');
                        app["uuid"] = sp[sp.Length - 1];

                        // Each of the four values is added only when present, so an app object may
                        // carry nothing but its uuid.
                        if (appKey.GetValue("DisplayName") != null)
                            app["display_name"] = appKey.GetValue("DisplayName").ToString();

                        if (appKey.GetValue("DisplayVersion") != null)
                        {
                            app["display_version"] = appKey.GetValue("DisplayVersion").ToString();
                        }

                        if (appKey.GetValue("InstallDate") != null)
                            app["install_date"] = appKey.GetValue("InstallDate").ToString();

                        if (appKey.GetValue("Publisher") != null)
                            app["publisher"] = appKey.GetValue("Publisher").ToString();

                        data[string.Format("app_{0}", itemCnt++)] = app;
                    }
                }
            }

            __end__:

            data["time_elapsed"] = (int)(DateTime.Now - ts).TotalMilliseconds;

            return data;
        }

        /// <summary>
        /// Folder shared by the helper data files and the dm_*.json device files; AnalyzePcSc
        /// creates it if needed.
        /// </summary>
        public static string GetLogDir()
        {
            return ParameterManager.DriverPackageUmdfLogDir;
        }

        private static string _exeDir = null;

        /// <summary>
        /// A folder of this run's own under the temp folder, with a name drawn at random on the
        /// first call; FormMain.ExeExtract makes it, so the helpers started from it are the ones
        /// this run wrote there.
        /// </summary>
        public static string GetExeDir()
        {
            if (_exeDir == null)
                _exeDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            return _exeDir;
        }

        /// <summary>
        /// Builds the path of the data file written by the helper of the given bitness, e.g. log
        /// folder C:\Logs with x64 true gives C:\Logs\winscard64.dat.
        /// </summary>
        private static string GetDataFileName(bool x64)
        {
            string logDir = GetLogDir();

            string path = "";
            if (x64)
            {
                path = logDir + @"\winscard64.dat";
            }
            else
            {
                path = logDir + @"\winscard32.dat";
            }

            return path;
        }

        /// <summary>
        /// Runs the helper with the data file path as its single quoted argument and waits up to 60
        /// seconds. On timeout the process is left running and the method returns. Any failure,
        /// such as a missing exe, is swallowed, so the data file is simply absent.
        /// </summary>
        private static void StartProcessAndWait(String exeFile, String logFile)
        {
            ProcessStartInfo processStartInfo = new ProcessStartInfo();
            try
            {
                processStartInfo.FileName = exeFile;
                processStartInfo.Arguments = string.Format("\"{0}\"",logFile);

                var process = Process.Start(processStartInfo);

                process.WaitForExit(60000); // 60s Wartezeit

            }
            catch (Exception ) { }
        }

        /// <summary>
        /// Reads the helper output, one process per line as pid,exe, into item_N objects, with both
        /// fields kept as strings. A missing file makes ReadAllLines throw to the caller, a line
        /// without a comma throws on s[1], and text after a second comma is dropped.
        /// </summary>
        private static JObject ReadDataFile(String fileName)
        {
            JObject data = new JObject();

            string[] dataLines = File.ReadAllLines(fileName);
            // An empty file gives count 0 and no items.
            if (dataLines == null || dataLines.Length == 0)
            {
                data["count"] = 0;
            }
            else
            {
                data["count"] = dataLines.Length;

                for (int i = 0; i < dataLines.Length; i++)
                {
                    JObject process = new JObject();
                    String line = dataLines[i];

                    var key = string.Format("item_{0}", i);

                    var s = line.Split(',');

                    process["pid"] = s[0];
                    process["process_exe"] = s[1];

                    data[key] = process;
                }
            }

            return data;
        }

        /// <summary>
        /// Opens a user-scope context, tries one connect with the given share mode and protocol,
        /// and returns the last error the card wrapper recorded, where 0 means the connect
        /// succeeded. Exceptions from Connect are ignored because the status field is read
        /// afterwards. If reading that field throws, UInt32.MaxValue is returned; if the cleanup
        /// throws, the value already read is returned.
        /// </summary>
        public static UInt32 AnalyzeReaderTryConnectMode( String readerName, Scard.SHARE connectionMode, Scard.PROTOCOL protocol)
        {
            UInt32 lastErrorStatus = UInt32.MaxValue;

            Scard.CardNative scard = new Scard.CardNative();
            scard.EstablishContext(Scard.SCOPE.User);

            try
            {
                scard.Connect(readerName,
                    connectionMode,
                    protocol);
            }
            catch (Exception ) { }
            finally
            {
                try
                {
                    lastErrorStatus = (UInt32)scard.m_nLastError;
                    // Leave ends the connection without resetting or powering down the card, so a
                    // probe leaves the card as it found it.
                    scard.Disconnect(Scard.DISCONNECT.Leave);
                    scard.ReleaseContext();
                }
                catch (Exception) { }
            }

            return lastErrorStatus;
        }

        /// <summary>
        /// Tries direct access first, then shared access with the default protocol, and stops at
        /// the first success. status ends as the code of the last attempt. For example, if direct
        /// fails and shared succeeds, the result is "shared" with status 0; if both fail, it is
        /// "none" with the shared attempt's error.
        /// </summary>
        public static String AnalyzeReaderConnectionMode(String readerName, ref UInt32 status)
        {
            String connectionMode = "unknown";
            status = UInt32.MaxValue;

            if ((status = AnalyzeReaderTryConnectMode(readerName, Scard.SHARE.Direct, Scard.PROTOCOL.Undefined)) == 0)
            {
                connectionMode = "direct";
            }
            else if ((status = AnalyzeReaderTryConnectMode(readerName, Scard.SHARE.Shared, Scard.PROTOCOL.Default)) == 0)
            {
                connectionMode = "shared";
            }
            else
            {
                connectionMode = "none";
            }

            return connectionMode;
        }

        public static JObject AnalyzePcSc()
        {
            DateTime ts = DateTime.Now;

            JObject data = new JObject();
            JObject readersElement = new JObject();
            JObject winscardElement = new JObject();

            // One system-scope context serves the reader listing and the ATR reads; each probe
            // opens and releases its own context.
            Scard.CardNative scard = new Scard.CardNative();
            UInt32 readerCount = 0;
            int readerIndex = 0;

            try
            {
                scard.EstablishContext(Scard.SCOPE.System);

                String[] readerNames = scard.ListReaders();

                // A null reader list leaves count at 0 and no reader entries.
                if (readerNames != null)
                    readerCount = (uint)readerNames.Length;

                readersElement["count"] = readerCount;

                if (readerNames != null)
                {
                    foreach (String readerName in readerNames)
                    {
                        // First pass: for each reader whose upper-cased name contains the fixed
                        // marker and that returns no ATR, a modal box naming the reader asks for a
                        // card. The call blocks until OK is pressed, so a card can be inserted
                        // before the second pass reads the ATRs.
                        if (readerName.ToUpper().Contains("DALTAVIK") && scard.GetATR(readerName) == null)
                        {
                            System.Windows.Forms.MessageBox.Show(LanguageManager.T(LM_SECTION, "Message.InsertCard").Replace("{READER_NAME}", readerName),
                                        LanguageManager.T(LM_SECTION, "WinTitleNoAdmin").Replace("{VERSION}", Assembly.GetExecutingAssembly().GetName().Version.ToString()),
                                        MessageBoxButtons.OK,
                                        MessageBoxIcon.Asterisk
                                    );
                        }
                    }

                    foreach (String readerName in readerNames)
                    {
                        JObject reader = new JObject();
                        uint lastErrorStatus = 0;

                        reader["reader_name"] = readerName;

                        // The ATR is read again here, so a card inserted after the prompt is seen.
                        // It is stored as hex text and left out when null.
                        byte[] atr = scard.GetATR(readerName);
                        if (atr != null)
                            reader["atr"] = atr != null ? MemBlock.ToHexString(atr) : null;

                        // Each reader is probed through separate contexts while this method's own
                        // context stays open.
                        reader["max_connection_mode"] = AnalyzeReaderConnectionMode(readerName, ref lastErrorStatus);
                        reader["last_status"] = lastErrorStatus;
                        // The status code is passed to Win32Exception to get the system message
                        // text for that code. UInt32.MaxValue becomes -1 after the cast.
                        reader["last_status_desc"] = new Win32Exception((int)lastErrorStatus).Message;

                        readersElement[String.Format("reader_{0}", readerIndex++)] = reader;
                    }
                }

                data["readers"] = readersElement;

                // The helper stage has its own catch, so a failure here keeps the reader data
                // already collected.
                try
                {
                    // create log dir
                    bool x64 = Environment.Is64BitOperatingSystem;
                    try
                    {
                        // Errors creating the folder are ignored; a missing folder later shows up
                        // as missing data files.
                        Directory.CreateDirectory(GetLogDir());
                    }
                    catch (Exception) { }

                    string logFile32 = GetDataFileName(false);
                    string logFile64 = GetDataFileName(true);

                    string exeName32 = GetExeDir() + @"\WinScardHelper32.exe";
                    string exeName64 = GetExeDir() + @"\WinScardHelper64.exe";

                    // Old data files are deleted first, so a helper that fails to run cannot leave
                    // a previous run's results to be read.
                    try
                    {
                        if (File.Exists(logFile32)) File.Delete(logFile32);
                        if (x64) if (File.Exists(logFile64)) File.Delete(logFile64);
                    }
                    catch (Exception) { }

                    // Each helper is waited for before its file is read. The 64-bit helper runs
                    // only on a 64-bit OS.
                    StartProcessAndWait(exeName32, logFile32);
                    if (x64) StartProcessAndWait(exeName64, logFile64);

                    // ReadDataFile throws for a missing file. That lands in the enclosing catch
                    // and stops here, so winscard may end up holding only i32 or nothing.
                    winscardElement["i32"] = ReadDataFile(logFile32);
                    winscardElement["x64"] = ReadDataFile(logFile64);
                }
                catch (Exception) { }
            }
            catch (Exception) { }
            finally
            {
                // Cleanup runs on every path, including when EstablishContext itself threw.
                scard.Disconnect(Scard.DISCONNECT.Reset);
                scard.ReleaseContext();
            }

            // readers is written again here, so it is present even when an exception came before
            // its assignment inside the try.
            data["winscard"] = winscardElement;
            data["readers"] = readersElement;
            data["time_elapsed"] = (int)(DateTime.Now - ts).TotalMilliseconds;

            return data;
        }

        public static JObject AnalyzeUSB()
        {
            DateTime ts = DateTime.Now;
            UsbBus usbBus = new UsbBus();
            JObject data = new JObject();
            JObject controllersElement = new JObject();
            int ctrlIndex = 0;

            // The bus is refreshed before the controller list and count are read.
            usbBus.Refresh();

            controllersElement["count"] = usbBus.Controller.Count;

            foreach (var controller in usbBus.Controller)
            {
                controllersElement[String.Format("controller_{0}", ctrlIndex++)] = EnumController(controller);
            }

            data["controllers"] = controllersElement;
            data["time_elapsed"] = (int)(DateTime.Now - ts).TotalMilliseconds;

            return data;
        }

        /// <summary>
        /// Writes a controller's identity fields and one hub_N entry per hub. A null controller
        /// yields an empty object and a console line.
        /// </summary>
        static private JObject EnumController(UsbController controller)
        {
            JObject outElement = new JObject();

            if (controller != null)
            {
                outElement["name"] = controller.DeviceDescription;
                outElement["device_path"] = controller.DevicePath;
                outElement["driver_key"] = controller.DriverKey;
                outElement["adapter_number"] = controller.AdapterNumber;

                JObject hubs = new JObject();
                hubs["count"] = controller.Hubs.Count;

                int hubIndex = 0;

                foreach (var hub in controller.Hubs)
                {
                    hubs[string.Format("hub_{0}", hubIndex++)] = EnumHub(hub);
                }

                outElement["hubs"] = hubs;
            }
            else
            {
                Console.WriteLine("Controller  = null");
            }

            return outElement;
        }

        static private JObject EnumHub(UsbHub hub)
        {
            JObject outElement = new JObject();

            if (hub != null)
            {
                outElement["root_hub"] = hub.IsRootHub;
                outElement["device_description"] = hub.DeviceDescription;
                outElement["device_path"] = hub.DevicePath;
                outElement["adapter_number"] = hub.AdapterNumber;
                outElement["is_bus_powered"] = hub.IsBusPowered;
                outElement["is_connected"] = hub.IsConnected;
                outElement["manufacturer"] = hub.Manufacturer;
                outElement["name"] = hub.Name;
                outElement["port_count"] = hub.PortCount;
                outElement["speed"] = hub.Speed.ToString();
                // The hub descriptor fields are read through NodeInformation.HubInformation.
                outElement["descriptor_type"] = hub.NodeInformation.HubInformation.HubDescriptor.DescriptorType.ToString();
                // Doubles the raw field, which the USB spec counts in 2 ms units, so a value of 50
                // is stored as 100.
                outElement["power_on_to_power_good"] = hub.NodeInformation.HubInformation.HubDescriptor.PowerOnToPowerGood * 2;
                // Also the raw descriptor field times two, e.g. 50 is stored as 100.
                outElement["max_power"] = hub.NodeInformation.HubInformation.HubDescriptor.HubControlCurrent * 2;
                outElement["usb_ex_caps"] = hub.UsbHubCapabilitiesEx.CapabilityFlags.ToString();

                var childDevices = new JObject();
                int childIndex = 0;

                childDevices["count"] = hub.ChildDevices.Count;

                // Each child goes to GetDevice, which calls back into EnumHub for child hubs, so
                // every hub below this one is nested recursively.
                foreach (var child in hub.ChildDevices)
                {
                    childDevices[string.Format("device_{0}", childIndex++)] = GetDevice(child);
                }
                outElement["devices"] = childDevices;
            }
            else
            {
                Console.WriteLine("\tHub = null");
            }

            return outElement;
        }

        static private JObject GetDevice(Device device)
        {
            JObject outElement = new JObject();

            if (device != null)
            {
                // A child hub is recorded only as a nested hub object, without the device fields
                // in the else branch.
                if (device is UsbHub)
                {
                    outElement["is_usb_hub"] = true;
                    outElement["hub"] = EnumHub((UsbHub)device);
                }
                else
                {
                    outElement["is_usb_hub"] = false;
                    outElement["adapter_number"] = device.AdapterNumber;
                    outElement["is_connected"] = device.IsConnected;
                    outElement["device_path"] = device.DevicePath;
                    outElement["manufacturer"] = device.Manufacturer;
                    outElement["device_description"] = device.DeviceDescription;

                    outElement["product"] = device.Product;
                    outElement["device_status"] = device.Status.ToString();
                    outElement["speed"] = device.Speed.ToString();
                    outElement["usb_device_path"] = device.UsbDevicePath.ToString();
                    outElement["driver_key"] = device.DriverKey;
                    outElement["instance_id"] = device.InstanceId;
                    outElement["friendly_name"] = device.FriendlyName;

                    if (device.DeviceDescriptor != null)
                    {
                        // IDs are written as lower-case hex without padding or prefix, e.g. 0x0A5C
                        // becomes a5c.
                        outElement["vid"] = device.DeviceDescriptor.idVendor.ToString("x");
                        outElement["pid"] = device.DeviceDescriptor.idProduct.ToString("x");
                    }
                    outElement["serial"] = device.SerialNumber;

                    var configDescriptor = new JObject();
                    if (device.ConfigurationDescriptors != null)
                    {
                        if (device.ConfigurationDescriptors.Count > 0)
                        {
                            // The device's max_power comes from its first configuration. MaxPower
                            // counts 2 mA units under the USB spec, so 50 becomes 100.
                            outElement["max_power"] = device.ConfigurationDescriptors[0].MaxPower * 2;
                        }

                        // When there is no descriptor list, config_descriptors is still written as
                        // an empty object and max_power is absent.
                        configDescriptor["count"] = device.ConfigurationDescriptors.Count;
                        for (int conf = 0; conf < device.ConfigurationDescriptors.Count; conf++)
                        {
                            JObject cd = new JObject();
                            UsbConfigurationDescriptor descriptor = device.ConfigurationDescriptors[conf];

                            cd["descriptor_type"] = descriptor.bDescriptorType.ToString();
                            cd["max_power"] = descriptor.MaxPower * 2;

                            configDescriptor[string.Format("config_descriptor_{0}", conf)] = cd;
                        }
                    }
                    outElement["config_descriptors"] = configDescriptor;
                }
            }
            else
            {
                Console.WriteLine("Device = null");
            }

            return outElement;
        }

        static private JObject AnalyzeBC()
        {
            JObject data = new JObject();

            // Both parts arrive already built as JSON from the reader manager.
            data["readers"] = AlneTia.BCReaderManager.GetReaderDataJson();
            data["system"] = AlneTia.BCReaderManager.GetSystemDataJson();


            return data;
        }

        static private JObject AnalyzeDeviceInfo()
        {
            JObject data = new JObject();

            String deviceInfoLogDir = SystemAnalyzer.GetLogDir();
            int count = 0;

            try
            {
                // Only dm_*.json files directly in the log folder are read. The sequence is
                // enumerated twice, once by Count and once by the loop.
                var dirs = Directory.EnumerateFiles(deviceInfoLogDir, "dm_*.json", SearchOption.TopDirectoryOnly);

                data["count"] = dirs.Count();

                foreach (var file in dirs)
                {
                    int devIndex = count++;
                    // Each file must hold a JSON object. A read or parse error ends the loop, and
                    // the entries already added are kept while count still shows the file total.
                    data[string.Format("dev_{0}", devIndex)] = JObject.Parse(File.ReadAllText(file));
                }
            }
            catch (Exception ex)
            {
                // A missing log folder lands here before count is set, which leaves an empty
                // object.
                Console.WriteLine(ex.Message);
            }

            return data;
        }

        static private JObject AnalyzeRegistry()
        {
            JObject retVal = new JObject();

            // The four trees are read in order under one try, so an exception in one keeps the
            // trees already read and skips the rest. Each key is the full registry path that was
            // read.
            try
            {
                retVal[@"HKEY_LOCAL_MACHINE\Software\Microsoft\Cryptography\Calais"] = AnalyzeRegistryCalais();
                retVal[@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\DeviceInstall"] = AnalyzeRegistryDeviceInstall();
                retVal[@"HKEY_CURRENT_USER\Software\DALTAVIK SCT"] = AnalyzeRegistryUserBrabenia();
                retVal[@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"] = AnalyzeRegistryDotNetFrameWorks();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }

            return retVal;
        }

        static private JObject AnalyzeRegistryUserBrabenia()
        {
            return ProcessRegistryHive(RegistryHive.CurrentUser, @"SOFTWARE\DALTAVIK SCT");
        }

        static private JObject AnalyzeRegistryDotNetFrameWorks()
        {
            return ProcessRegistryHive(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full");
        }

        static private JObject AnalyzeRegistryDeviceInstall()
        {
            return ProcessRegistryHive(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\DeviceInstall");
        }

        static private JObject AnalyzeRegistryCalais()
        {
            return ProcessRegistryHive(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Cryptography\Calais");
        }

        /// <summary>
        /// Copies a key's values as strings, its subkeys by recursion and its access rules into
        /// values, sub_keys and acl. The 64-bit view is always used, so on 64-bit Windows the
        /// native keys are read rather than WOW6432Node. A missing key gives an empty object, while
        /// a key that cannot be opened for reading throws to the caller.
        /// </summary>
        static private JObject ProcessRegistryHive(RegistryHive regHive, String regPath)
        {
            JObject retVal = new JObject();

            using (RegistryKey regSource = RegistryKey.OpenBaseKey(regHive, RegistryView.Registry64).OpenSubKey(regPath))
            {
                if (regSource != null)
                {
                    JObject values = new JObject();
                    foreach (String valueName in regSource.GetValueNames())
                    {
                        object value = regSource.GetValue(valueName);
                        // string.Format turns a null value into an empty string and any other
                        // value into its ToString text, e.g. a DWORD of 1 becomes "1".
                        values[valueName] = string.Format("{0}", value);
                    }

                    JObject subKeys = new JObject();
                    foreach (String s in regSource.GetSubKeyNames())
                    {
                        // Each subkey is opened afresh from the hive root with the extended path
                        // rather than from regSource.
                        subKeys[s] = ProcessRegistryHive(regHive, regPath + @"\" + s);
                    }

                    JObject acl = new JObject();
                    // Both explicit and inherited rules are listed, with identities translated to
                    // account names. Entries are keyed by account name, so a second rule for the
                    // same account replaces the first.
                    foreach (RegistryAccessRule rule in regSource.GetAccessControl().GetAccessRules(true, true, typeof(NTAccount)))
                    {
                        JObject ruleElement = new JObject();
                        ruleElement["indent"] = rule.IdentityReference.ToString();
                        ruleElement["access_control_type"] = rule.AccessControlType.ToString();
                        ruleElement["registry_right"] = rule.RegistryRights.ToString();
                        ruleElement["inheritance_flag"] = rule.InheritanceFlags.ToString();
                        ruleElement["propagation_flags"] = rule.PropagationFlags.ToString();
                        ruleElement["is_inherited"] = rule.IsInherited.ToString();
                        acl[rule.IdentityReference.ToString()] = ruleElement;
                    }

                    retVal["values"] = values;
                    retVal["sub_keys"] = subKeys;
                    retVal["acl"] = acl;
                }
            }

            return retVal;
        }
    }
}
