/*
 * Runs a firmware update in a modal, draggable window: on load it localizes the texts, disables
 * the lower close button and starts the update with two callbacks. The finish callback, which may
 * come from another thread, stores the result, hides the spinner, shows a success or failure text
 * and re-enables the button. DoFirmwareUpdate returns the stored result after the window closes.
 */
using driverPackageControlCenter.Core;
using driverPackageControlCenter.Tools.HtmlConverter;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace driverPackageControlCenter.Dialogs
{
    // ##################################################################################
    //
    // DialogUpdateFirmware

    public partial class DialogUpdateFirmware
    {
        private readonly ReaderData _readerData;

        private DispatcherTimer _userInteractionTimer;
        private bool _userInteraction;

        private readonly ReaderFirmwareUpdate _readerFirmwareUpdate;

        private readonly String _localFileName;

        /// <summary>
        /// Stays false unless OnFirmwareUpdateFinished reports ok before the window is closed.
        /// </summary>
        private bool _updateSuccess;

        public static bool DoFirmwareUpdate(ReaderData readerData, String localFileName)
        {
            DialogUpdateFirmware dlg = new DialogUpdateFirmware(readerData, localFileName);
            // The dialog result is ignored; only _updateSuccess decides the return value.
            dlg.ShowDialog();
            return dlg._updateSuccess;
        }

        private string LAN_SECTION = "DialogUpdateFirmware";

        public DialogUpdateFirmware(ReaderData readerData, String localFileName)
        {
            InitializeComponent();
            _readerData = readerData;
            _localFileName = localFileName;

            _readerFirmwareUpdate = new ReaderFirmwareUpdate();
        }

        private void butDialogClose_onClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // DragMove lets the window be moved by a left press anywhere a control has not already
            // handled the mouse event.
            DragMove();
        }

        private void Window_onLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                LanguageManager.SetupControls(borderMain, LAN_SECTION);
                HtmlRichTextBoxBehavior.SetText(rtbStatus, LanguageManager.T(LAN_SECTION, "rtbStatus.Update.Running", LanguageManager.MissingTagResponse.Text));

                butDialogClose.Content = LanguageManager.T(LAN_SECTION, "butDialogClose.Update", LanguageManager.MissingTagResponse.Text);
                // Kept disabled until the finish callback, so this button cannot close the window
                // while the update is running.
                butDialogClose.IsEnabled = false;

                _readerFirmwareUpdate.StartFirmwareUpdate(_readerData, _localFileName, OnFirmwareUpdateStep, OnFirmwareUpdateFinished);
            }
            catch (Exception ex)
            {
                // Any exception from localization or from starting the update is shown in a
                // message box, and the window then closes with _updateSuccess still false.
                MessageBox.Show(String.Format("Err: {0}", ex.Message));
                this.Close();
            }
        }

        private void Window_onCloseing(object sender, CancelEventArgs e)
        {
        }

        public void OnFirmwareUpdateStep(uint percentage, String status, bool userInteraction)
        {
        }

        public void OnFirmwareUpdateFinished(bool ok)
        {
            // Runs on the UI thread because the update may finish on a worker thread. The flag is
            // set before the button is enabled, so it is already stored by the time the user can
            // close the window.
            Application.Current.Dispatcher.Invoke(() =>
            {
                _updateSuccess = ok;
                butDialogClose.Content = LanguageManager.T(LAN_SECTION, "butDialogClose.Finished", LanguageManager.MissingTagResponse.Text);
                butDialogClose.IsEnabled = true;
                workingSpinner.Visibility = Visibility.Hidden;

                HtmlRichTextBoxBehavior.SetText(rtbStatus, LanguageManager.T(LAN_SECTION, ok ? "rtbStatus.Update.Success" : "rtbStatus.Update.Failed", LanguageManager.MissingTagResponse.Text));
            });
        }
    }
}
