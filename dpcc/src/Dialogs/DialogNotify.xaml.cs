/*
 * Shows short HTML notifications that close themselves. DoNotify switches to the UI thread and
 * opens a non-modal window owned by the main window; that window waits for the given timeout, then
 * fades its opacity out and closes. The static Enable flag suppresses every notification while it
 * is false, and the reader test dialog turns it off while its test runs.
 */
using driverPackageControlCenter.Tools.HtmlConverter;
using BRABENIA;
using System;
using System.Windows;
using System.Windows.Threading;

namespace driverPackageControlCenter.Dialogs
{
    // ##################################################################################
    /// <summary>
    /// Interaktionslogik für DialogNotify.xaml
    /// </summary>
    public partial class DialogNotify
    {
        public DispatcherTimer _fadeTimer;
        public DispatcherTimer _timeOutTimer;
        /// <summary>
        /// Opacity in percent during the fade, counted down from 100 by the fade timer.
        /// </summary>
        public int _fadeValue;

        public static bool Enable = true;

        public enum ShowMode
        {
            OnlyInDebugMode = 0,
            Always = 1,
        };

        public static void DoNotify(String message, int timeOut, ShowMode showMode = ShowMode.Always)
        {
            if (!Enable)
            {
                return;
            }

            switch (showMode)
            {
                case ShowMode.OnlyInDebugMode:
                    // OnlyInDebugMode shows the notification only when ParameterManager.IsDebug is
                    // set; otherwise it jumps to the same path as Always.
                    if (!ParameterManager.IsDebug)
                    {
                        return;
                    }
                    else
                    {
                        // auch anzeigen
                        goto default;
                    }
                case ShowMode.Always:
                default:
                    // Invoke lets callers on worker threads create the window on the UI thread,
                    // and blocks them until Show returns.
                    Application.Current.Dispatcher.Invoke(() => {
                        new DialogNotify(message, timeOut)
                        {
                            Owner = MainWindow.Instance
                        }.Show();
                    });
                    break;
            }
        }

        public DialogNotify(String message, int timeOut)
        {
            InitializeComponent();

            HtmlRichTextBoxBehavior.SetText(this.rtbStatus, message);

            _timeOutTimer = new DispatcherTimer();
            _timeOutTimer.Tick += (sender, args) =>
            {
                // Stopped first so that the fade starts only once.
                _timeOutTimer.Stop();
                _fadeValue = 100;
                _fadeTimer = new DispatcherTimer();
                // Each 5 ms tick lowers opacity by 0.01, from 1.00 down to 0.01 over 100 ticks,
                // and the 101st tick closes the window. A timeOut of 3000 therefore gives about 3
                // s fully visible, followed by at least 0.5 s of fading.
                _fadeTimer.Tick += (sender1, args1) =>
                {
                    if (_fadeValue > 0)
                    {
                        this.Opacity = (double)_fadeValue / 100.0;
                        _fadeValue--;
                    }
                    else
                    {
                        _fadeTimer.Stop();
                        Close();
                    }
                };
                _fadeTimer.Interval = new TimeSpan(0, 0, 0, 0, 5);
                _fadeTimer.Start();
            };
            _timeOutTimer.Interval = new TimeSpan(0, 0, 0, 0, timeOut);
            _timeOutTimer.Start();
        }

        private void Window_onLostFocus(object sender, RoutedEventArgs e)
        {
            // Losing focus closes the notification at once, without waiting for the timers.
            this.Close();
        }

        private void Window_onIsKeyboardFocusedChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }

        private void Window_onActivated(object sender, EventArgs e)
        {
            // Each activation shifts the window 160 units to the right of its current position.
            Left += 160;
        }
    }
}
