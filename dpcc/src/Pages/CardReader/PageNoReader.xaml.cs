/*
 * Builds the page shown when no card reader is found: localized texts, a support button, a link
 * handler for the rich text and, only in remote sessions, an embedded diagnostics frame. The
 * constructor sets up the texts first and then applies the server control value that can disable
 * support.
 */
using driverPackageControlCenter.Core;
using driverPackageControlCenter.Dialogs;
using driverPackageControlCenter.Tools;
using driverPackageControlCenter.Tools.HtmlConverter;
using System;
using System.Windows;
using System.Windows.Controls;

namespace driverPackageControlCenter.Pages.CardReader
{
    /// <summary>
    /// Interaction logic for PageNoReader.xaml
    /// </summary>
    public partial class PageNoReader : Page
    {
        public const string LM_SECTION = "PageNoReader";

        public PageNoReader()
        {
            InitializeComponent();
            SetupLang();

            if (App.UpdateServerManager.GetControlValue("system.support.disable"))
            {
                butSupport.IsEnabled = false;
            }
        }

        public void SetupLang()
        {
            // Setup text
            LanguageManager.SetupControls(mainStackPanel, LM_SECTION);

            // Setup remote frame
            SetupRemoteFrame();

            // Setup some behavior for riched text boxes
            HtmlRichTextBoxBehavior.CallOnCmdLinkClicked onCmd = new HtmlRichTextBoxBehavior.CallOnCmdLinkClicked(this.onCallCmdLink);
            // The delegate is passed through DataContext so that command links clicked in
            // rtbBlock1 reach onCallCmdLink.
            rtbBlock1.DataContext = onCmd;
        }

        public void SetupRemoteFrame()
        {
            bool remoteSession = ToolHelper.IsRemoteSession(true);
            this.remoteFrame.Visibility = remoteSession ? Visibility.Visible : Visibility.Collapsed;
            if (remoteSession)
            {
                // Navigating only here means the frame page, with its smart-card service probe, is
                // created only in remote sessions.
                this.remoteFrame.Source = new Uri("/Pages/CardReader/FramePageRemote.xaml", UriKind.RelativeOrAbsolute);
            }
        }

        private void buttonNoReaderHelp_onClick(object sender, RoutedEventArgs e)
        {
            ToolHelper.StartSupportTool();
        }

        public void onCallCmdLink(string uri)
        {
            // Drops the first four characters, so "abc:more_info" compares as "more_info". A uri
            // shorter than four characters throws, and other commands do nothing.
            if (uri.Substring(4) == "more_info")
            {
                // An empty URL means none is available, so a short notice is shown instead of
                // opening the browser.
                if (App.UpdateServerManager.GetUrl(UmdfUpdateServerManager.AppUrl.NoReader) != "")
                {
                    ToolHelper.OpenBrowser(App.UpdateServerManager.GetUrl(UmdfUpdateServerManager.AppUrl.NoReader));
                }
                else
                {
                    DialogNotify.DoNotify(LanguageManager.T("Common", "Message.NoInternet", LanguageManager.MissingTagResponse.Text), 2000, DialogNotify.ShowMode.Always);
                }
            }
        }
    }
}
