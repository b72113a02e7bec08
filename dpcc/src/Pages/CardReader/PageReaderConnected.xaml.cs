/*
 * Builds and drives the page for one connected reader, picked by the index given to the
 * constructor. SetupPage does the whole build: it loads the markup, makes a new ReaderData, hooks
 * ATR changes, fills labels, shows only the expert rows the reader's features allow, draws the
 * function licence lines and starts the server notice frame. SetLevel reruns it on every switch
 * between the overview and update panels. User actions write settings through ReaderData, while
 * licence checks and downloads report back through callbacks marshalled onto the dispatcher. The
 * _isSetup flag, set while building and cleared when the page turns visible, keeps several
 * handlers from writing during the build.
 */
using driverPackageControlCenter.Dialogs;
using driverPackageControlCenter.Tools;
using driverPackageControlCenter.Core;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using BRABENIA;
using System.Windows.Media;
using Microsoft.Win32;
using System.Windows.Navigation;
using System.Net;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Web.WebView2.Core;
using driverPackageControlCenter.Tools.HtmlConverter;


namespace driverPackageControlCenter.Pages.CardReader
{
    /// <summary>
    /// Interaction logic for PageReaderConnected.xaml
    /// Diese Seite enthält alle für das Treiberpacket relevanten Funktionen die ein direktes Ansprechen des Reader erfordern
    /// </summary>
    public partial class PageReaderConnected : Page
    {
        /// <summary>
        /// State of one function licence line, as passed to SetFunctionLine. Licensed shows the
        /// licensed label, NotLicensed the licence button, Checking the checking label, and
        /// LiceningProcessStarted the cancel button plus an info message. NotAvailable and Unknown
        /// fall to the default branch there and collapse the whole line.
        /// </summary>
        public enum EFunctionMode
        {
            Licensed = 0,
            NotLicensed,
            Checking,
            LiceningProcessStarted,
            NotAvailable,
            Unknown
        }

        /// <summary>
        /// Chooses the border colour of the offline message frame in SetOfflineMessageFrame. Hide
        /// and Unknown have no colour tag and keep the default "#FF0000". OnLicenseStatusChanged
        /// also uses Unknown to mean that no message is to be shown at all.
        /// </summary>
        public enum EMessageType
        {
            OK = 0,
            Warning,
            Error,
            Hide,
            Unknown,
            Info
        }

        /// <summary>
        /// Panel selector for SetLevel: Level0 shows mainStackPanelLevel0, and every other value,
        /// Unknown included, shows the update panel mainStackPanelLevel1.
        /// </summary>
        private enum ELayoutLevel
        {
            Level0 = 0,
            Level1,
            Unknown
        }

        /// <summary>
        /// Replaced by a new instance on every SetupPage call, built from _idx. All reads of reader
        /// details and all writes of display, buzzer and licence settings go through the current
        /// instance, and the ATR handler is attached to each new one.
        /// </summary>
        public ReaderData _readerData;
        public const string LM_SECTION = "PageReaderConnected";
        /// <summary>
        /// True from construction and again at the start of every SetupPage; Page_onIsVisibleChanged
        /// sets it false when the page becomes visible, and SetupPage at its end when the page is
        /// visible already. While it is true, the backlight, contrast, display timeout and
        /// buzzer-level sliders and the PIN dialog and speech toggles do not act, so values
        /// assigned during the build are not written back.
        /// </summary>
        public bool _isSetup = false;
        /// <summary>
        /// Which HTML control InitBrowserControl ended up with: WebView2 on success, Legacy on any
        /// failure or when the legacy view is forced. The value is copied to
        /// ParameterManager.DpccWebBrowserControl.
        /// </summary>
        public ParameterManager.EBrowserControl _httpBrowser;
        /// <summary>
        /// Cleared by butTestReader_onClick for the length of the reader test. While false,
        /// onAtrChanged returns at once, so neither a notice appears nor the ATR label changes.
        /// </summary>
        public bool _showAtrNotifications = true;
        /// <summary>
        /// Reader index handed to every new ReaderData; the constructor overwrites the initial
        /// value before any use.
        /// </summary>
        public uint _idx = 0xFF;
        /// <summary>
        /// Progress window for the running download. UpdateServerObj creates a new one for each
        /// download, ProgressWindowShow shows and closes it, and OnDownloadProgress passes
        /// percentages to it.
        /// </summary>
        private DialogDriverPackageDownload _dialogDriverPackageDownload = null;
        private DialogInstallDriverPackage _dialogInstallDriverPackage = null;
        /// <summary>
        /// Makes sure a Downloaded status is acted on only once per download: the first such
        /// callback sets it and opens the install dialog, and later ones are ignored.
        /// UpdateServerObj clears it before each new download starts.
        /// </summary>
        private bool _downloadHandled = false;

        /// <summary>
        /// Display timeout in minutes for each slider position, so index 0 to 3 maps to 1 to 4
        /// minutes. setDisplayTimeOutValue multiplies the entry by 60 to get the seconds written to
        /// the reader, and SetupPage divides the reader's seconds by 60 to find the matching index.
        /// </summary>
        public uint[] _displayTimeOutValues = { 1, 2, 3, 4 };


        /// <summary>constructor</summary>
        public PageReaderConnected(uint idx)
        {
            // The whole page is built inside the constructor: SetLevel(Level0) calls SetupPage,
            // which loads the markup and reads the reader. The settings handler is registered
            // first, so a settings change raised during that build already reaches this page.
            _idx = idx;
            _isSetup = true;
            App.Log.Debug(String.Format("PageReaderConnected.PageReaderConnected (idx={0}) - Start", idx));
            GlobalSettings.SettingsChangedHandler += new GlobalSettings.SettingsChangedDelegate(onGlobalSettingsChanged);
            SetLevel(ELayoutLevel.Level0);
            App.Log.Debug(String.Format("PageReaderConnected.PageReaderConnected (idx={0}) - Stop", idx));
        }


        ~PageReaderConnected()
        {

        }



        /// <summary>Browser Control Initialisierung
        /// </summary>
        public async void InitBrowserControl()
        {
            // Marked async void, so it runs up to its first await, returns to SetupPage, and
            // finishes later on the UI thread. Every failure, including a forced legacy view,
            // lands in the catch block, which picks the legacy control and reads its version
            // instead. SetupOnlineMessageFrame runs only after one of the two paths has finished,
            // in both cases.
            App.Log.Debug("PageReaderConnected.InitBrowserControl() - Start");
            string ver = "?";
            try
            {
                if (ParameterManager.ForceLegacyHtmlView == true)
                {
                    App.Log.Warning("ForceLegacyHtmlView=on");
                    // Throwing here sends the forced legacy case through the same fallback as a
                    // real WebView2 failure, so the browser choice and its version are recorded in
                    // one place.
                    throw new Exception("Use Native HtmlView");
                }
                string userDataFolder = ParameterManager.WebView2DataDir;
                App.Log.Warning("userDataFolder=" + userDataFolder);
                // A null browser folder makes WebView2 use the installed runtime; the user data
                // folder comes from ParameterManager and the options from ToolHelper. Both awaits
                // must succeed before webView2 can navigate.
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, userDataFolder, ToolHelper.GetWebView2Options());
                await webView2.EnsureCoreWebView2Async(env);
                App.Log.Warning("EnsureCoreWebView2Async OK(1)");
                _httpBrowser = ParameterManager.EBrowserControl.WebView2;
                // Null asks for the version of the installed WebView2 runtime, the same one the
                // environment above was created against.
                ver = CoreWebView2Environment.GetAvailableBrowserVersionString(null);
                // Removes the webView2 control from finalization, so its finalizer will not run
                // when the control is collected.
                GC.SuppressFinalize(webView2);
            }
            catch (Exception e)
            {
                App.Log.Warning("Can't use WebView2 (ex: " + e.Message + ")");
                _httpBrowser = ParameterManager.EBrowserControl.Legacy;
                ver = ToolHelper.GetIeVersion();
            }
            // Published globally so other code can see which HTML control this page chose and its
            // version; ver keeps "?" only if neither path sets it.
            ParameterManager.DpccWebBrowserControl = _httpBrowser;
            ParameterManager.DpccWebBrowserControlVersion = ver;
            SetupOnlineMessageFrame();
            App.Log.Debug("PageReaderConnected.InitBrowserControl(brctl=" + _httpBrowser.ToString() + ") - Stop");
        }


        /// <summary>
        /// Event von Globa Setting
        /// </summary>
        public void onGlobalSettingsChanged()
        {
            // Registered in the constructor. Raised whenever GlobalSettings announces a change,
            // including changes made by this page's own PIN dialog and speech toggles.
            SetupGlobalSettings();
        }



        /// <summary>
        /// Einstellung wurden von woanders geändert, diese hier aktualisieren
        /// </summary>
        public void SetupGlobalSettings()
        {
            // Dispatcher.Invoke lets this run when the settings event comes from another thread;
            // it blocks until both toggles are refreshed from ParameterManager. Setting IsChecked
            // in code does not raise the toggles' Click handlers, so this refresh does not
            // announce the change again.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                SetupButExtReaderLangSupportLab();
                SetupButReaderPinDialog();
            }));
        }



        /// <summary>
        /// Funktions Lizenz Anzeige setzen
        /// </summary>
        public void SetupFunctionLines()
        {
            bool stop = false;
            HideAllFunctionLines();
            for (int f = 0; (f < 100) && !stop; f++)
            {
                ReaderDeviceObj.FunctionData fd = _readerData.GetFunctionData((uint)f);
                if (fd != null)
                {
                    // The line number is kept on the function data, which SetFunctionLine attaches
                    // to the line's buttons; the click handlers read it back to redraw their own
                    // line.
                    fd._idxUI = (f + 1);
                    if (fd._isLicensed == false)
                    {
                        ServerReaderFunctionObj serverReaderFunctionObj = ServerReaderFunctionManager.GetServerReaderFunctionObj(_readerData, fd._fid);
                        // In CheckContinueOnlyLicensed mode, the mode buttonLicense_onClick leaves
                        // behind, StartCheck is called again in that mode with this page's
                        // OnLicenseStatusChanged as callback.
                        if (serverReaderFunctionObj._modus == ServerReaderFunctionObj.Modus.CheckContinueOnlyLicensed)
                        {
                            serverReaderFunctionObj.StartCheck(serverReaderFunctionObj._modus, OnLicenseStatusChanged);
                        }
                        // Functions not licensed on the reader take their line state from the
                        // server object's online status.
                        switch (serverReaderFunctionObj._onlineLicenseStatus)
                        {
                            case ServerReaderFunctionObj.OnlineLicenseStatus.Checking:
                                SetFunctionLine(f + 1, EFunctionMode.Checking, fd._name, fd);
                                break;
                            case ServerReaderFunctionObj.OnlineLicenseStatus.InProgress:
                                SetFunctionLine(f + 1, EFunctionMode.LiceningProcessStarted, fd._name, fd);
                                break;
                            case ServerReaderFunctionObj.OnlineLicenseStatus.Licensed:
                                // Licensed online but not yet on the reader: the server's licence
                                // data is applied through ActiveFunctionLicense before the line is
                                // shown as Licensed.
                                _readerData.ActiveFunctionLicense(serverReaderFunctionObj._fid, serverReaderFunctionObj._funcLicData);
                                SetFunctionLine(f + 1, EFunctionMode.Licensed, fd._name, fd);
                                break;
                            // Unknown status: the line shows Checking and a single check starts;
                            // its result arrives in OnLicenseStatusChanged, which calls this
                            // method again to redraw.
                            case ServerReaderFunctionObj.OnlineLicenseStatus.Unknown:
                                SetFunctionLine(f + 1, EFunctionMode.Checking, fd._name, fd);
                                serverReaderFunctionObj.StartCheck(ServerReaderFunctionObj.Modus.CheckOnce, OnLicenseStatusChanged);
                                break;
                            // Any other online status, such as NotLicensed or Error, offers the
                            // licence button.
                            default:
                                SetFunctionLine(f + 1, EFunctionMode.NotLicensed, fd._name, fd);
                                break;
                        }
                    }
                    else
                    {
                        SetFunctionLine(f + 1, EFunctionMode.Licensed, fd._name, fd);
                    }

                }
                else
                {
                    // The first missing index ends the list, so functions after a gap would not be
                    // shown.
                    stop = true;
                }
            }
        }


        /// <summary>
        /// Page Daten und Einstellungen übernehmen
        /// </summary>
        public void SetupPage()
        {
            // Full rebuild of the page, run from SetLevel and after a firmware update as well as
            // at construction. _isSetup is set first so the slider and toggle values assigned
            // below do not reach the reader through the handlers that check it.
            _isSetup = true;
            App.Log.Debug("PageReaderConnected.SetupPage () - Start");
            // Loads the markup; none of the named controls exist before the first call, so
            // everything that touches them has to come after this line.
            this.InitializeComponent();
            // A fresh ReaderData is created on every build; UpdateReaderInfo reads the details
            // shown below.
            _readerData = new ReaderData(_idx);
            _readerData.UpdateReaderInfo();
            // ATR changes can arrive off the UI thread, which is why onAtrChanged goes through the
            // dispatcher.
            _readerData.GetReaderDeviceObj<ReaderDeviceObj>()._delegateOnAtrChanged += new ReaderDeviceObj.OnAtrChangedDelegate(onAtrChanged);
            SetupLang();
            // Not awaited: the build goes on while WebView2 starts, and the notice frame is filled
            // when InitBrowserControl continues.
            InitBrowserControl();                
            // Hide with no message collapses the offline frame, so a message left from an earlier
            // build disappears.
            SetOfflineMessageFrame(EMessageType.Hide);
            SetupRemoteFrame();
            spExpert.Visibility = Visibility.Collapsed;
            //********************************
            //* Infos zum Reader
            //********************************
            ToolHelper.SetImageFromResource(imgReader0, _readerData.GetReaderImageResourceName());
            ToolHelper.SetImageFromResource(imgReader1, _readerData.GetReaderImageResourceName());
            _labReaderName.Content = _readerData.ReaderName;
            _labReaderNameL1.Content = _labReaderName.Content;
            labExtPcScReaderName.Content = _readerData.PcScReaderName;
            labExtAtr.Content = _readerData.PcScATR;

            // Support deaktivieren
            if (App.UpdateServerManager.GetControlValue("system.support.disable") == true)
            {
                // A server control value can switch off the support button regardless of reader
                // type.
                butReaderSupport.IsEnabled = false;
            }
            // Update update von Datei disablen
            if (App.UpdateServerManager.GetControlValue("system.fwfile.disable") == true)
            {
                butInstallFirmwareByFile.IsEnabled = false;
            }
            // With the extended info interface, serial, ID, version, display, buzzer, timeout and
            // licence data are read and shown; without it, all those rows are collapsed.
            if (_readerData.InfoInterfaceSupported == true)
            {
                //********************************
                //* Funktionslizensierung zum Reader
                //********************************
                SetupFunctionLines();
                //********************************
                //* Expertenmodus
                //********************************
                labExtSerial.Visibility = _readerData.Serial == "" ? Visibility.Collapsed : Visibility.Visible;
                labExtSerial.Content = _readerData.Serial;
                // Argument 3 is passed to GetAsString, as in the other version displays on this
                // page.
                labExtReaderProdRef.Content = _readerData.FirmwareVersion.GetAsString(3);
                labExtReaderId.Content = _readerData.ProductString;
                // Every expert row has two borders, _0 for the label column and _1 for the control
                // column; each _1 copies the visibility of its _0 so both halves hide together.
                borderExtReaderDisplayContrast_0.Visibility = _readerData.IsReaderFeature(ReaderDeviceObj.EReaderFeature.DisplayContrast) ? Visibility.Visible : Visibility.Collapsed;
                borderExtReaderDisplayContrast_1.Visibility = borderExtReaderDisplayContrast_0.Visibility;
                borderExtReaderDisplayLight_0.Visibility = _readerData.IsReaderFeature(ReaderDeviceObj.EReaderFeature.BackLight) ? Visibility.Visible : Visibility.Collapsed;
                borderExtReaderDisplayLight_1.Visibility = borderExtReaderDisplayLight_0.Visibility;
                borderExtReaderInteralSound_0.Visibility = _readerData.IsReaderFeature(ReaderDeviceObj.EReaderFeature.Buzzer) ? Visibility.Visible : Visibility.Collapsed;
                borderExtReaderInteralSound_1.Visibility = borderExtReaderInteralSound_0.Visibility;
                borderExtReaderDisplayTimeout_0.Visibility = _readerData.IsReaderFeature(ReaderDeviceObj.EReaderFeature.DisplayTimeOut) ? Visibility.Visible : Visibility.Collapsed;
                borderExtReaderDisplayTimeout_1.Visibility = borderExtReaderDisplayTimeout_0.Visibility;
                // Setting these slider values raises their ValueChanged handlers, which write
                // nothing while _isSetup is true.
                sliderExtReaderDisplayLight.Value = _readerData.DisplayBacklight;
                sliderExtReaderDisplayContrast.Value = _readerData.DisplayContrast;
                // The PIN dialog and speech support rows are shown only for the ECA platform.
                borderExtReaderPinDialog_0.Visibility = _readerData.ReaderPlatform == ReaderDeviceObj.EReaderPlatform.ECA ? Visibility.Visible : Visibility.Collapsed;
                borderExtReaderPinDialog_1.Visibility = borderExtReaderPinDialog_0.Visibility;
                borderExtReaderLangSupport_0.Visibility = _readerData.ReaderPlatform == ReaderDeviceObj.EReaderPlatform.ECA ? Visibility.Visible : Visibility.Collapsed;
                borderExtReaderLangSupport_1.Visibility = borderExtReaderLangSupport_0.Visibility;
                butInstallFirmwareByFile.Visibility = _readerData.IsReaderFeature(ReaderDeviceObj.EReaderFeature.Updateable) ? Visibility.Visible : Visibility.Collapsed;
                // The check-for-update button needs a version info URL from the server and stays
                // disabled without one.
                butCheckUpdate.IsEnabled = App.UpdateServerManager.GetUrl(UmdfUpdateServerManager.AppUrl.VersionInfo) != "";
                // Displaybeleuchtung
                bool onOff = (_readerData.DisplayTimeOut & 0x80000000) == 0;
                // The reader's timeout word holds an off flag in the top bit, clear meaning on,
                // and the seconds in the low 28 bits. Example: 0x80000078 gives onOff false and
                // 0x78 = 120 seconds, so min = 2, which matches entry 2 at slider index 1.
                uint min = (_readerData.DisplayTimeOut & 0xFFFFFFF) / 60;
                // If no entry matches, for instance 300 seconds giving 5 minutes, the slider keeps
                // whatever value it had.
                for (int i = 0; i < _displayTimeOutValues.Length; i++)
                {
                    if (_displayTimeOutValues[i] == min)
                    {
                        sliderExtReaderDisplayTimeout.Value = i;
                    }
                }
                butExtReaderDisplayTimeoutOnOff.IsChecked = onOff;
                // Calling the click handler directly applies the button text and slider state;
                // setDisplayTimeOutValue writes nothing back while _isSetup is true.
                butExtReaderDisplayTimeoutOnOff_onClick(null, null);
                // Hupe
                butExtReaderInteralSoundOnOff.IsChecked = _readerData.BuzzerOnOff == 1;
                // Same for the buzzer: the handler sets the button text and writes the on/off
                // state back to the reader.
                butExtReaderInteralSound_onClick(0, null);
                //***********************************
                //* System Komponenten update Infos zum Reader
                //***********************************
                SetupComponentUpdateInfo();
                // With NoFunctionFrame set, the licence lines drawn above are hidden again; the
                // checks that SetupFunctionLines started are not stopped by this.
                if (ParameterManager.NoFunctionFrame == true)
                {
                    HideAllFunctionLines();
                }
            }
            else
            {
                // Without the info interface, the update button and every expert row that needs
                // reader data are collapsed, along with all licence lines.
                butCheckUpdate.Visibility = Visibility.Collapsed;
                borderExtSerial_0.Visibility = Visibility.Collapsed;
                borderExtSerial_1.Visibility = Visibility.Collapsed;
                borderExtReaderId_0.Visibility = Visibility.Collapsed;
                borderExtReaderId_1.Visibility = Visibility.Collapsed;
                borderExtReaderProdRef_0.Visibility = Visibility.Collapsed;
                borderExtReaderProdRef_1.Visibility = Visibility.Collapsed;
                borderExtReaderDisplayContrast_0.Visibility = Visibility.Collapsed;
                borderExtReaderDisplayContrast_1.Visibility = Visibility.Collapsed;
                borderExtReaderDisplayLight_0.Visibility = Visibility.Collapsed;
                borderExtReaderDisplayLight_1.Visibility = Visibility.Collapsed;
                borderExtReaderInteralSound_0.Visibility = Visibility.Collapsed;
                borderExtReaderInteralSound_1.Visibility = Visibility.Collapsed;
                borderExtReaderDisplayTimeout_0.Visibility = Visibility.Collapsed;
                borderExtReaderDisplayTimeout_1.Visibility = Visibility.Collapsed;
                borderExtReaderPinDialog_0.Visibility = Visibility.Collapsed;
                borderExtReaderPinDialog_1.Visibility = Visibility.Collapsed;
                borderExtReaderLangSupport_0.Visibility = Visibility.Collapsed;
                borderExtReaderLangSupport_1.Visibility = Visibility.Collapsed;
                butInstallFirmwareByFile.Visibility = Visibility.Collapsed;
                HideAllFunctionLines();
            }
            // Runs in both branches, so the PIN dialog and speech toggles always match
            // ParameterManager after a build.
            SetupGlobalSettings();
            // A rebuild of the page already shown (level switch, firmware update) gets no
            // visibility change, so the setup phase ends here for it.
            _isSetup = !IsVisible;
            App.Log.Debug("PageReaderConnected.SetupPage () - Stop");
        }



        /// <summary>
        /// Finds "name:=value;" anywhere in the text and returns the value with every "px" removed,
        /// or "" when the name is absent. Example: "height:=120px;" with paramName "height" gives
        /// "120". If no ";" follows the value, Substring throws, and the caller's catch handles it.
        /// </summary>
        private string GetMessageFrameParam(string html, string paramName)
        {
            int idx = html.IndexOf(paramName + ":=");
            string res = "";
            if (idx >= 0)
            {
                idx += paramName.Length + 2;
                int end = html.IndexOf(";", idx);
                res = html.Substring(idx, end - idx);
            }
            return res.Replace("px", "");
        }



        /// <summary>Frame für Online-Nachrichten, die von/am SCM_Server festgelegt werden
        /// </summary>
        private void SetupOnlineMessageFrame()
        {
            // Fetches the notice HTML from the server URL, reads layout values embedded in its
            // text, and shows it in webView2 only when mode is "show". The frame is collapsed
            // first, so an empty URL or a failed fetch leaves it hidden; every exception is
            // logged, not thrown.
            try
            {
                messageOnlineFrameBorder.Visibility = Visibility.Collapsed;
                string url = App.UpdateServerManager.GetUrl(UmdfUpdateServerManager.AppUrl.ReaderMessageFrame);
                // An empty URL means the server provides no notice frame for this application.
                if (url == "")
                {
                    return;
                }
                // The URL template carries placeholders: {RD} becomes the reader data in Base64,
                // {SID} and {UID} the ParameterManager values of those names, {LID} the active
                // language and {DP} the driver package version.
                url = url.Replace("{RD}", _readerData.Base64String);
                url = url.Replace("{SID}", ParameterManager.SID);
                url = url.Replace("{UID}", ParameterManager.UID);
                url = url.Replace("{LID}", ParameterManager.ActiveLanguageID);
                url = url.Replace("{DP}", ParameterManager.DriverPackageVersion.GetAsString(3));
                WebClient wc = new WebClient() { Proxy = null /* No proxy, faster access */ };
                // OpenRead is synchronous and this runs on the UI thread, so the page waits for
                // the server's reply.
                Stream stream = wc.OpenRead(url);
                StreamReader sr = new StreamReader(stream);
                string html = sr.ReadToEnd();
                // Teil ohne Html auslesen holen
                string mode = GetMessageFrameParam(html, "mode");
                string height = GetMessageFrameParam(html, "height");
                string borderCol = GetMessageFrameParam(html, "border-col");
                string borderThickness = GetMessageFrameParam(html, "border-thickness");
                string marginTop = GetMessageFrameParam(html, "margin-top");
                // The key looked up is "margin-buttom", and the server response must use exactly
                // that spelling.
                string marginBottom = GetMessageFrameParam(html, "margin-buttom");
                if (mode == "show")
                {
                    messageOnlineFrameBorder.Visibility = Visibility.Visible;
                    // BrushConverter accepts colour strings such as "#FF0000" or named colours;
                    // the numeric values must parse as integers once "px" has been removed.
                    messageOnlineFrameBorder.BorderBrush = (SolidColorBrush)new BrushConverter().ConvertFrom(borderCol);
                    messageOnlineFrameBorder.BorderThickness = new Thickness(int.Parse(borderThickness));
                    messageOnlineFrameBorder.Margin = new Thickness(0, int.Parse(marginTop), 0, int.Parse(marginBottom));
                    webViewLegacyDockPanel.Height = int.Parse(height);
                    webView2DockPanel.Height = int.Parse(height);
                    // With useLegacyView false, the legacy panel stays collapsed and the HTML always goes
                    // to webView2.
                    bool useLegacyView = false; // WebVeiw2
                    if (useLegacyView == true)
                    {
                        webViewLegacy.NavigateToString(html);
                    }
                    webViewLegacyDockPanel.Visibility = useLegacyView ? Visibility.Visible : Visibility.Collapsed;
                    if (useLegacyView == false)
                    {
                        // The NavigationStarting handler lets only data: URIs through; every other
                        // navigation from the notice, such as a link click, is cancelled and
                        // passed to ProcessOnlineFrameCmd.
                        webView2.NavigateToString(html);
                    }
                    webView2.Visibility = useLegacyView ? Visibility.Collapsed : Visibility.Visible;
                    webView2DockPanel.Visibility = Visibility.Visible;
                }
                else
                {
                    messageOnlineFrameBorder.Visibility = Visibility.Collapsed;
                }
                App.Log.Info("OK, update information retrieved from server");
            }
            catch (Exception ex)
            {
                App.Log.Error("Error, failed to retrieve information from server");
                UmdfException.LogException(ex);
            }
        }



        /// <summary>
        /// Links in the notice HTML act as commands: "cmd:but_update" opens the update panel,
        /// "cmd:close_online_frame" hides the frame, and unknown commands are ignored. Any other
        /// URL is opened in the external browser after a short notice.
        /// </summary>
        private void ProcessOnlineFrameCmd(string url)
        {
            if (url.Substring(0, 4) == "cmd:")
            {
                string cmd = url.Substring(4);
                switch (cmd)
                {
                    case "but_update":
                        butCheckUpdate_onClick(null, null);
                        break;
                    case "close_online_frame":
                        messageOnlineFrameBorder.Visibility = Visibility.Collapsed;
                        break;
                    default:
                        break;
                }
            }
            else
            {
                DialogNotify.DoNotify("# Browser wird geöffnet", 2000, DialogNotify.ShowMode.Always);
                ToolHelper.OpenBrowser(url);
            }
        }



        private void webViewLegacy_onNavigationCompleted(object sender, NavigationEventArgs e)
        {
        }



        /// <summary>
        /// A null Uri is let through; every other navigation is handed to ProcessOnlineFrameCmd and
        /// cancelled, so the control keeps showing the loaded notice.
        /// </summary>
        private void webViewLegacy_onNavigationStarting(object sender, NavigatingCancelEventArgs e)
        {
            if (e.Uri == null)
            {
                return;
            }
            ProcessOnlineFrameCmd(e.Uri.ToString());
            e.Cancel = true;
        }



        /// <summary>
        /// The data: check lets the string loaded by NavigateToString display; any other target is
        /// cancelled here and handled as a command or external link.
        /// </summary>
        private void webView2_onNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            if (e.Uri.ToString().Substring(0, 5) == "data:")
            {
                e.Cancel = false;
                return;
            }
            ProcessOnlineFrameCmd(e.Uri.ToString());
            e.Cancel = true;
        }



        private void webView2_onNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            bool success = e.IsSuccess;
        }



        /// <summary>Update Informationen für Komponenten anzeigen
        /// </summary>
        public void SetupComponentUpdateInfo(bool forceFirmwareOK = false)
        {
            // Compares the server's driver package ("dp" application object) and the firmware for
            // this reader's HWtag with the local versions, and for each shows either an update
            // button or a status label. The combined result picks the status text. Callers pass
            // forceFirmwareOK true right after a successful firmware update, which hides the
            // firmware offer whatever the versions say.
            App.Log.Debug(String.Format("PageReaderConnected.SetupComponentUpdateInfo (force={0}) - Start", forceFirmwareOK));
            bool updateAvailable = false;
            ServerObject serverDriverPackageObj = App.UpdateServerManager.GetServerObject(ServerObject.ObjectType.Application, "dp");
            // A missing server object counts as no update; the version objects are compared with
            // their > operator.
            if ((serverDriverPackageObj != null) && (serverDriverPackageObj._versionOnServer > ParameterManager.DriverPackageVersion))
            {
                // DP Update anbieten
                App.Log.Debug("dp-package update available - local:" + ParameterManager.DriverPackageVersion.GetAsString(3) + " server:" + serverDriverPackageObj._versionOnServer.GetAsString(3));
                labStatusDriverPackageL1.Visibility = Visibility.Collapsed;
                butUpdateDriverPackageL1.Visibility = Visibility.Visible;
                updateAvailable = true;
            }
            else
            {
                string s = (serverDriverPackageObj != null) ? serverDriverPackageObj._versionOnServer.GetAsString(3) : "null";
                App.Log.Debug("dp-package update NOT available - local:" + ParameterManager.DriverPackageVersion.GetAsString(3) + " server:" + s);
                labStatusDriverPackageL1.Visibility = Visibility.Visible;
                butUpdateDriverPackageL1.Visibility = Visibility.Collapsed;
            }
            ServerObject serverFirmwareObj = App.UpdateServerManager.GetServerObject(ServerObject.ObjectType.ReaderFirmware, _readerData.HWtag);
            bool firmwareUpdateAvailable = false;
            // Any exception while comparing firmware versions is swallowed and counts as no update
            // available.
            try
            {
                if ((serverFirmwareObj != null) && (serverFirmwareObj._versionOnServer != null) && (_readerData.FirmwareVersion < serverFirmwareObj._versionOnServer) && (forceFirmwareOK == false))
                {
                    firmwareUpdateAvailable = true;
                }
            }
            catch { }
            if (firmwareUpdateAvailable == true)
            {
                // Firmware Update anbieten
                App.Log.Debug("firmware update available - local:" + _readerData.FirmwareVersion.GetAsString(3) + " server:" + serverFirmwareObj._versionOnServer.GetAsString(4));
                labStatusDriverFirmwareL1.Visibility = Visibility.Collapsed;
                butUpdateDriverFirmwareL1.Visibility = Visibility.Visible;
                updateAvailable = true;
            }
            else
            {
                // The log shows "null" when the server has no firmware object or no version for
                // it.
                string s = (serverFirmwareObj != null) && (serverFirmwareObj._versionOnServer != null) ? serverFirmwareObj._versionOnServer.GetAsString(3) : "null";
                App.Log.Debug("firmware update NOT available - local:" + _readerData.FirmwareVersion.GetAsString(3) + " server:" + s);
                labStatusDriverFirmwareL1.Visibility = Visibility.Visible;
                butUpdateDriverFirmwareL1.Visibility = Visibility.Collapsed;
            }

            // Server versions are shown only in debug mode; otherwise the version labels are
            // cleared.
            if (ParameterManager.IsDebug)
            {
                labDriverFirmwareVersionL1.Content = (serverFirmwareObj != null) && (serverFirmwareObj._versionOnServer != null) ? "Version: " + serverFirmwareObj._versionOnServer.GetAsString(3): "null";
                labDriverPackageVersionL1.Content = serverDriverPackageObj != null ? "Version: " + serverDriverPackageObj._versionOnServer.GetAsString(3) : "null";
            }
            else
            {
                labDriverFirmwareVersionL1.Content = "";
                labDriverPackageVersionL1.Content = "";
            }
            // The status tag depends on whether either component, package or firmware, can be
            // updated.
            string langStatusTag = "";
            string langStatusText = "";
            if (updateAvailable == true)
            {
                langStatusTag = "Status.L1.UpdatesAvailable";
            }
            else
            {
                langStatusTag = "Status.L1.NoUpdatesAvailable";
            }
            langStatusText = LanguageManager.T(LM_SECTION, langStatusTag, LanguageManager.MissingTagResponse.Text);

            HtmlRichTextBoxBehavior.SetText(rtbStatusL1, langStatusText);
            App.Log.Debug(" - langTag:  [" + langStatusTag + "]");
            App.Log.Debug(" - langText: [" + langStatusText + "]");
            App.Log.Debug(String.Format("PageReaderConnected.SetupComponentUpdateInfo (updateAvailable={0}) - Stop", updateAvailable));
        }


        /// <summary>Dialog Update Steuerelemente mit Language Manager setzen
        /// </summary>
        public void SetupLang()
        {
            // Applies language texts to every control under topStackPanel from this page's
            // section; the two rich text boxes get their texts separately through
            // HtmlRichTextBoxBehavior.
            LanguageManager.SetupControls(topStackPanel, LM_SECTION);
            HtmlRichTextBoxBehavior.SetText(rtbTagDriverPackageL1, LanguageManager.T(LM_SECTION, "rtbTagDriverPackageL1", LanguageManager.MissingTagResponse.Text));
            HtmlRichTextBoxBehavior.SetText(rtbTagDriverFirmwareL1, LanguageManager.T(LM_SECTION, "rtbTagDriverFirmwareL1", LanguageManager.MissingTagResponse.Text));
        }



        /// <summary>
        /// Picks the border colour from the language tag for the message type and shows the frame
        /// only when there is text. A tag value that is not a valid colour string makes
        /// ColorConverter throw, and that exception reaches the caller.
        /// </summary>
        private void SetOfflineMessageFrame(EMessageType messageType, string message = null)
        {
            string col = "#FF0000"; // error/hide

            switch (messageType)
            {
                case EMessageType.OK:
                    col = LanguageManager.T(LM_SECTION, "OfflineMessageFrame.Type.OK.Color", LanguageManager.MissingTagResponse.Text);
                    break;
                case EMessageType.Warning:
                    col = LanguageManager.T(LM_SECTION, "OfflineMessageFrame.Type.Warning.Color", LanguageManager.MissingTagResponse.Text);
                    break;
                case EMessageType.Error:
                    col = LanguageManager.T(LM_SECTION, "OfflineMessageFrame.Type.Error.Color", LanguageManager.MissingTagResponse.Text);
                    break;
                case EMessageType.Info:
                    col = LanguageManager.T(LM_SECTION, "OfflineMessageFrame.Type.Info.Color", LanguageManager.MissingTagResponse.Text);
                    break;
                default: 
                    break;
            }
            messageOfflineFrameBorder.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(col));
            // A null or empty message collapses the frame, which is how EMessageType.Hide calls
            // without text hide it.
            messageOfflineFrameBorder.Visibility = (message == null) | (message == "") ? Visibility.Collapsed : Visibility.Visible;
            labelMessageOfflineFrame.Content = message;
        }



        /// <summary>
        /// When ToolHelper.IsRemoteSession reports a remote session, the remote notice page is
        /// loaded into remoteFrame; otherwise the frame stays collapsed and gets no source.
        /// </summary>
        public void SetupRemoteFrame()
        {
            bool isRemote = ToolHelper.IsRemoteSession(true);
            remoteFrame.Visibility = isRemote ? Visibility.Visible : Visibility.Collapsed;
            if (isRemote == true)
            {
                remoteFrame.Source = new System.Uri("/Pages/CardReader/FramePageRemote.xaml", UriKind.RelativeOrAbsolute);
            }
        }



        /// <summary>
        /// The FunctionData comes from the button's DataContext, set by SetFunctionLine. Only the
        /// display changes here: a notice appears, the message frame hides and the line goes back
        /// to NotLicensed. No name is passed, so the name label keeps its text.
        /// </summary>
        private void butCancelLicenseProcess_onClick(object sender, RoutedEventArgs e)
        {
            ReaderDeviceObj.FunctionData fd = (sender as Button).DataContext as ReaderDeviceObj.FunctionData;
            DialogNotify.DoNotify(LanguageManager.T(LM_SECTION, "Message.Notify.LicenseProcessCanceled", LanguageManager.MissingTagResponse.Text),
                LanguageManager.I(LM_SECTION, "Message.Notify.LicenseProcessCanceled.Timeout"), DialogNotify.ShowMode.Always);
            SetOfflineMessageFrame(EMessageType.Hide);
            SetFunctionLine(fd._idxUI, EFunctionMode.NotLicensed);
        }



        /// <summary>
        /// A button without FunctionData, that is a line not set up by SetupFunctionLines, is
        /// ignored. Otherwise the line switches to the started state, the buying process starts,
        /// and a continuing check reports its results to OnLicenseStatusChanged.
        /// </summary>
        private void buttonLicense_onClick(object sender, RoutedEventArgs e)
        {
            ReaderDeviceObj.FunctionData fd = (sender as Button).DataContext as ReaderDeviceObj.FunctionData;
            if (fd == null)
            {
                return;
            }
            uint fid = fd._fid;
            SetFunctionLine(fd._idxUI, EFunctionMode.LiceningProcessStarted, fd._name);
            ServerReaderFunctionObj serverReaderFunctionObj = ServerReaderFunctionManager.GetServerReaderFunctionObj(_readerData, fid);
            serverReaderFunctionObj.StartBuyingProccess();
            serverReaderFunctionObj.StartCheck(ServerReaderFunctionObj.Modus.CheckContinueOnlyLicensed, OnLicenseStatusChanged);
        }



        /// <summary>
        /// Can be called from a background thread; BeginInvoke queues the work on the UI thread
        /// without blocking the caller. Licensed applies the server licence data, shows an OK
        /// message and redraws the lines; NotLicensed only redraws; Error and any other status show
        /// an error message.
        /// </summary>
        private void OnLicenseStatusChanged(ServerReaderFunctionObj serverReaderFunctionObj, ServerReaderFunctionObj.OnlineLicenseStatus licenseStatus)
        {
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                EMessageType msgType = EMessageType.Unknown;
                string msgTag = "";
                try
                {
                    switch (licenseStatus)
                    {
                        case ServerReaderFunctionObj.OnlineLicenseStatus.Licensed:
                            bool readOK = false;
                            try
                            {
                                msgTag = "Message.OfflineMessageFrame.FunctionLicensed.InProgress";
                                msgType = EMessageType.Info;
                                readOK = true;
                            }
                            catch (UmdfException uex)
                            {
                                UmdfException.LogException(uex);
                            }
                            catch (Exception ex)
                            {
                                UmdfException.LogException(ex);
                            }
                            if (readOK == true)
                            {
                                msgTag = "Message.OfflineMessageFrame.FunctionLicensed.OK";
                                msgType = EMessageType.OK;
                                _readerData.ActiveFunctionLicense(serverReaderFunctionObj._fid, serverReaderFunctionObj._funcLicData);
                            }
                            else
                            {
                                msgTag = "Message.OfflineMessageFrame.FunctionLicensed.Error0";
                                msgType = EMessageType.Error;
                            }
                            SetupFunctionLines();
                            break;
                        case ServerReaderFunctionObj.OnlineLicenseStatus.NotLicensed:
                            SetupFunctionLines();
                            break;
                        case ServerReaderFunctionObj.OnlineLicenseStatus.Error:
                        default:
                            msgTag = "Message.OfflineMessageFrame.FunctionLicensed.Error1";
                            msgType = EMessageType.Error;
                            break;
                    }
                    // Unknown marks a status that needs no message, as for NotLicensed;
                    // %FUNC_NAME% in the text is replaced by the server object's function name.
                    if (msgType != EMessageType.Unknown)
                    {
                        string msg = LanguageManager.T(LM_SECTION, msgTag, LanguageManager.MissingTagResponse.Text)
                            .Replace("%FUNC_NAME%", serverReaderFunctionObj._funcName);
                        SetOfflineMessageFrame(msgType, msg);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception inside the queued work is logged here and not passed on.
                    App.Log.Error("#Error in PageStartReader.OnLicenseStatusChanged");
                    UmdfException.LogException(ex);
                }
            }));
        }



        /// <summary>
        /// The expert section follows the toggle; SetupPage collapses it again on every build.
        /// </summary>
        private void toggleButtonExpert_onClick(object sender, RoutedEventArgs e)
        {
            spExpert.Visibility = toggleButtonExpert.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        }



        /// <summary>
        /// Finds line idx by control name: border b_{idx}_1 holds the name label and b_{idx}_2
        /// holds the status label, licence button, checking label and cancel button. For idx 3 it
        /// looks for "b_3_1", "_labFunctionName_3", "butLicence_3" and so on. Returns false when
        /// any lookup or cast fails, which HideAllFunctionLines uses to find where the lines end.
        /// </summary>
        private bool SetFunctionLine(int idx, EFunctionMode mode, string functionName = null, object ctx = null)
        {
            bool ret = false;
            bool visible = true;
            try
            {
                string tagLine = string.Format("b_{0}_1", idx);
                Border borderLic = (Border)Tools.UIChildFinder.FindChild(gridReaderData, tagLine, typeof(Border));
                if (borderLic == null)
                {
                    // Throwing sends a missing line to the catch block, so the method returns
                    // false.
                    throw new Exception("No such line");
                }
                string tagLine2 = string.Format("b_{0}_2", idx);
                Border borderLic2 = (Border)Tools.UIChildFinder.FindChild(gridReaderData, tagLine2, typeof(Border));
                string tagName = string.Format("_labFunctionName_{0}", idx);
                Label labName = (Label)Tools.UIChildFinder.FindChild(borderLic, tagName, typeof(Label));
                string tagLabel = string.Format("labLicenced_{0}", idx);
                Label label = (Label)Tools.UIChildFinder.FindChild(borderLic2, tagLabel, typeof(Label));
                string tagButton = string.Format("butLicence_{0}", idx);
                Button button = (Button)Tools.UIChildFinder.FindChild(borderLic2, tagButton, typeof(Button));
                string tagButCancle = string.Format("butCancelLicenseProcess_{0}", idx);
                Button buttonCancel = (Button)Tools.UIChildFinder.FindChild(borderLic2, tagButCancle, typeof(Button));
                string tagChecking = string.Format("labChecking_{0}", idx);
                Label labelChecking = (Label)Tools.UIChildFinder.FindChild(borderLic2, tagChecking, typeof(Label));
                // Texts are set again on every call, so the line always uses the active language.
                button.Content = LanguageManager.T(LM_SECTION, "Text.ButLabelFuncLicenced", LanguageManager.MissingTagResponse.Text);
                label.Content = LanguageManager.T(LM_SECTION, "Text.LabFuncLicenced", LanguageManager.MissingTagResponse.Text);
                buttonCancel.Content = LanguageManager.T(LM_SECTION, "Text.ButLabelFuncCancelLicenceProcess", LanguageManager.MissingTagResponse.Text);
                labelChecking.Content = LanguageManager.T(LM_SECTION, "Text.LabFuncChecking", LanguageManager.MissingTagResponse.Text);
                // A null name keeps the existing label text and turns into "" for the %FUNC_NAME%
                // replacement below.
                if (functionName != null)
                {
                    labName.Content = functionName;
                }
                else
                {
                    functionName = "";
                }

                // All four status controls are hidden first, so exactly one of them, or none, is
                // visible after the switch.
                label.Visibility = Visibility.Collapsed;
                button.Visibility = Visibility.Collapsed;
                buttonCancel.Visibility = Visibility.Collapsed;
                labelChecking.Visibility = Visibility.Collapsed;

                switch (mode)
                {
                    case EFunctionMode.Licensed:
                        label.Visibility = Visibility.Visible;
                        break;
                    case EFunctionMode.Checking:
                        labelChecking.Visibility = Visibility.Visible;
                        break;
                    case EFunctionMode.LiceningProcessStarted:
                        buttonCancel.Visibility = Visibility.Visible;
                        // Starting a licence process also puts an info message naming the function
                        // into the offline frame.
                        SetOfflineMessageFrame(EMessageType.Info, LanguageManager.T(LM_SECTION, "Message.OfflineMessageFrame.FunctionLicensed.Started", LanguageManager.MissingTagResponse.Text)
                            .Replace("%FUNC_NAME%", functionName));
                        break;
                    case EFunctionMode.NotLicensed:
                        button.Visibility = Visibility.Visible;
                        break;
                    default:
                        // NotAvailable and Unknown hide both borders of the line.
                        visible = false;
                        break;
                }
                borderLic.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
                borderLic2.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
                // Attaching the FunctionData lets the click handlers find their function; calls
                // without ctx keep the one attached earlier.
                if (ctx != null)
                {
                    button.DataContext = ctx;
                    buttonCancel.DataContext = ctx;
                }
                if (idx == 1)
                {
                    Border border = (Border)Tools.UIChildFinder.FindChild(gridReaderData, "b_1_0", typeof(Border));
                    border.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
                }
                ret = true;
            }
            catch (Exception)
            {
            }
            return ret;
        }



        /// <summary>
        /// Hides lines from 1 upward until SetFunctionLine fails or 99 is reached. With the page's
        /// ten lines, idx 11 fails and ends the loop.
        /// </summary>
        private void HideAllFunctionLines()
        {
            int idx = 1;
            do
            {
                if (SetFunctionLine(idx, EFunctionMode.NotAvailable) == false)
                {
                    break;
                }
                idx++;
            } while (idx < 100);
        }



        private void butCheckUpdate_onClick(object sender, RoutedEventArgs e)
        {
            // Switching panels runs SetupPage again, so the update panel shows freshly read reader
            // data; the notice command "cmd:but_update" ends up here too.
            SetLevel(ELayoutLevel.Level1);
        }



        private void butTestReader_onClick(object sender, RoutedEventArgs e)
        {
            // ATR notices are switched off only for the length of the DoTest call and switched on
            // again afterwards.
            _showAtrNotifications = false;
            DialogReaderTest.DoTest(_readerData);
            _showAtrNotifications = true;
        }


        private void butOpenOperationManual_onClick(object sender, RoutedEventArgs e)
        {
            // The manual URL is chosen by product string. If reading ProductString throws, a name
            // is built from "DESCTCJ" and the pseudo hardware tag for the PC/SC reader name; if
            // that also throws, prodName stays empty.
            DialogNotify.DoNotify(LanguageManager.T(LM_SECTION, "Message.Notify.OperationManualOpened.Text", LanguageManager.MissingTagResponse.Text),
                LanguageManager.I(LM_SECTION, "Message.Notify.OperationManualOpened.TimeOut"), DialogNotify.ShowMode.Always);
            string prodName = "";
            try
            {
                prodName = _readerData.ProductString;
            }
            catch
            {
                try
                {
                    prodName = "DESCTCJ" + ReaderNoDeviceInterfacePcSc.GetPseudoHwTagByPcScReaderName(_readerData.PcScReaderName);
                }
                catch { }
            }
            ToolHelper.OpenBrowser(App.UpdateServerManager.GetManualUrl(prodName));
        }


        /// <summary>Service Tool öffnen
        /// </summary>
        private void butReaderSupport_onClick(object sender, RoutedEventArgs e)
        {
            ToolHelper.StartSupportTool();
        }



        private void butInstallFirmwareByFile_onClick(object sender, RoutedEventArgs e)
        {
            // The user picks a firmware file with the ".brabenia" default extension and a filter
            // from the language texts. After a successful update, the firmware offer is cleared
            // and the page is rebuilt to read the new reader state.
            OpenFileDialog op = new OpenFileDialog();
            op.FileName = "";
            op.DefaultExt = ".brabenia";
            op.Filter = LanguageManager.T(LM_SECTION, "OpenBrabeniaFileDlg.BrabeniaFileFilter", LanguageManager.MissingTagResponse.Text);
            bool? res = op.ShowDialog();
            if (res == true)
            {
                if (DialogUpdateFirmware.DoFirmwareUpdate(_readerData, op.FileName))
                {
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        SetupComponentUpdateInfo(true);
                        SetupPage();
                    }));
                }
            }
        }



        /// <summary>
        /// On enables the slider, refreshes its tooltip and writes the value; Off disables and dims
        /// the slider. Both paths then write the timeout with the off flag set or cleared.
        /// Exceptions, including reader write errors, are swallowed, so the button can show a state
        /// the reader did not accept.
        /// </summary>
        private void butExtReaderDisplayTimeoutOnOff_onClick(object sender, RoutedEventArgs e)
        {
            try
            {
                if (butExtReaderDisplayTimeoutOnOff.IsChecked == true)
                {
                    butExtReaderDisplayTimeoutOnOff.Content = LanguageManager.T("Common", "Button.On", LanguageManager.MissingTagResponse.Text);
                    sliderExtReaderDisplayTimeout.IsEnabled = true;
                    sliderExtReaderDisplayTimeout.Opacity = 1.0;
                    sliderExtReaderDisplayTimeout_onValueChanged(null, null);
                }
                else
                {
                    butExtReaderDisplayTimeoutOnOff.Content = LanguageManager.T("Common", "Button.Off", LanguageManager.MissingTagResponse.Text);
                    sliderExtReaderDisplayTimeout.IsEnabled = false;
                    sliderExtReaderDisplayTimeout.Opacity = 0.3;
                }
                setDisplayTimeOutValue();
            }
            catch (Exception)
            {
            }
        }



        /// <summary>
        /// Encodes the slider position for the reader as minutes times 60, with the top bit set
        /// when the toggle is off, and writes it to the reader only after setup, so a timeout that
        /// no slider entry matches is kept. Example: index 2 gives 3 * 60 = 180 seconds; with the toggle off
        /// that becomes 180 | 0x80000000 = 0x800000B4. An index past the table throws, and both
        /// callers catch it.
        /// </summary>
        private uint setDisplayTimeOutValue()
        {
            uint val = 0;
            uint idx = (uint)sliderExtReaderDisplayTimeout.Value;
            val = _displayTimeOutValues[idx] * 60;
            if (butExtReaderDisplayTimeoutOnOff.IsChecked != true)
            {
                val |= 0x80000000;
            }
            if (_isSetup == false)
            {
                _readerData.SetDisplayTimeout(val);
            }
            return val;
        }



        private void sliderExtReaderDisplayTimeout_onValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            try
            {
                // The range is set again on every change to match the table, 0 to 3. Changing
                // Maximum can coerce Value and raise this handler again.
                sliderExtReaderDisplayTimeout.Minimum = 0;
                sliderExtReaderDisplayTimeout.Maximum = _displayTimeOutValues.Count() - 1;
                uint idx = (uint)sliderExtReaderDisplayTimeout.Value;
                uint val = _displayTimeOutValues[idx];
                // The language text is used as a format string with the minutes value in place of
                // {0}.
                string tt = string.Format(LanguageManager.T(LM_SECTION, "SliderDisplayTimeout.ToolTip.Minutes", LanguageManager.MissingTagResponse.Text), val);
                sliderExtReaderDisplayTimeout.ToolTip = tt;
                setDisplayTimeOutValue();
            }
            catch (Exception)
            {
            }
        }



        /// <summary>
        /// Writes the buzzer state matching the toggle; SetupPage sets IsChecked from BuzzerOnOff
        /// == 1 before calling this. Any exception from the reader is swallowed.
        /// </summary>
        private void butExtReaderInteralSound_onClick(object sender, RoutedEventArgs e)
        {
            try
            {
                if (butExtReaderInteralSoundOnOff.IsChecked == true)
                {
                    butExtReaderInteralSoundOnOff.Content = LanguageManager.T("Common", "Button.On", LanguageManager.MissingTagResponse.Text);
                    _readerData.SetBuzzerOnOff(true);
                }
                else
                {
                    butExtReaderInteralSoundOnOff.Content = LanguageManager.T("Common", "Button.Off", LanguageManager.MissingTagResponse.Text);
                    _readerData.SetBuzzerOnOff(false);
                }
            }
            catch
            {
            }
        }



        /// <summary>
        /// Writes no value; after setup, any movement calls ToolHelper.ShowWaitForPM.
        /// </summary>
        private void sliderExtReaderInteralSound_onValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isSetup == false)
            {
                ToolHelper.ShowWaitForPM();
            }
        }



        /// <summary>
        /// Writes only after setup; the slider value is cut to a uint, so 37.8 becomes 37.
        /// </summary>
        private void sliderExtReaderDisplayLight_onValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            try
            {
                if (_isSetup == false)
                {
                    _readerData.SetDisplayBacklight((uint)sliderExtReaderDisplayLight.Value);
                }
            }
            catch (Exception)
            {
            }
        }



        /// <summary>
        /// Same rule as the backlight slider: no write during setup, and the value is cut to a
        /// whole number.
        /// </summary>
        private void sliderExtReaderDisplayContrast_onValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            try
            {
                if (_isSetup == false)
                {
                    _readerData.SetDisplayContrast((uint)sliderExtReaderDisplayContrast.Value);
                }
            }
            catch (Exception)
            {
            }
        }



        /// <summary>
        /// Raised by ReaderDeviceObj, possibly off the UI thread, hence Dispatcher.Invoke. An empty
        /// ATR means the card was released; anything else means a card was inserted. The ATR label
        /// is updated in both cases.
        /// </summary>
        public void onAtrChanged(string atr)
        {
            if (_showAtrNotifications == false)
            {
                return;
            }
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                if (atr == "")
                {
                    DialogNotify.DoNotify(LanguageManager.T(LM_SECTION, "Message.Notify.CardReleased", LanguageManager.MissingTagResponse.Text),
                        LanguageManager.I(LM_SECTION, "Message.Notify.CardReleased.TimeOut"), DialogNotify.ShowMode.Always);
                }
                else
                {
                    DialogNotify.DoNotify(LanguageManager.T(LM_SECTION, "Message.Notify.CardInserted", LanguageManager.MissingTagResponse.Text),
                        LanguageManager.I(LM_SECTION, "Message.Notify.CardInserted.TimeOut"), DialogNotify.ShowMode.Always);
                }
                labExtAtr.Content = atr;
            }));
        }

        private void Page_onLoaded(object sender, RoutedEventArgs e)
        {
        }

        private void Page_onUnLoaded(object sender, RoutedEventArgs e)
        {
        }

        private void butBackToL0_onClick(object sender, RoutedEventArgs e)
        {
            // Going back also rebuilds the page through SetLevel.
            SetLevel(ELayoutLevel.Level0);
        }



        private void butInfosForUpdate_onClick(object sender, RoutedEventArgs e)
        {
            // Opens the same version info URL whose presence enables butCheckUpdate.
            DialogNotify.DoNotify(LanguageManager.T(LM_SECTION, "Message.Notify.OpenInfoUpdate", LanguageManager.MissingTagResponse.Text),
                LanguageManager.I(LM_SECTION, "Message.Notify.OpenInfoUpdate.TimeOut"), DialogNotify.ShowMode.Always);
            ToolHelper.OpenBrowser(App.UpdateServerManager.GetUrl(UmdfUpdateServerManager.AppUrl.VersionInfo));
        }



        /// <summary>
        /// SetupPage runs before the panels switch, so every change of level reloads reader data,
        /// starts the browser control again and fetches the notice frame again.
        /// </summary>
        private void SetLevel(ELayoutLevel level)
        {
            SetupPage();
            if (level == ELayoutLevel.Level0)
            {
                mainStackPanelLevel0.Visibility = Visibility.Visible;
                mainStackPanelLevel1.Visibility = Visibility.Collapsed;
            }
            else
            {
                mainStackPanelLevel0.Visibility = Visibility.Collapsed;
                mainStackPanelLevel1.Visibility = Visibility.Visible;
            }
        }


        private void butReaderPinDialogTest_onClick(object sender, RoutedEventArgs e)
        {
            // Writes the text "#100" to the file named by ParameterManager.UiDpccDataFileNamePath;
            // the button is enabled only while the PIN dialog is on.
            File.WriteAllText(ParameterManager.UiDpccDataFileNamePath, "#100");
        }


        private void butReaderPinDialog_onClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only after setup: the setting is stored in ParameterManager and
                // GlobalSettings.SettingsChanged announces it; the button text is set in
                // SetupButReaderPinDialog.
                if (_isSetup == false)
                {
                    ParameterManager.PinDialog = butReaderPinDialog.IsChecked == true;
                    GlobalSettings.SettingsChanged("dpcc");
                }
            }
            catch (Exception)
            {
            }
        }



        private void butExtReaderLangSupportLab_onClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Same pattern as the PIN dialog toggle: store the speech setting, then announce
                // the change.
                if (_isSetup == false)
                {
                    ParameterManager.SpeechSupport = butExtReaderLangSupportLab.IsChecked == true;
                    GlobalSettings.SettingsChanged("dpcc");
                }
            }
            catch (Exception)
            {
            }
        }


        public void SetupButExtReaderLangSupportLab()
        {
            // Reads the speech setting and sets the toggle state and its On/Off text from the
            // "Common" language section.
            butExtReaderLangSupportLab.IsChecked = ParameterManager.SpeechSupport;
            if (ParameterManager.SpeechSupport == true)
            {
                butExtReaderLangSupportLab.Content = LanguageManager.T("Common", "Button.On", LanguageManager.MissingTagResponse.Text);
            }
            else
            {
                butExtReaderLangSupportLab.Content = LanguageManager.T("Common", "Button.Off", LanguageManager.MissingTagResponse.Text);
            }
        }


        public void SetupButReaderPinDialog()
        {
            // The test button is enabled only while the PIN dialog is switched on.
            butReaderPinDialog.IsChecked = ParameterManager.PinDialog;
            if (ParameterManager.PinDialog == true)
            {
                butReaderPinDialog.Content = LanguageManager.T("Common", "Button.On", LanguageManager.MissingTagResponse.Text);
                butReaderPinDialogTest.IsEnabled = true;
            }
            else
            {
                butReaderPinDialog.Content = LanguageManager.T("Common", "Button.Off", LanguageManager.MissingTagResponse.Text);
                butReaderPinDialogTest.IsEnabled = false;
            }
        }


        private void Page_onIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Reads _readerData, which exists once the constructor has built the page.
            Console.WriteLine(String.Format("Page_onIsVisibleChanged ({0}, {1}", _readerData.ReaderName, (bool)e.NewValue));
            if ((bool)e.NewValue == true)
            {
                // Becoming visible ends the setup phase, so from now on the guarded slider and
                // toggle handlers act; turning invisible does not set the flag again.
                _isSetup = false;
            }
        }



        private void UpdateServerObj(ServerObject serverObj)
        {
            // A new progress window for each download. The status is reset to NotDownloaded so an
            // earlier download is fetched again, and _downloadHandled is cleared so the next Downloaded
            // status is acted on. The 100 ms sleep runs on the calling thread before the download
            // starts reporting to OnDownloadProgress.
            _dialogDriverPackageDownload = new DialogDriverPackageDownload(DialogDriverPackageDownload.Mode.DriverPackage);
            serverObj._objectStatus = ServerObject.ObjectStatus.NotDownloaded;
            _downloadHandled = false;
            ProgressWindowShow(true);
            Thread.Sleep(100);
            serverObj.StartDownload(OnDownloadProgress);
        }



        private void butUpdateDriverPackageL1_onClick(object sender, RoutedEventArgs e)
        {
            // The driver package is the application object "dp", the same one
            // SetupComponentUpdateInfo compares.
            UpdateServerObj(App.UpdateServerManager.GetServerObject(ServerObject.ObjectType.Application, "dp"));
        }



        private void butUpdateDriverFirmwareL1_onClick(object sender, RoutedEventArgs e)
        {
            ServerObject so = App.UpdateServerManager.GetServerObject(ServerObject.ObjectType.ReaderFirmware, _readerData.HWtag);
            // The firmware object carries this page's reader data so the install step in
            // OnDownloadProgress knows which reader to update.
            so._readerData = _readerData;
            UpdateServerObj(so);
        }



        public void ProgressWindowShow(bool show)
        {
            // Runs through Dispatcher.Invoke so the download callback can call it from any thread.
            // Exceptions are swallowed; WPF, for instance, refuses to show a window again once it
            // has been closed.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                try
                {
                    if (show == true)
                    {
                        _dialogDriverPackageDownload.Owner = Application.Current.MainWindow;
                        _dialogDriverPackageDownload.Show();
                    }
                    else
                    {
                        _dialogDriverPackageDownload.Close();
                    }
                }
                catch (Exception)
                {
                }
            }));
        }



        public void OnDownloadProgress(ServerObject serverObj, int percentage)
        {
            // Driven by the server object's status: Downloading passes the percentage on,
            // Downloaded starts installation once, and any other status closes the progress window
            // and shows a download error.
            switch (serverObj._objectStatus)
            {
                case ServerObject.ObjectStatus.Downloading:
                    _dialogDriverPackageDownload.OnDownloadProgress(serverObj, percentage);
                    break;
                case ServerObject.ObjectStatus.Downloaded:
                    if (_downloadHandled == false)
                    {
                        _downloadHandled = true;
                        // An application package closes the progress window and asks in a modal
                        // dialog; only a confirmed dialog starts StartInstallApplication(true).
                        if (serverObj._objectType == ServerObject.ObjectType.Application)
                        {
                            /// Install DP
                            ProgressWindowShow(false);
                            Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                _dialogInstallDriverPackage = new DialogInstallDriverPackage(DialogInstallDriverPackage.Mode.InstallDriverPackage);
                                if (_dialogInstallDriverPackage.ShowDialog() == true)
                                {
                                    serverObj.StartInstallApplication(true);
                                }
                            }));
                        }
                        else
                        {
                            /// firmware install
                            Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                ProgressWindowShow(false);
                                DialogInstallDriverPackage dialogInstallDriverPackage = new DialogInstallDriverPackage(DialogInstallDriverPackage.Mode.InstallFirmware);
                                if (dialogInstallDriverPackage.ShowDialog() == true)
                                {
                                    if (DialogUpdateFirmware.DoFirmwareUpdate(serverObj._readerData, serverObj.LocalFilePath) == true)
                                    {
                                        Application.Current.Dispatcher.Invoke(new Action(() =>
                                        {
                                            SetupComponentUpdateInfo(true);
                                            SetupPage();
                                        }));
                                    }
                                }
                            }));
                        }
                    }
                    break;
                default:
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        ProgressWindowShow(false);
                        // DefaultDesktopOnly shows the message box on the default desktop and does
                        // not tie it to a window of this application.
                        MessageBox.Show(LanguageManager.T(LM_SECTION, "Message.Error.Download", LanguageManager.MissingTagResponse.Text),
                            LanguageManager.T("Common", "DmName", LanguageManager.MissingTagResponse.Text),
                            MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None, MessageBoxOptions.DefaultDesktopOnly);
                    }));
                    break;
            }
        }


        private void Page_onFocusableChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }
    }
}
