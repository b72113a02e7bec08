/*
 * Checks and buys per-function licenses for a reader over HTTP. ServerReaderFunctionManager keeps
 * one ServerReaderFunctionObj per reader serial and function ID in a static list and creates it on
 * first request. StartCheck launches a thread that asks the license server for the function's
 * status through DoServerRequest, turns the JSON reply into an OnlineLicenseStatus and keeps any
 * license data returned. Depending on the mode, it checks once or keeps polling until the function
 * is licensed, and it reports status changes through a callback. StartBuyingProccess opens the
 * shop page in the default handler and marks the status as in progress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using driverPackageControlCenter;
using driverPackageControlCenter.Dialogs;
using BRABENIA;
using driverPackageControlCenter.Tools;

namespace driverPackageControlCenter.Core
{
    public class ServerReaderFunctionManager
    {
        /// <summary>
        /// Lives for the whole process and is never cleared. Entries are matched by IsObj.
        /// </summary>
        public static List<ServerReaderFunctionObj> _readerFunctionObjList = new List<ServerReaderFunctionObj>();

        public static ServerReaderFunctionObj GetServerReaderFunctionObj(ReaderData readerData, uint fid)
        {
            ServerReaderFunctionObj result = null;

            // The loop condition stops at the first matching entry.
            for (int i = 0; ((i < _readerFunctionObjList.Count) && (result == null)); i++)
            {
                ServerReaderFunctionObj rfObj = _readerFunctionObjList[i];

                if (rfObj.IsObj(readerData, fid))
                {
                    result = rfObj;
                }
            }

            if (result == null)
            {
                // The function name comes from the reader's own function data for this ID.
                ReaderDeviceObj.FunctionData fd = readerData.GetFunctionDataByFunctionID(fid);

                result = new ServerReaderFunctionObj(readerData, fid, fd._name);
                _readerFunctionObjList.Add(result);
            }

            return result;
        }

    }

    public class ServerReaderFunctionObj
    {
        // url to check for license
        public const string FUNCLIC_URL_CHECK_EX = "http://license.vendor.example/v1/funcLic.php?ctid={CTID}&fid={FID}&hwid={HWID}&wait={WAIT}";

        // url to buy a license
        public const string FUNCLIC_URL_BUY = "https://support.vendor.example/license_shop/production?ctid={CTID}&fid={FID}&hwid={HWID}";

        public ReaderData _readerData;
        public uint _fid;
        public string _funcName;
        /// <summary>
        /// License data from the last reply with status 0. It stays null until such a reply
        /// arrives.
        /// </summary>
        public MemBlock _funcLicData = null;

        public enum Modus { CheckOnce, CheckContinue, CheckContinueOnlyLicensed, Unknown };

        public enum OnlineLicenseStatus { Unknown, Licensed, NotLicensed, InProgress, Checking, Error };

        public delegate void OnLicenseStatusChanged(ServerReaderFunctionObj serverReaderFunctionObj, OnlineLicenseStatus onlineLicenseStatus);


        public Thread _requestThread = null;
        public Modus _modus = Modus.Unknown;

        public DateTime _licenseProcessStarted;
        /// <summary>
        /// Shared by StartCheck, the request thread and StartBuyingProccess without locking. The
        /// request thread's loop ends once it reads Licensed.
        /// </summary>
        public OnlineLicenseStatus _onlineLicenseStatus;

        public ServerReaderFunctionObj(ReaderData readerData, uint fid, string funcName)
        {
            _onlineLicenseStatus = OnlineLicenseStatus.Unknown;
            _readerData = readerData;
            _fid = fid;
            _funcName = funcName;
        }

        /// <summary>
        /// Start server check,
        /// if key was found on reader this function does not need to be started
        /// </summary>
        /// <param name="modus"></param>
        /// <param name="onLicenseStatusChanged"></param>
        public void StartCheck(Modus modus, OnLicenseStatusChanged onLicenseStatusChanged)
        {
            // A single check starts as Checking and a continuing check as InProgress.
            _modus = modus;
            if (modus == ServerReaderFunctionObj.Modus.CheckOnce)
            {
                _onlineLicenseStatus = OnlineLicenseStatus.Checking;
            }
            else
            {
                _onlineLicenseStatus = OnlineLicenseStatus.InProgress;
            }

            // Each call starts a new thread. The thread is not marked as background, so a
            // continuing check keeps running until the function is licensed.
            _requestThread = new Thread(() => RequestThread(modus, onLicenseStatusChanged));
            _requestThread.Start();
        }

        /// <summary>
        /// Server Request Thread
        /// </summary>
        /// <param name="modus">depending on mode it is loop or one time check</param>
        /// <returns></returns>
        public void RequestThread(Modus modus, OnLicenseStatusChanged onLicenseStatusChanged)
        {
            OnlineLicenseStatus lastStatus = OnlineLicenseStatus.Unknown;
            OnlineLicenseStatus serverStatus = OnlineLicenseStatus.Unknown;

            App.Log.Debug("ReaderFunctionManager.RequestThread () - Start");


            // The first request passes 0 as the server's wait parameter, and every later request
            // passes 5.
            uint waitForChangeTimeout = 0;
            do
            {
                serverStatus = DoServerRequest(waitForChangeTimeout);

                App.Log.Debug("lastStatus:   " + lastStatus);
                App.Log.Debug("serverStatus: " + serverStatus);

                // Only a change from the previous reply is handled. Example in CheckContinue with
                // replies NotLicensed, NotLicensed, Licensed: the first reply is stored and
                // reported after 2 s, and the repeat only waits 2 s. Licensed is then stored and
                // reported, and the loop ends.
                if (lastStatus != serverStatus)
                {
                    // status changed

                    App.Log.Debug("Status changed!");

                    lastStatus = serverStatus;
                    // In CheckContinueOnlyLicensed, a non-licensed reply is neither stored nor
                    // reported, so the stored status stays InProgress until Licensed arrives.
                    if ((modus == ServerReaderFunctionObj.Modus.CheckContinueOnlyLicensed) &&
                        (serverStatus != ServerReaderFunctionObj.OnlineLicenseStatus.Licensed))
                    {
                        // if key is not valid no messagebox
                    }
                    else
                    {
                        _onlineLicenseStatus = serverStatus;


                        // overlay window sometimes is starred much later than the mb
                        // to prevent display is behind overlay
                        if (modus != ServerReaderFunctionObj.Modus.CheckContinueOnlyLicensed)
                        {
                            // Only modes other than CheckContinueOnlyLicensed wait 2 s before the
                            // callback.
                            Thread.Sleep(2000);
                        }

                        if (onLicenseStatusChanged != null)
                        {
                            onLicenseStatusChanged(this, _onlineLicenseStatus);
                        }
                    }
                }
                else
                {
                    // wait for change
                    App.Log.Debug("Same status -> wait");
                    // Paces the polling, so a continuing check asks the server roughly every 2 s
                    // plus the request time.
                    Thread.Sleep(2000);
                }

                waitForChangeTimeout = 5;

            } while (((_onlineLicenseStatus != OnlineLicenseStatus.Licensed) &&
                (modus == Modus.CheckContinue || modus == Modus.CheckContinueOnlyLicensed)));

            App.Log.Debug("ReaderFunctionManager.RequestThread () - Stop");
        }

        public OnlineLicenseStatus DoServerRequest(uint timeout)
        {
            OnlineLicenseStatus retLicStatus = OnlineLicenseStatus.Unknown;
            App.Log.Debug("ReaderFunctionManager.DoServerRequest () - Start");

            try
            {
                int lic_status = 0;
                string lic_response = "";

                // get license server status either from registry or from the server itself
                // this is needed for testing the app
                int overwriteServerStatus = BRABENIA.ParameterManager.FuncLicServerStatus;

                // -1000 means no override, and the server is asked. Any other value is used
                // directly as the status code, and the response data also comes from the
                // parameters.
                if (overwriteServerStatus == -1000)
                {
                    // this is default
                    // serverStatus is not set to a specific status in registry
                    // request from server

                    string url = App.UpdateServerManager.GetUrl(UmdfUpdateServerManager.AppUrl.LicenseCheck);

                    // An empty URL from the update server manager falls back to the built-in
                    // template.
                    if (url == "")
                    {
                        url = FUNCLIC_URL_CHECK_EX;
                    }

                    // Fills the template's placeholders with the reader serial, function ID,
                    // hardware tag and wait value.
                    string tmpUrl = url.Replace("{CTID}", _readerData.Serial).Replace("{FID}", _fid.ToString()).Replace("{HWID}", _readerData.HWtag).Replace("{WAIT}", timeout.ToString());
                    App.Log.Debug("url: [" + tmpUrl + "]");

                    WebClient wc = new WebClient();
                    // Blocks this thread until the whole reply has been read.
                    var json = new StreamReader(wc.OpenRead(tmpUrl)).ReadToEnd();

                    JObject jObject = JObject.Parse(json);
                    // status arrives as a string field and is parsed to int. A missing or
                    // non-numeric value throws and becomes Error through the catch.
                    lic_status = int.Parse((string)jObject["status"]);
                    if (lic_status == 0)
                    {
                        lic_response = (string)jObject["response"];
                    }
                }
                else
                {
                    // serverStatus is set to a specific status in registry
                    // used for testing
                    lic_status = overwriteServerStatus;
                    lic_response = BRABENIA.ParameterManager.FuncLicServerData;
                }



                switch (lic_status)
                {
                    case 0:
                        // Everything OK
                        retLicStatus = OnlineLicenseStatus.Licensed;
                        // The response text is kept as license data only for status 0.
                        _funcLicData = new MemBlock(lic_response);
                        break;
                    case -3002:
                        // NOT code licensed
                        retLicStatus = OnlineLicenseStatus.NotLicensed;
                        break;
                    default:
                        // something other is wrong
                        // we don't do any exception handling here ...
                        retLicStatus = OnlineLicenseStatus.Error;
                        // Every code other than 0 and -3002 maps to Error.
                        break;
                }

            }
            catch (Exception e)
            {
                // Any failure, whether from the URL, the network, the JSON or the parsing, maps to
                // Error instead of reaching the request thread.
                retLicStatus = OnlineLicenseStatus.Error;
                // should not happen ...
                // we don't do any exception handling here ...
                App.Log.Error("Error, lic to retrieve information from server");
                UmdfException.LogException(e);
            }

            App.Log.Debug("ReaderFunctionManager.DoServerRequest () - Stop");
            return retLicStatus;
        }


        /// <summary>
        /// Compares device and its functionid
        /// </summary>
        /// <param name="readerData"></param>
        /// <param name="fid"></param>
        /// <returns></returns>
        public bool IsObj(ReaderData readerData, uint fid)
        {
            // Identity is serial plus function ID, so two ReaderData instances for the same device
            // match.
            return (_readerData.Serial == readerData.Serial) &&
                    (_fid == fid);
        }

        /// <summary>
        /// Function to start license buying process
        /// and open webbrowser with info started
        /// and app on waiting mode
        /// </summary>
        public void StartBuyingProccess()
        {
            App.Log.Debug("ReaderFunctionManager.StartBuyingProccess () - Start");
            try
            {
                // The status is set before the URL is built. A failure below changes it to
                // NotLicensed.
                _onlineLicenseStatus = OnlineLicenseStatus.InProgress;
                _licenseProcessStarted = DateTime.Now;

                // Get url from update server
                string url = App.UpdateServerManager.GetUrl(UmdfUpdateServerManager.AppUrl.Shop);

                if (url == "")
                {
                    // or use default
                    url = FUNCLIC_URL_BUY;
                }

                // Require ex SerialNumber + DeviceID
                string tmpUrl = url.Replace("{CTID}", _readerData.Serial).Replace("{FID}", _fid.ToString()).Replace("{HWID}", _readerData.HWtag);

                App.Log.Debug("url: " + tmpUrl);

                Uri shopUri;
                // Only absolute http or https addresses pass. Anything else throws and goes to the
                // catch, so the start call below only ever receives a web address.
                if (!Uri.TryCreate(tmpUrl, UriKind.Absolute, out shopUri) ||
                    ((shopUri.Scheme != Uri.UriSchemeHttp) && (shopUri.Scheme != Uri.UriSchemeHttps)))
                {
                    throw new UriFormatException("Shop url is not a web address: " + tmpUrl);
                }

                // Open
                Process.Start(tmpUrl);
            }
            catch (Exception e)
            {
                // The status drops to NotLicensed, and a notification is shown for 2000 ms in
                // Always mode.
                _onlineLicenseStatus = OnlineLicenseStatus.NotLicensed;
                DialogNotify.DoNotify(LanguageManager.T("Common", "Message.InternalError", LanguageManager.MissingTagResponse.Text), 2000, DialogNotify.ShowMode.Always);
                App.Log.Error("Error, can't start license process");
                UmdfException.LogException(e);
            }
            App.Log.Debug("ReaderFunctionManager.StartBuyingProccess () - Stop");
        }

    }
}
