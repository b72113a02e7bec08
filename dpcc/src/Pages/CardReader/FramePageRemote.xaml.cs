/*
 * Shows remote-session diagnostics in a framed page: a localized hint with a link, the session ID,
 * user, domain and protocol type, and the result of a test connection to the smart-card service.
 * Everything is filled in once by the constructor after InitializeComponent, so the values reflect
 * the moment the page was loaded.
 */
using driverPackageControlCenter.Core;
using BRABENIA;
using driverPackageControlCenter.Dialogs;
using driverPackageControlCenter.Tools;
using driverPackageControlCenter.Tools.HtmlConverter;
using PCSC;
using PCSC.Exceptions;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace driverPackageControlCenter.Pages.CardReader
{
    /// <summary>
    /// Interaktionslogik für FramePageRemote.xaml
    /// </summary>
    public partial class FramePageRemote : Page
    {
        public const string LM_SECTION = "FrameRemote";
        
        public FramePageRemote()
        {
            InitializeComponent();
            LanguageManager.SetupControls(this.remoteFrameBorder, LM_SECTION);
            // The color string comes from the language resources and must be one ColorConverter
            // accepts, such as a name or #RRGGBB; this call is not inside the try below.
            this.remoteFrameBorder.BorderBrush = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString(
                    LanguageManager.T(LM_SECTION, "Message.RemoteFrame.Color", LanguageManager.MissingTagResponse.Text))
            );

            // show remote session hint text
            try
            {
                // Encoded so that characters such as & or < in the URL cannot break the HTML
                // markup it is inserted into through {url}.
                string url = System.Net.WebUtility.HtmlEncode(App.UpdateServerManager.GetUrl(UmdfUpdateServerManager.AppUrl.VM));
                string msg = LanguageManager.T(LM_SECTION, "Message.RemoteFrame.Text", LanguageManager.MissingTagResponse.Text)
                    .Replace("{url}", url);
                HtmlRichTextBoxBehavior.SetText(remoteTextBox, msg);
            }
            catch
            {
            }

            // show session and protocol type
            var sessionInfo = SysInfo.GetWtsSessionData();
            labSessionID.Content = sessionInfo._sessionId;
            labUserName.Content = sessionInfo._userName;
            labDomainName.Content = sessionInfo._domainName;
            labProtType.Content = sessionInfo._protocolType;

            // smart card status scard channel
            uint lastError = 0;
            string _errStatus = "OK";
            try
            {
                var contextFactory = ContextFactory.Instance;
                // Opening and at once disposing a user-scope context only probes whether the
                // smart-card service answers; on success lastError stays 0.
                using (var ctx = contextFactory.Establish(SCardScope.User))
                {
                }
            }
            catch (PCSCException ex)
            {
                lastError = (uint)ex.SCardError;
                _errStatus = ex.SCardError.ToString();
            }
            // Eight hex digits are always shown, so a working service reads "0x00000000 (OK)".
            labPcScStatus.Content = "0x" + lastError.ToString("X8") + " (" + _errStatus + ")";
        }
    }
}
