using driverPackageControlCenter.Core;
using driverPackageControlCenter.Dialogs;
using driverPackageControlCenter.Tools;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace driverPackageControlCenter.Pages.Main
{
    /// <summary>
    /// Interaction logic for MainPageAbout.xaml
    /// </summary>
    public partial class MainPageAbout : Page
    {
        // Language Manager
        private const String LM_SECTION = "PageAbout";

        private int _debugOnCount;

        public MainPageAbout()
        {
            InitializeComponent();
            _debugOnCount = 0;
        }
        private void Page_onLoaded(object sender, RoutedEventArgs e)
        {
            // Registers the callback first and then fills the UI right away. The page shows values
            // at once, and the callback refreshes them once the server manager's URLs are
            // available.
            App.UpdateServerManager.WaitForSetup(onUmdfUpdateServerManagerSetup, false);
            SetupUI();
        }

        /// <summary>
        /// Idempotent refresh that recomputes every label, visibility and button state from current
        /// values. Callers can therefore run it repeatedly.
        /// </summary>
        private void SetupUI()
        {
            LanguageManager.SetupControls(mainStackPanel, LM_SECTION);
            labVersionUMDF.Content = String.Format(LanguageManager.T(LM_SECTION, "VersionUMDF", LanguageManager.MissingTagResponse.Text), BRABENIA.ParameterManager.DriverPackageVersion.GetAsString(3));
            labVersionDm.Content = String.Format(LanguageManager.T(LM_SECTION, "VersionDm", LanguageManager.MissingTagResponse.Text), BRABENIA.ParameterManager.VersionExecutingAssembly.GetAsString(3));
            labCopyRight0.Content = LanguageManager.T(LM_SECTION, "labCopyRight0", LanguageManager.MissingTagResponse.Text).Replace("%CURRENT_YEAR%", DateTime.Now.Year.ToString());

            // The assembly version label shows in either beta or debug mode, while the debug panel
            // depends on IsDebug alone. Toggling debug therefore changes both.
            labVersionDm.Visibility = BRABENIA.ParameterManager.IsBeta | BRABENIA.ParameterManager.IsDebug ? Visibility.Visible : Visibility.Collapsed;
            spIsBeta.Visibility = BRABENIA.ParameterManager.IsBeta ? Visibility.Visible : Visibility.Collapsed;
            spDebug.Visibility = BRABENIA.ParameterManager.IsDebug ? Visibility.Visible : Visibility.Collapsed;

            labLastCtapiAccess.Content = BRABENIA.ParameterManager.CtapiLastAccess;
            labHtmlControl.Content = BRABENIA.ParameterManager.DpccWebBrowserControl.ToString() + " / V. " + BRABENIA.ParameterManager.DpccWebBrowserControlVersion;
            labSID.Content = BRABENIA.ParameterManager.SID.ToString() ?? "";

            // Each button is enabled only when its URL is non-empty. A button disabled here stays
            // disabled until SetupUI runs again and finds a URL.
            butLicenseAgreement.IsEnabled = App.UpdateServerManager.GetUrl(UmdfUpdateServerManager.AppUrl.Eula) != "";
            butDataProtection.IsEnabled = App.UpdateServerManager.GetUrl(UmdfUpdateServerManager.AppUrl.DataProtection) != "";
            butDownloadRemoteSupportTool.IsEnabled = App.UpdateServerManager.GetUrl(UmdfUpdateServerManager.AppUrl.RemoteTool) != "";
        }
        /// <summary>
        /// Ignores status and errInfo and just refreshes the page. Invoke runs SetupUI on the UI
        /// thread, which WPF requires for touching these controls.
        /// </summary>
        public void onUmdfUpdateServerManagerSetup(UmdfUpdateServerManager.Status status, object errInfo)
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                SetupUI();
            }));
        }
        /// <summary>
        /// All three link handlers follow the same pattern: show the common "OpenBrowser" notice,
        /// then open the URL fetched at click time.
        /// </summary>
        private void butLicense_onClick(object sender, RoutedEventArgs e)
        {
            DialogNotify.DoNotify(LanguageManager.T("Common", "OpenBrowser", LanguageManager.MissingTagResponse.Text), 2000, DialogNotify.ShowMode.Always);
            ToolHelper.OpenBrowser(App.UpdateServerManager.GetUrl(UmdfUpdateServerManager.AppUrl.Eula));
        }

        private void butDataProtection_onClick(object sender, RoutedEventArgs e)
        {
            DialogNotify.DoNotify(LanguageManager.T("Common", "OpenBrowser", LanguageManager.MissingTagResponse.Text), 2000, DialogNotify.ShowMode.Always);
            ToolHelper.OpenBrowser(App.UpdateServerManager.GetUrl(UmdfUpdateServerManager.AppUrl.DataProtection));
        }

        private void butDownloadRemoteSupportTool_onClick(object sender, RoutedEventArgs e)
        {
            DialogNotify.DoNotify(LanguageManager.T("Common", "OpenBrowser", LanguageManager.MissingTagResponse.Text), 2000, DialogNotify.ShowMode.Always);
            ToolHelper.OpenBrowser(App.UpdateServerManager.GetUrl(UmdfUpdateServerManager.AppUrl.RemoteTool));

        }

        /// <summary>
        /// Trace: clicks 1–2 are silent, clicks 3–7 show "count: n", click 8 toggles debug, and
        /// click 9 toggles it back.
        /// </summary>
        private void labCopyRight0_onMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this._debugOnCount++;
            if (this._debugOnCount > 7)
            {
                if (BRABENIA.ParameterManager.IsDebug)
                {
                    DialogNotify.DoNotify("Set Debug off", 2000, DialogNotify.ShowMode.Always);
                    BRABENIA.ParameterManager.IsDebug = false;
                } else
                {
                    DialogNotify.DoNotify("Set Debug on", 2000, DialogNotify.ShowMode.Always);
                    BRABENIA.ParameterManager.IsDebug = true;
                }
                // Rerunning SetupUI makes the visibility of spDebug and labVersionDm follow the
                // new IsDebug value.
                this.SetupUI();
            } else
            {
                if (this._debugOnCount > 2)
                {
                    DialogNotify.DoNotify(String.Format("count: {0}", this._debugOnCount), 2000, DialogNotify.ShowMode.Always);
                }
            }
        }
    }
}
