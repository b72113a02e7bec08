/*
 * Runs a reader test in a modal window: on load it subscribes to the test's step and finish
 * callbacks, starts the test, and then mirrors progress, status text and a result colour on the
 * progress bar. Callbacks may arrive off the UI thread, so each one goes through the dispatcher. A
 * one-second timer blinks the status text while the test waits for the user. Notifications from
 * DialogNotify are switched off for the test's duration and switched back on by the Finished and
 * close buttons.
 */
using driverPackageControlCenter.Core;
using driverPackageControlCenter.Tools;
using driverPackageControlCenter.Tools.HtmlConverter;
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace driverPackageControlCenter.Dialogs
{
    // ##################################################################################
    //
    // DialogReaderTest

    public partial class DialogReaderTest
    {
        public const string LM_SECTION = "DialogReaderTest";

        private readonly ReaderTest _readerTest;
        private readonly ReaderData _readerData;

        private DispatcherTimer _userInteractionTimer;
        /// <summary>
        /// Holds the last userInteraction flag from OnTestStep; it is written on the callback's
        /// thread and read by the blink timer on the UI thread.
        /// </summary>
        private bool _userInteraction;

        /// <summary>
        /// Blocks until the window closes and passes on the ShowDialog result.
        /// </summary>
        public static bool? DoTest(ReaderData readerData)
        {
            DialogReaderTest dlg = new DialogReaderTest(readerData);
            return dlg.ShowDialog();
        }

        public DialogReaderTest(ReaderData readerData)
        {
            InitializeComponent();
            _readerData = readerData;
            _readerTest = new ReaderTest();
        }

        private void Window_onLoaded(object sender, RoutedEventArgs e)
        {
            // Localizes the controls first, so the reader name is appended to the title text that
            // localization leaves in the label.
            LanguageManager.SetupControls(borderMain, LM_SECTION);
            labWindowTitel.Content = labWindowTitel.Content + " - " + _readerData.ReaderName;

            butShowLog.Visibility = Visibility.Hidden;
            butTestFinished.Visibility = Visibility.Hidden;
            butStopTest.Visibility = Visibility.Visible;

            // The handlers are attached before StartTest so that no step or finish callback raised
            // early is missed.
            _readerTest._testStepDelegate += OnTestStep;
            _readerTest._testFinishedDelegate += OnTestFinished;
            _readerTest.StartTest(_readerData);


            _userInteractionTimer = new DispatcherTimer();
            _userInteractionTimer.Tick += userInteractionTimer_Tick;
            _userInteractionTimer.Interval = new TimeSpan(0, 0, 0, 1);
            _userInteractionTimer.Start();

            DialogNotify.Enable = false;
        }

        /// <summary>
        /// Ticks every second. While the test waits for the user, the status box toggles between
        /// visible and hidden, one second on and one second off; otherwise it is forced visible
        /// again.
        /// </summary>
        private void userInteractionTimer_Tick(object sender, EventArgs e)
        {
            if (!_userInteraction)
            {
                if (rtbStatus.Visibility != Visibility.Visible)
                {
                    rtbStatus.Visibility = Visibility.Visible;
                }
            }
            else
            {
                if (rtbStatus.Visibility == Visibility.Visible)
                {
                    rtbStatus.Visibility = Visibility.Hidden;
                }
                else
                {
                    rtbStatus.Visibility = Visibility.Visible;
                }
            }
        }

        private void SetStatusText(String status)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                // A null status keeps the previous text on screen.
                if (status != null)
                {
                    HtmlRichTextBoxBehavior.SetText(rtbStatus, status);
                }
            });
        }

        public void OnTestStep(uint percentage, String status, bool userInteraction)
        {
            _userInteraction = userInteraction;
            Application.Current.Dispatcher.Invoke(() =>
            {
                // The percentage goes straight onto the 0 to 100 bar. SetStatusText calls Invoke
                // again, which runs inline because this code is already on the UI thread.
                progressBarTest.Value = percentage;
                SetStatusText(status);

                if (_userInteraction)
                {
                    // The brush comes from application resources; a missing resource, or one that
                    // is not a SolidColorBrush, gives null through the as cast.
                    progressBarTest.Foreground = Application.Current.Resources["BrabeniaReaderTestProgressBarWaitForUser"] as SolidColorBrush;
                }
                else
                {
                    progressBarTest.Foreground = Application.Current.Resources["BrabeniaReaderTestProgressBarNormal"] as SolidColorBrush;
                }
            });
        }

        public void OnTestFinished(bool ok)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {

                if (ok)
                {
                    progressBarTest.Foreground = Application.Current.Resources["BrabeniaReaderTestProgressBarTestOK"] as SolidColorBrush;
                }
                else
                {
                    progressBarTest.Foreground = Application.Current.Resources["BrabeniaReaderTestProgressBarTestFail"] as SolidColorBrush;
                }

                // Replaces Stop with Log and Finished once a result is known.
                butShowLog.Visibility = Visibility.Visible;
                butTestFinished.Visibility = Visibility.Visible;
                butStopTest.Visibility = Visibility.Hidden;

            });
        }

        public void butDialogClose_onClick(object sender, RoutedEventArgs e)
        {
            DialogNotify.Enable = true;
            _userInteractionTimer.Stop();
            this.Close();
        }

        public void butStopTest_onClick(Object sender, RoutedEventArgs e)
        {
            // The window stays open, and the buttons switch only in OnTestFinished.
            _readerTest.Cancel();
        }

        public void butTestFinished_onClick(Object sender, RoutedEventArgs e)
        {
            DialogNotify.Enable = true;
            _userInteractionTimer.Stop();
            this.Close();
        }

        public void butShowLog_onClick(Object sender, RoutedEventArgs e)
        {
            ToolHelper.ShowLogFile(_readerTest._protocolFile);
        }
    }
}
