/*
 * Shows a full-screen, semi-transparent dialog that reports a driver package or firmware download.
 * The constructor picks the opening message by Mode, and the progress callbacks later overwrite
 * the status box through SetText. SetText marshals onto the application dispatcher, so it can be
 * called from any thread. Pressing the left button on the window drags it, and either close button
 * ends the dialog.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using driverPackageControlCenter.Core;
using driverPackageControlCenter.Tools;
using driverPackageControlCenter.Tools.HtmlConverter;

namespace driverPackageControlCenter.Dialogs
{
    /// <summary>
    /// Interaktionslogik für DialogDriverPackageDownload.xaml
    /// </summary>
    public partial class DialogDriverPackageDownload : Window
    {
        public const string LM_SECTION = "DialogDriverPackageDownload";

        public enum Mode
        {
            DriverPackage = 0,
            Firmware = 1,
            Unknown = 2,
        }

        public DialogDriverPackageDownload(Mode mode)
        {
            InitializeComponent();
            LanguageManager.SetupControls(borderMain, LM_SECTION);

            // Starts empty, so Mode.Unknown, which has no case below, renders an empty status box
            // instead of failing.
            string txt = "";
            switch(mode)
            {
                case Mode.DriverPackage:
                    txt = LanguageManager.T(LM_SECTION, "Message.DriverPackage", LanguageManager.MissingTagResponse.Text);
                    break;
                case Mode.Firmware:
                    txt = LanguageManager.T(LM_SECTION, "Message.Firmware", LanguageManager.MissingTagResponse.Text);
                    break;
            }

            HtmlRichTextBoxBehavior.SetText(rtbStatus, txt);
        }

        private void butDialogClose_onClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);

            // DragMove needs the left button held, which this override guarantees; it returns once
            // the button is released.
            this.DragMove();
        }

        public void SetText(string text)
        {
            // Invoke blocks the caller until the UI thread has set the text, so steps are shown in
            // the order they are reported; called from the UI thread itself, it runs directly.
            Application.Current.Dispatcher.Invoke(() =>
            {
                HtmlRichTextBoxBehavior.SetText(rtbStatus, text);
            });
        }

        public void OnDownloadProgress(ServerObject serverObj, int percentage)
        {
        }

        /// <summary>
        /// Example: percentage 40, status 'Flashing' and userInteraction false give 'Flashing - 40%
        /// - ui: False'.
        /// </summary>
        public void OnFirmwareUpdateStep(uint percentage, string status, bool userInteraction)
        {
            SetText($"{status} - {percentage}% - ui: {userInteraction}");
        }

        public void OnFirmwareUpdateFinished(bool ok)
        {
            // Replaces the last step text entirely; ok true shows 'Fertig: True'.
            SetText($"Fertig: {ok}");
        }
    }
}
