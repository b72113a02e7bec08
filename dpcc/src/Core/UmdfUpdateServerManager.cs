/*
 * Fetches the update server's JSON version file and answers lookups into it: application IDs,
 * cached ServerObject instances, named URLs and boolean control flags. Setup starts a background
 * loop that retries the download once a second until it succeeds, calling the setup subscribers
 * after every attempt. WaitForSetup adds a subscriber and then starts that loop, waits on it, or
 * reports the finished status at once. The lookups read _jsonUpdateServerInfo directly, so they
 * only give results once the status is Downloaded. Before that, most of them log and return an
 * empty, null or false value, while GetServerApplicationObjectIDList lets the exception reach its
 * caller.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using BRABENIA;
using System.Security.Cryptography;
using System.Threading;
using driverPackageControlCenter.Core;
using System.Linq;
using System.Threading.Tasks;
using static driverPackageControlCenter.Core.ServerObject;

namespace driverPackageControlCenter.Core
{
    public class UmdfUpdateServerManager
    {
        /// <summary>
        /// The parsed version file. It stays null until the first successful download and is reset
        /// to null by each Setup call.
        /// </summary>
        public JObject _jsonUpdateServerInfo;
        /// <summary>
        /// Multicast setup callbacks. Subscribers stay across attempts, so each retry in the Setup
        /// loop notifies all of them.
        /// </summary>
        public OnUmdfUpdateServerManagerSetup _delegateOnSetup;
        private readonly object _setupLock = new object();

        /// <summary>
        /// GetUrl maps each value to one key under the JSON urls object. Unknown has no key and
        /// makes GetUrl log an error.
        /// </summary>
        public enum AppUrl
        {
            Start,
            Faq,
            Eula,
            DataProtection,
            ReaderManual,
            InfoCenter,
            SystemAnalyzerUpload,
            VersionInfo,
            ReaderMessageFrame,
            RemoteTool,
            VM,
            NoReader,
            SystemAnalyzerUrlExe,
            Shop,
            LicenseCheck,
            Unknown
        }

        public enum Status
        {
            NotDownloaded,
            Downloading,
            Downloaded,
            Error,
            Unknown,
        }

        /// <summary>
        /// Receives the status after an attempt and the last exception, which is null after a
        /// success.
        /// </summary>
        public delegate void OnUmdfUpdateServerManagerSetup(Status status, object errInfo);
        public delegate void OnUmdfUpdateServerManagerDownloadFile(int percentage);
        public delegate void OnUmdfUpdateServerManagerDownloadFileFinish(Status status);

        public Status _status;

        public Status VersionFileStatus => _status;

        /// <summary>
        /// Message of the most recent failed attempt. It is empty after a success, because SetupEx
        /// clears _lastException first.
        /// </summary>
        public string LastErrorDesc
        {
            get
            {
                string s = "";
                if (_lastException != null)
                {
                    s = _lastException.Message;
                }

                return s;
            }
        }

        /// <summary>
        /// Cache filled by GetServerObject, so callers asking for the same type and id share one
        /// object and its download state. Setup replaces it with an empty list.
        /// </summary>
        public List<ServerObject> _listDownloadObject;

        /// <summary>
        /// The status is set to Downloading before the task starts, so a WaitForSetup arriving
        /// meanwhile only subscribes. The loop has no attempt limit: while the server cannot be
        /// reached, it logs and notifies subscribers with Error every second.
        /// </summary>
        public void Setup()
        {
            _jsonUpdateServerInfo = null;
            _listDownloadObject = new List<ServerObject>();
            _status = Status.Downloading;
            Task.Run(() =>
            {
                App.Log.Debug("UmdfUpdateServerManager.Setup () - Start");
                // After a success the subscribers get Downloaded once; the loop then sleeps one
                // more second and exits.
                while (_status != Status.Downloaded)
                {
                    SetupEx();
                    _delegateOnSetup?.Invoke(_status, _lastException);
                    Thread.Sleep(1000);
                }

                App.Log.Debug("UmdfUpdateServerManager.Setup () - Stop");
            });
        }

        // lasterror
        public Exception _lastException;

        /// <summary>
        /// One synchronous attempt through the system default proxy, using the logged-on user's
        /// credentials. The whole response is read as a string and parsed, so invalid JSON fails
        /// the same way a network error does, and Downloaded is set only after parsing succeeds.
        /// </summary>
        public bool SetupEx()
        {
            bool isOk = false;

            _lastException = null;
            try
            {
                IWebProxy proxy;
                string httpProxy = ParameterManager.WebProxy;
                proxy = WebRequest.DefaultWebProxy;
                proxy.Credentials = CredentialCache.DefaultCredentials;
                WebClient client = new WebClient();
                client.Proxy = proxy;
                string responseString;
                using (client)
                using (StreamReader ostream = new StreamReader(client.OpenRead(ParameterManager.HttpVersionFileUrl)))
                {
                    responseString = ostream.ReadToEnd();
                }
                _jsonUpdateServerInfo = JObject.Parse(responseString);
                _status = Status.Downloaded;
                App.Log.Info($"OK, update information retrieved from server");
                isOk = true;
            }
            catch (Exception ex)
            {
                App.Log.Error($"Error, failed to retrieve information from server");
                UmdfException.LogException(ex);
                _lastException = ex;
                _status = Status.Error;
            }

            return isOk;
        }

        /// <summary>
        /// With remove true, it only unsubscribes. Otherwise the subscriber is added first, so it
        /// also hears the outcome of a download already running. A new manager starts at
        /// NotDownloaded, the enum's zero value, which starts Setup. During Setup's retries the
        /// status is Error between attempts, so a new subscriber gets an immediate Error and then
        /// the later results as well.
        /// </summary>
        public void WaitForSetup(
            OnUmdfUpdateServerManagerSetup delegateOnSetup,
            bool remove = false)
        {
            if (remove)
            {
                _delegateOnSetup -= delegateOnSetup;
                return;
            }

            _delegateOnSetup += delegateOnSetup;
            Task.Run(() =>
            {
                App.Log.Debug("UmdfUpdateServerManager.WaitForSetup (curstatus=" + _status.ToString() + ") - Start");
                // Setup sets Downloading before it returns, so only one waiter starts it.
                lock (_setupLock)
                {
                    switch (_status)
                    {
                        case Status.NotDownloaded:
                            Setup();
                            break;
                        case Status.Downloading:
                            break;
                        case Status.Downloaded:
                        case Status.Error:
                        default:
                            delegateOnSetup?.Invoke(_status, _lastException);
                            break;
                    }
                }
                App.Log.Debug("UmdfUpdateServerManager.WaitForSetup (status=" + _status.ToString() + ") - Stop");
            });
        }

        /// <summary>
        /// Returns the property names under application in JSON order. There is no try block, so
        /// calling this before a successful download throws.
        /// </summary>
        public List<string> GetServerApplicationObjectIDList()
        {
            List<string> l = new List<string>();

            foreach (var item in _jsonUpdateServerInfo["application"])
            {
                var prop = (JProperty)item;
                l.Add(prop.Name);
            }

            return l;
        }

        /// <summary>
        /// Returns the cached object when one exists; otherwise it builds one from the application
        /// or reader section and caches it. A missing section throws here and yields null. A
        /// missing id passes a null token, which the constructor's own try absorbs, so an object
        /// with default fields is still cached and returned.
        /// </summary>
        public ServerObject GetServerObject(
            ObjectType objectType,
            string id)
        {
            App.Log.Debug("UmdfUpdateServerManager.GetServerObject (ot: " + objectType.ToString() + ", id: " + id + ") - Start");
            ServerObject serverObj = null;

            try
            {
                foreach (ServerObject obj in _listDownloadObject)
                {
                    if (obj.IsObject(objectType, id))
                    {
                        App.Log.Debug($"UmdfUpdateServerManager.GetServerObject: ServerObject already in list ");
                        return obj;
                    }
                }

                // determine namestring for type
                string objIdString = "";
                switch (objectType)
                {
                    case ObjectType.Application:
                        objIdString = "application";
                        break;
                    case ObjectType.ReaderFirmware:
                        objIdString = "reader";
                        break;
                    default:
                        throw new Exception("Inv. ServerObject.ObjectType");
                }

                // get jsonObj
                JToken jsonToken = _jsonUpdateServerInfo[objIdString][id];
                serverObj = new ServerObject(objectType, id, jsonToken);

                _listDownloadObject.Add(serverObj);
            }
            catch (Exception ex)
            {
                App.Log.Error("#Error in UmdfUpdateServerManager.GetServerObject");
                UmdfException.LogException(ex);
            }

            return serverObj;
        }

        /// <summary>
        /// Fills the readerManual template with the product string through ParameterManager.
        /// </summary>
        public string GetManualUrl(string productString)
        {
            return ParameterManager.GetHttpReaderManual(GetUrl(AppUrl.ReaderManual), productString);
        }

        /// <summary>
        /// AppUrl.Faq, for example, reads urls.faq and passes it through CompleteUrlTemplate. A
        /// missing key yields an empty string without logging, while a missing urls object or
        /// version file throws, is logged and also yields an empty string.
        /// </summary>
        public string GetUrl(AppUrl appUrl)
        {
            string url = "";

            string urlDescriptor = "";
            try
            {
                switch (appUrl)
                {
                    case AppUrl.Start: urlDescriptor = "start"; break;
                    case AppUrl.Faq: urlDescriptor = "faq"; break;
                    case AppUrl.Eula: urlDescriptor = "eula"; break;
                    case AppUrl.DataProtection: urlDescriptor = "dataProtection"; break;
                    case AppUrl.ReaderManual: urlDescriptor = "readerManual"; break;
                    case AppUrl.InfoCenter: urlDescriptor = "infoCenter"; break;
                    case AppUrl.SystemAnalyzerUpload: urlDescriptor = "saUpload"; break;
                    case AppUrl.VersionInfo: urlDescriptor = "versionInfo"; break;
                    case AppUrl.ReaderMessageFrame: urlDescriptor = "readerMessageFrame"; break;
                    case AppUrl.RemoteTool: urlDescriptor = "remoteTool"; break;
                    case AppUrl.VM: urlDescriptor = "vm"; break;
                    case AppUrl.NoReader: urlDescriptor = "noReader"; break;
                    case AppUrl.SystemAnalyzerUrlExe: urlDescriptor = "sa"; break;
                    case AppUrl.Shop: urlDescriptor = "shop"; break;
                    case AppUrl.LicenseCheck: urlDescriptor = "lc"; break;
                    default:
                        throw new Exception("Inv. appUrl Type");
                }

                JToken jsonToken = _jsonUpdateServerInfo["urls"][urlDescriptor];
                if (jsonToken != null)
                {
                    url = ParameterManager.CompleteUrlTemplate((string)jsonToken);
                }
            }
            catch (Exception ex)
            {
                App.Log.Error("#Error in UmdfUpdateServerManager.GetUrl");
                UmdfException.LogException(ex);
            }

            return url;
        }

        /// <summary>
        /// A missing flag makes the bool cast throw; the error is logged and the result is false,
        /// so absent flags mean off.
        /// </summary>
        public bool GetControlValue(string controlID)
        {
            bool value = false;
            try
            {
                value = (bool)_jsonUpdateServerInfo["control"][controlID];
            }
            catch (Exception ex)
            {
                App.Log.Error("#Error in UmdfUpdateServerManager.GetControlValue");
                UmdfException.LogException(ex);
            }

            return value;
        }
    }
}
