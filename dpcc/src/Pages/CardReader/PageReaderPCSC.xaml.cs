/*
 * Shows the PC/SC reader page. Setup localises everything under topStackPanel, colours and fills
 * the remote-session notice, and may disable the repair button based on a server control flag. The
 * manual button shows a timed notification and then opens the manual URL in the browser. The
 * repair button launches the support tool. The notice keeps the visibility set in XAML, because
 * Setup never changes it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using driverPackageControlCenter.Core;
using driverPackageControlCenter.Dialogs;
using driverPackageControlCenter.Tools;
using driverPackageControlCenter.Tools.HtmlConverter;

namespace driverPackageControlCenter.Pages.CardReader
{
    /// <summary>
    /// Interaktionslogik für PageReaderPCSC.xaml
    /// </summary>
    public partial class PageReaderPCSC : Page
    {
        /// <summary>
        /// Section key for every LanguageManager lookup on this page, including the remote-frame
        /// and notification tags.
        /// </summary>
        public const string LM_SECTION = "PageReaderPCSC";

        public PageReaderPCSC(uint idx)
        {
            InitializeComponent();
            Setup();

        }

        /// <summary>
        /// Runs once from the constructor. The support-flag check follows the try around the URL
        /// lookup, so it runs even if GetUrl or the HTML rendering throws.
        /// </summary>
        public void Setup()
        {
            LanguageManager.SetupControls(topStackPanel, LM_SECTION);

            remoteFrameBorder.BorderBrush = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(
                        LanguageManager.T(LM_SECTION, "Message.RemoteFrame.Color", LanguageManager.MissingTagResponse.Text)));

            try
            {
                string urlEnc = System.Net.WebUtility.HtmlEncode(App.UpdateServerManager.GetUrl(UmdfUpdateServerManager.AppUrl.VM));
                string text = LanguageManager.T(LM_SECTION, "Message.RemoteFrame.Text", LanguageManager.MissingTagResponse.Text)
                    .Replace("{url}", urlEnc);
                HtmlRichTextBoxBehavior.SetText(remoteTextBox, text);
            }
            catch { };

            // Only a true result disables the button; any other result leaves it as the XAML
            // made it.
            if (App.UpdateServerManager.GetControlValue("system.support.disable") == true)
            {
                butReaderSupport.IsEnabled = false;
            }
        }

        private void butTestReader_onClick(object sender, RoutedEventArgs e)
        {

        }

        private void butOpenOperationManual_onClick(object sender, RoutedEventArgs e)
        {
            // The notification is raised before the browser opens. Its timeout is read from the
            // same section as a number through LanguageManager.I.
            DialogNotify.DoNotify(
                LanguageManager.T(LM_SECTION, "Message.Notify.OperationManualOpened.Text", LanguageManager.MissingTagResponse.Text),
                LanguageManager.I(LM_SECTION, "Message.Notify.OperationManualOpened.TimeOut"),
                DialogNotify.ShowMode.Always);

            ToolHelper.OpenBrowser(App.UpdateServerManager.GetManualUrl(""));
        }

        private void butReaderSupport_onClick(object sender, RoutedEventArgs e)
        {
            ToolHelper.StartSupportTool();
        }

        private void toggleButtonExpert_onClick(object sender, RoutedEventArgs e)
        {

        }
    }
}
