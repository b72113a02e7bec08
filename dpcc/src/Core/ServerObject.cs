/*
 * Represents one downloadable item described by the update server's JSON, either an application
 * setup or a reader firmware image, and tracks it from download to install. The constructor reads
 * the JSON token and then checks whether a matching file is already in the download folder.
 * StartDownload hands the work to a new thread, where a WebClient fetches the file asynchronously;
 * the completion handler then checks the SHA-256 hash and sets the status. The progress delegate
 * is shared state: each StartDownload call adds to it, and it is cleared after the final callback
 * with percentage 0. Installed versions and open commands come from registry strings of the form
 * hive\path?value.
 */
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using BRABENIA;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;

namespace driverPackageControlCenter.Core
{
    /// <summary>
    /// UmdfUpdateServerManager.GetServerObject caches one instance per type and id, so every caller
    /// shares this object's status, file and subscriber list.
    /// </summary>
    public class ServerObject
    {
        /// <summary>
        /// Key looked up in the title and description maps when the active language has no entry.
        /// </summary>
        public const string TAG_DEFAULT = "default";

        public enum ObjectType
        {
            Application,
            ReaderFirmware,
            Unknown
        }

        public enum AppType
        {
            AppTypeSystem = 0,
            AppTypeExternal = 1,
            AppTypeUnknown = -1
        }

        /// <summary>
        /// Only NotDownloaded lets StartDownload begin a transfer. Downloading only adds a
        /// subscriber, and every other value ends with an immediate callback.
        /// </summary>
        public enum ObjectStatus
        {
            NotDownloaded,
            Downloading,
            Downloaded,
            Installing,
            Installed,
            Error,
            Unknown,
        }

        /// <summary>
        /// While transferring, this is called with the WebClient percentage from 0 to 100. It is
        /// called once more with 0 at the end or when no transfer is needed, so receivers read
        /// Status to learn the outcome.
        /// </summary>
        public delegate void OnDownloadProgress(
            ServerObject serverObj,
            int percentage);

        /// <summary>
        /// Key of this object inside the JSON application or reader section; together with
        /// _objectType it is what IsObject matches on.
        /// </summary>
        public string _id;
        public BRABENIA.Version _versionOnServer;
        /// <summary>
        /// Driver package version range, read from dpVersionMin and dpVersionMax.
        /// </summary>
        public BRABENIA.Version _dpVersionMin;
        public BRABENIA.Version _dpVersionMax;

        /// <summary>
        /// Maps a language ID to title text. It is filled only for applications; GetTitleText
        /// describes the fallback order.
        /// </summary>
        public Dictionary<string, string> _titelDirectory;
        public Dictionary<String, String> _descriptionDirectory;

        public string _url;
        public string _urlHelp;
        /// <summary>
        /// Expected SHA-256 of the file, parsed from the JSON hash string. The completion handler,
        /// IsAlreadyDownloaded and StartInstallApplication all compare a fresh hash against it.
        /// </summary>
        public MemBlock _hash;
        /// <summary>
        /// Read from filesize. A missing field makes the cast throw, which ends parsing at this
        /// point in the constructor.
        /// </summary>
        public uint _fileSize;

        public AppType _type = AppType.AppTypeUnknown;
        public string _urlIcon;
        public string _uid;

        /// <summary>
        /// Registry strings such as HKEY_LOCAL_MACHINE\path?value. For the check key, only the path
        /// part is used and it must hold a VERSION value; for the open key, the part after the
        /// question mark names the value that holds the command.
        /// </summary>
        public string _regKeyCheckInstalled;
        public string _regKeyOpenApp;

        public int _listIdx = -1;

        public ObjectStatus _objectStatus;

        /// <summary>
        /// Multicast subscribers, combined by StartDownload and cleared with the final callback,
        /// so each download round starts with no subscribers.
        /// </summary>
        public event OnDownloadProgress _downloadProgress;
        /// <summary>
        /// Lives for one transfer only: StartDownloadInt creates it, and the completion handler
        /// disposes it and sets it back to null.
        /// </summary>
        public WebClient _webClient;

        /// <summary>
        /// Only read here, by StartInstallFirmware; nothing in this class assigns it.
        /// </summary>
        public ReaderData _readerData;
        public object _ctx;

        /// <summary>
        /// Result of splitting a registry string into hive, subkey path and, after a question mark,
        /// the value name.
        /// </summary>
        public class RegKeyDataObject
        {
            public string _originalRegKey;
            public RegistryHive _regHive;
            public string _regPath;
            public string _regKey;
        }

        /// <summary>
        /// Created for every object, although only firmware objects use it, in
        /// StartInstallFirmware.
        /// </summary>
        public ReaderFirmwareUpdate _readerFirmwareUpdate = new ReaderFirmwareUpdate();

        /// <summary>
        /// The name depends only on type and id. For example, application id abc gives app_abc.exe
        /// and firmware id x1 gives ct_x1.brabenia, so a newer server version of the same id
        /// overwrites the older file.
        /// </summary>
        public string LocalFileName
        {
            get =>
            $"{AppIdString}_{_id}.{LocalFileNameExtension}";
        }

        public string LocalFileNameExtension
        {
            get
            {
                string s = "";
                switch (_objectType)
                {
                    case ObjectType.Application:
                        s = "exe";
                        break;
                    case ObjectType.ReaderFirmware:
                        s = "brabenia";
                        break;
                    default:
                        s = "unknown";
                        break;
                }

                return s;
            }
        }

        public string LocalFilePath
        {
            get => $"{DownloadFolder}\\{LocalFileName}";
        }

        /// <summary>
        /// Static, so every object shares the single folder that ParameterManager supplies.
        /// </summary>
        public static string DownloadFolder
        {
            get =>
            ParameterManager.DriverPackageDownloadDir;
        }

        public string AppIdString
        {
            get
            {
                string s = "";
                switch (_objectType)
                {
                    case ObjectType.Application:
                        s = "app";
                        break;
                    case ObjectType.ReaderFirmware:
                        s = "ct";
                        break;
                    default:
                        s = "unknown";
                        break;
                }

                return s;
            }
        }

        /// <summary>
        /// Selects the prefix and extension used in the file name. The constructor sets it before
        /// IsAlreadyDownloaded computes the path.
        /// </summary>
        public ObjectType _objectType = ObjectType.Unknown;

        public ObjectStatus Status => _objectStatus;

        /// <summary>
        /// All fields are parsed inside one try block, so the first missing or malformed field
        /// stops parsing and leaves every later field at its default. Afterwards only a null
        /// _versionOnServer is repaired. Application-only fields are read just for
        /// ObjectType.Application.
        /// </summary>
        public ServerObject(
            ObjectType objectType,
            string id,
            JToken jsonToken)
        {
            try
            {
                // setup common properties
                _objectStatus = ObjectStatus.NotDownloaded;
                _objectType = objectType;
                _id = id;
                _versionOnServer = new BRABENIA.Version((string)jsonToken["version"]);
                _dpVersionMin = new BRABENIA.Version((string)jsonToken["dpVersionMin"]);
                _dpVersionMax = new BRABENIA.Version((string)jsonToken["dpVersionMax"]);
                _url = (string)jsonToken["url"];
                _urlHelp = (string)jsonToken["info"];
                _hash = new MemBlock((string)jsonToken["hash"]);
                _fileSize = (UInt32)jsonToken["filesize"];

                // app special properties
                if (objectType == ObjectType.Application)
                {
                    // The JSON integer is cast straight to AppType, so a number other than 0, 1 or
                    // -1 gives an unnamed enum value rather than AppTypeUnknown.
                    _type = (AppType)(int)jsonToken["type"];
                    _urlIcon = (string)jsonToken["icon"];
                    _uid = (string)jsonToken["uid"];
                    _regKeyCheckInstalled = (string)jsonToken["check"];
                    _regKeyOpenApp = (string)jsonToken["open"];
                    // Both maps are created before their nested try blocks, so an absent or
                    // malformed title or description leaves an empty map rather than null.
                    _titelDirectory = new Dictionary<string, string>();
                    _descriptionDirectory = new Dictionary<string, string>();
                    // Each map is read in its own try, so a bad title section still lets
                    // descriptions load. Entries added before a failure are kept, and a duplicate
                    // language key makes Add throw, which drops the rest of that map.
                    try
                    {
                        JToken jTokenTitle = jsonToken["title"];
                        if (jTokenTitle != null)
                        {
                            // Each child is a property named by language ID; a title object with
                            // keys en and default yields two entries.
                            foreach (var item in jTokenTitle)
                            {
                                var prop = (JProperty)item;
                                _titelDirectory.Add(prop.Name, (string)prop.Value);
                            }
                        }
                    }
                    catch { }

                    try
                    {
                        JToken jTokenDescription = jsonToken["description"];
                        if (jTokenDescription != null)
                        {
                            foreach (var item in jTokenDescription)
                            {
                                var prop = (JProperty)item;
                                _descriptionDirectory.Add(prop.Name, (string)prop.Value);
                            }
                        }
                    }
                    catch { }
                }
            }
            catch (Exception)
            {
                // _versionOnServer is still null only when the version field itself failed; this
                // gives callers a non-null Version in every case.
                if (_versionOnServer == null)
                {
                    _versionOnServer = new BRABENIA.Version();
                }
            }

            // This runs even after a parse failure. An exception from hashing the file is not
            // caught here, so it reaches the caller.
            IsAlreadyDownloaded();
        }

        // language support functions

        public string GetTitleText()
        {
            // Lookup order is the active language, then default, then the literal ??. A missing
            // key or a null map throws and moves to the next step, so the initial ? is never
            // returned.
            string s = "?";
            try
            {
                s = _titelDirectory[ParameterManager.ActiveLanguageID];
            }
            catch (System.Exception)
            {
                try
                {
                    s = _titelDirectory[TAG_DEFAULT];
                }
                catch (System.Exception)
                {
                    s = "??";
                }
            }

            return s;
        }

        /// <summary>
        /// Same fallback chain as GetTitleText, applied to the description map.
        /// </summary>
        public string GetDescText()
        {
            string s = "?";
            try
            {
                s = _descriptionDirectory[ParameterManager.ActiveLanguageID];
            }
            catch (System.Exception)
            {
                try
                {
                    s = _descriptionDirectory[TAG_DEFAULT];
                }
                catch (System.Exception)
                {
                    s = "??";
                }
            }

            return s;
        }

        /// <summary>
        /// Matches on type and id only; two server versions of the same id count as the same
        /// object.
        /// </summary>
        public bool IsObject(
            ObjectType objectType,
            string id)
        {
            return (objectType == _objectType && id == _id);
        }

        /// <summary>
        /// The callback is subscribed before the status is checked, so a transfer already running
        /// will report to it too. Every status other than NotDownloaded or Downloading, including
        /// Error, gets an immediate 0 callback and clears all subscribers, so an object in Error is
        /// not downloaded again here.
        /// </summary>
        public void StartDownload(
            OnDownloadProgress downloadProgress)
        {
            _downloadProgress += downloadProgress;
            switch (_objectStatus)
            {
                case ObjectStatus.NotDownloaded:
                    // The thread only creates the WebClient and queues the asynchronous transfer,
                    // then ends. Progress and completion arrive through the two event handlers
                    // below. The status is Downloading at once, so a second call only subscribes.
                    _objectStatus = ObjectStatus.Downloading;
                    Thread thd = new Thread(() =>
                    {
                        StartDownloadInt();
                    });
                    thd.Start();
                    break;
                case ObjectStatus.Downloading:
                    break;
                case ObjectStatus.Downloaded:
                case ObjectStatus.Installing:
                case ObjectStatus.Installed:
                case ObjectStatus.Error:
                default:
                    // This is the same final 0 callback that the completion handler sends, so
                    // subscribers handle both cases alike by reading Status.
                    _downloadProgress?.Invoke(this, 0);
                    _downloadProgress = null;
                    break;
            }
        }

        // startfunction
        public void StartDownloadInt()
        {
            // StartDownload has set the status to Downloading, so a quick completion is not
            // overwritten here. If creating the folder, parsing the URI or starting the transfer
            // throws, the status becomes Error and the message is shown in a message box; the
            // subscribers get the final 0 callback.
            try
            {
                // create drv directory
                Directory.CreateDirectory(DownloadFolder);

                _webClient = new WebClient();
                _webClient.DownloadProgressChanged +=
                    new DownloadProgressChangedEventHandler(WebClient_DownloadProgressChanged);
                _webClient.DownloadFileCompleted +=
                    new AsyncCompletedEventHandler(WebClient_AsyncCompletedEventHandler);
                // The target is LocalFilePath, so an earlier copy with the same type and id is
                // replaced.
                _webClient.DownloadFileAsync(new Uri(_url), LocalFilePath);
            }
            catch (Exception ex)
            {
                _objectStatus = ObjectStatus.Error;
                MessageBox.Show(ex.Message);
                Interlocked.Exchange(ref _downloadProgress, null)?.Invoke(this, 0);
            }
        }

        private void WebClient_DownloadProgressChanged(
            object sender,
            DownloadProgressChangedEventArgs e)
        {
            _downloadProgress?.Invoke(this, e.ProgressPercentage);
        }

        private void WebClient_AsyncCompletedEventHandler(
            object sender,
            AsyncCompletedEventArgs e)
        {
            // Delegate removal matches on target and method, so these new wrapper instances remove
            // the handlers added in StartDownloadInt.
            _webClient.DownloadProgressChanged -=
                new DownloadProgressChangedEventHandler(WebClient_DownloadProgressChanged);
            _webClient.DownloadFileCompleted -=
                new AsyncCompletedEventHandler(WebClient_AsyncCompletedEventHandler);

            _webClient.Dispose();
            _webClient = null;

            // hashMatches stays false when the transfer reports an error. A failure while hashing
            // is logged and also counts as a mismatch, so Error covers every unsuccessful outcome.
            bool hashMatches = false;
            if (e.Error == null)
            {
                try
                {
                    hashMatches = (_hash == ComputeSha256FromFile(LocalFilePath));
                }
                catch (Exception ex)
                {
                    UmdfException.LogException(ex);
                }
            }

            if (hashMatches)
            {
                _objectStatus = ObjectStatus.Downloaded;
            }
            else
            {
                _objectStatus = ObjectStatus.Error;
            }

            // Takes the subscribers and clears them in one step, then sends them the final
            // notification, matching the ending StartDownload gives to states that need no
            // transfer; one subscribing meanwhile sees the final status there.
            Interlocked.Exchange(ref _downloadProgress, null)?.Invoke(this, 0);
        }

        /// <summary>
        /// The file is hashed again right before it runs, so a file changed since download is
        /// refused. The runas verb asks Windows for elevation. When exitDpcc is true the process
        /// ends right after the start, so a returned Process is seen only when it is false. Any
        /// failure, including a declined elevation prompt, is logged and yields null.
        /// </summary>
        public Process StartInstallApplication(bool exitDpcc)
        {
            Process p = null;
            try
            {
                if (_hash != ComputeSha256FromFile(LocalFilePath))
                {
                    throw new Exception("Hash of application setup does not match");
                }

                ProcessStartInfo startInfo = new ProcessStartInfo(LocalFilePath);
                startInfo.Verb = "runas";
                p = Process.Start(startInfo);
                if (exitDpcc)
                {
                    Environment.Exit(0);
                }
            }
            catch (Exception ex)
            {
                App.Log.Error("#Can't start application setup");
                App.Log.Error($"# - exe: {LocalFilePath}");
                App.Log.Error("#Error in ServerObj.SetInstall");
                UmdfException.LogException(ex);
            }

            return p;
        }

        /// <summary>
        /// Hands _readerData, the downloaded file path and both callbacks to the firmware updater.
        /// Progress and completion come through those delegates, not through the download callback.
        /// </summary>
        public void StartInstallFirmware(
            ReaderFirmwareUpdate.OnFirmwareUpdateStep firmwareUpdateStepDelegate,
            ReaderFirmwareUpdate.OnFirmwareUpdateFinished firmwareUpdateFinishedDelegate)
        {
            _readerFirmwareUpdate.StartFirmwareUpdate(_readerData, LocalFilePath, firmwareUpdateStepDelegate, firmwareUpdateFinishedDelegate);
        }

        /// <summary>
        /// This method can only raise the status to Downloaded. A missing file or a mismatch leaves
        /// the current status as it was; for example, Downloading stays Downloading.
        /// </summary>
        public bool IsAlreadyDownloaded()
        {
            bool isAlreadyDownloaded = false;

            if (File.Exists(LocalFilePath))
            {
                isAlreadyDownloaded = (_hash == ComputeSha256FromFile(LocalFilePath));
            }

            if (isAlreadyDownloaded)
            {
                _objectStatus = ObjectStatus.Downloaded;
            }

            return isAlreadyDownloaded;
        }

        /// <summary>
        /// Hashes the whole file from position 0. FileMode.Open throws when the file is missing, so
        /// callers either check existence first or catch.
        /// </summary>
        public MemBlock ComputeSha256FromFile(string filePath)
        {
            SHA256 mySHA256 = SHA256.Create();
            using (FileStream fileStream = new FileStream(filePath, FileMode.Open))
            {
                fileStream.Position = 0;
                MemBlock retVal = new MemBlock(mySHA256.ComputeHash(fileStream));
                fileStream.Dispose();

                return retVal;
            }
        }

        /// <summary>
        /// True only when the value named by _regKeyOpenApp exists and is not empty; every lookup
        /// failure gives an empty string and so false.
        /// </summary>
        public bool IsAppOpenDefined()
        {
            return (GetOpenAppCmd() != "");
        }

        public string GetOpenAppCmd()
        {
            string s = "";
            try
            {
                RegKeyDataObject obj = GetRegKeyDataObject(_regKeyOpenApp);
                // Always reads the 64-bit registry view. A missing subkey makes OpenSubKey return
                // null and the chain throw, and a non-string value fails the cast; both are
                // swallowed, leaving an empty string.
                s = (string)RegistryKey.OpenBaseKey(obj._regHive, RegistryView.Registry64).OpenSubKey(obj._regPath, false).GetValue(obj._regKey);
                if (s == null)
                {
                    s = "";
                }
            }
            catch (Exception)
            {
            }

            return s;
        }

        /// <summary>
        /// Runs whatever command string the registry holds. An empty or invalid command makes
        /// Process.Start throw, which becomes false.
        /// </summary>
        public bool OpenApp()
        {
            bool isOk = false;
            try
            {
                Process.Start(GetOpenAppCmd());
                isOk = true;
            }
            catch (Exception)
            {
            }
            return isOk;
        }

        public bool IsAppLocalInstalled()
        {
            return IsAppLocalInstalled(_regKeyCheckInstalled);
        }

        public BRABENIA.Version GetAppLocalVersion()
        {
            return GetAppLocalVersion(_regKeyCheckInstalled);
        }

        /// <summary>
        /// An application counts as installed exactly when GetAppLocalVersion finds a set version.
        /// </summary>
        public static bool IsAppLocalInstalled(string regKeyCheckInstalled)
        {
            return (GetAppLocalVersion(regKeyCheckInstalled) != null);
        }

        /// <summary>
        /// Reads the value named VERSION under the subkey path and ignores any ?value part of the
        /// string. An unset Version is turned into null, and every exception also leaves null, so
        /// null means no usable version.
        /// </summary>
        public static BRABENIA.Version GetAppLocalVersion(string regKeyAppVersion)
        {
            BRABENIA.Version r = null;
            try
            {
                RegKeyDataObject obj = GetRegKeyDataObject(regKeyAppVersion);
                r = new BRABENIA.Version((string)RegistryKey.OpenBaseKey(obj._regHive, RegistryView.Registry64).OpenSubKey(obj._regPath, false).GetValue("VERSION"));
                if ((r != null) && !r.IsSet)
                {
                    r = null;
                }
            }
            catch (Exception)
            {
            }
            return r;
        }

        /// <summary>
        /// The hive defaults to LocalMachine. A string with neither prefix leaves replacedString
        /// empty, so _regPath becomes empty rather than the whole string. Example:
        /// HKEY_CURRENT_USER\Software\Foo?Open gives hive CurrentUser, path Software\Foo and value
        /// Open. A null string throws at StartsWith after _originalRegKey is set, and the partly
        /// filled object is returned.
        /// </summary>
        public static RegKeyDataObject GetRegKeyDataObject(string regKeyString)
        {
            RegKeyDataObject o = new RegKeyDataObject();
            try
            {
                string replacedString = "";
                o._originalRegKey = regKeyString;
                o._regHive = RegistryHive.LocalMachine;

                if (regKeyString.StartsWith("HKEY_LOCAL_MACHINE"))
                {
                    o._regHive = RegistryHive.LocalMachine;
                    replacedString = regKeyString.Replace("HKEY_LOCAL_MACHINE\\", "");
                }
                else if (regKeyString.StartsWith("HKEY_CURRENT_USER"))
                {
                    o._regHive = RegistryHive.CurrentUser;
                    replacedString = regKeyString.Replace("HKEY_CURRENT_USER\\", "");
                }

                string[] parts = replacedString.Split('?');
                o._regPath = parts[0];
                // Without a question mark, _regKey stays null, and RegistryKey.GetValue(null)
                // reads the key's default value.
                if (parts.Length > 1)
                {
                    o._regKey = parts[1];
                }
            }
            catch (Exception)
            {
            }
            return o;
        }
    }
}
