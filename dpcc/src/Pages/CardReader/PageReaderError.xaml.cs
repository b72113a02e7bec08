/*
 * Shows the reader error page. Only when ToolHelper.IsRemoteSession(true) reports a remote session
 * does it reveal a bordered notice. The notice's colour and HTML text come from this page's
 * language section, with the VM URL inserted. The constructor localises the grid before
 * SetupRemoteFrame runs, so the notice is filled in after the localised labels.
 */
using System;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using driverPackageControlCenter.Core;
using driverPackageControlCenter.Dialogs;
using driverPackageControlCenter.Tools;
using driverPackageControlCenter.Tools.HtmlConverter;

namespace driverPackageControlCenter.Pages.CardReader
{
    /// <summary>
    /// Interaktionslogik für PageReaderError.xaml
    /// </summary>
    public partial class PageReaderError : Page
    {
        /// <summary>
        /// Section key for every LanguageManager lookup on this page; the language data must hold
        /// Message.RemoteFrame.Color and Message.RemoteFrame.Text under this name.
        /// </summary>
        public const string LM_SECTION = "PageReaderError";

        public PageReaderError()
        {
            InitializeComponent();

            LanguageManager.SetupControls(mainGrid, LM_SECTION);

            SetupRemoteFrame();
        }

        /// <summary>
        /// Each call recomputes visibility from the session check, but the border colour and text
        /// are only replaced when a remote session is found.
        /// </summary>
        public void SetupRemoteFrame()
        {
            bool remoteSession = ToolHelper.IsRemoteSession(true);

            remoteFrameBorder.Visibility = (remoteSession == false ?
                Visibility.Collapsed : Visibility.Visible);

            if (remoteSession == true)
            {
                // The colour tag must be a string ColorConverter can parse, e.g. '#FF0000' or
                // 'Red'; this line sits outside the try, so an unparsable value throws out of the
                // constructor.
                remoteFrameBorder.BorderBrush = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(
                        LanguageManager.T(LM_SECTION, "Message.RemoteFrame.Color", LanguageManager.MissingTagResponse.Text)));

                try
                {
                    // HTML-encoded because the text is rendered as HTML; e.g. a '&' in the URL
                    // becomes '&amp;' before it replaces {url}.
                    string urlEnc = System.Net.WebUtility.HtmlEncode(App.UpdateServerManager.GetUrl(UmdfUpdateServerManager.AppUrl.VM));
                    string text = LanguageManager.T(LM_SECTION, "Message.RemoteFrame.Text", LanguageManager.MissingTagResponse.Text)
                        .Replace("{url}", urlEnc);
                    // If the URL lookup or rendering throws, the catch below leaves the box empty
                    // while the border stays visible.
                    HtmlRichTextBoxBehavior.SetText(remoteTextBox, text);
                }
                catch { };
            }
        }
    }
}
