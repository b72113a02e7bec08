/*
 * Shows a full-screen, semi-transparent dialog that explains a service for using the USB card
 * reader in the browser, with the explanation rendered as HTML into rtb when the dialog is
 * constructed. All three buttons close the window, and pressing the left mouse button on the
 * window drags it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using driverPackageControlCenter.Tools.HtmlConverter;

namespace driverPackageControlCenter.Dialogs
{
    /// <summary>
    /// Interaktionslogik für DialogActivateMorris.xaml
    /// </summary>
    public partial class DialogActivateMorris : Window
    {
        private string _whatIsNew;

        public string WhatIsNew
        {
            get
            {
                return _whatIsNew;
            }
            set
            {
                _whatIsNew = value;
            }
        }

        public DialogActivateMorris()
        {
            InitializeComponent();

            // Fixed German HTML that bypasses any language section: each <br> pair makes a blank
            // line, and <b>/<i> give the emphasis.
            HtmlRichTextBoxBehavior.SetText(rtb, "morris ist ein Service, der es ermöglicht, Ihren USB-Chipkartenleser" +
    " auch im Browser zu verwenden. Die Webseite muss morris unterstützen!" +
    "<br><br><b>Hinweis:</b> Für die Aktivierung werden Administrator - Rechte benötigt." +
    "<br><br><b>By da way: </b>cyber<b><i>Jack</i></b>® Komfort");
    }

        private void butDialogClose_onClick(object sender, RoutedEventArgs e)
        {
            Close();
        }


        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);

            this.DragMove();
        }

    }
}
