using System;
using System.Windows;
using System.Windows.Controls;
using driverPackageControlCenter.Tools.HtmlConverter;

namespace driverPackageControlCenter.Pages.Authenticator
{
    /// <summary>
    /// Interaktionslogik für PageAuthenticatorReader.xaml
    /// </summary>
    public partial class PageAuthenticatorReader : Page
    {
        public PageAuthenticatorReader(string readerName)
        {
            InitializeComponent();

            Style styleRtb = (Application.Current.Resources["Font18"] as Style);

            HtmlRichTextBoxBehavior.SetText(rtb, " <p style='font-size:18px;' >" + DateTime.Now.ToString("dd.MM.yyyy - HH:mm:ss") 
                + "<br>Bitte Karte ziehen! TOTP-Code Anzeige im Leserdisplay" +
                "<br><b>Chipkartenleser:</b> " + readerName);
        }
    }
}
