/*
 * Shows a modal confirmation for installing a driver package or firmware: the constructor picks a
 * localized message from the mode and renders it as HTML into the read-only text box. The buttons
 * close the window with DialogResult true only for Install, and false for Cancel or the close
 * button.
 */
using driverPackageControlCenter.Tools.HtmlConverter;
using System.Windows;
using System.Windows.Controls;

namespace driverPackageControlCenter.Dialogs
{
    // ##################################################################################
    //
    // DialogInstallDriverPackage
    //
    public partial class DialogInstallDriverPackage
    {
        public const string LM_SECTION = "DialogInstallDriverPackage";

        public enum Mode
        {
            InstallDriverPackage = 0,
            InstallFirmware = 1,
            Unknown = 2
        };

        /// <summary>
        /// Set once by the constructor; Unknown, or any value the switch does not handle, keeps the
        /// fallback text "unknown mode".
        /// </summary>
        public Mode _mode = Mode.Unknown;

        public DialogInstallDriverPackage(Mode mode)
        {
            _mode = mode;

            // Must run before labMessage is used below, because the XAML creates that control.
            InitializeComponent();

            string message = "unknown mode";
            switch (_mode)
            {
                case Mode.InstallDriverPackage: message = LanguageManager.T(LM_SECTION, "Message.InstallDriverPackage", LanguageManager.MissingTagResponse.Text); break;
                case Mode.InstallFirmware: message = LanguageManager.T(LM_SECTION, "Message.InstallFirmware", LanguageManager.MissingTagResponse.Text); break;
            }
            HtmlRichTextBoxBehavior.SetText(labMessage, message);
        }

        /*
         * #########################################################################
         *
         * EVENT HANDLER
         *
         */

        private void butClose_onClick(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private void butInstall_onClick(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult requires the window to have been opened with ShowDialog; this
            // is the only button that gives the caller true.
            this.DialogResult = true;
            this.Close();

        }

        private void butCancel_onClick(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
