/*
 * Runs a hidden tray window that shows numbered alert messages over an optionally dimmed desktop,
 * reads them aloud, and runs a countdown test message. Messages arrive through onShowMessage, from
 * App or from the test timer, and are marshalled to the UI thread before onShowMessageExec opens,
 * updates or closes the dim, tool and message windows. Message id 0 closes everything, and id 100
 * is the test message that StartTestMessage's timer repeats once per second until its countdown
 * runs out. The dim windows report back through delegates that change ParameterManager settings
 * and stop the test. Settings changes re-run SetupGlobalSettings and SetupLanguage to refresh
 * every localized text.
 */
using driverPackageControlCenter.Tools.HtmlConverter;
using H.NotifyIcon;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;


namespace driverPackageControlCenter {
    /// <summary>
    /// Interaktionslogik für MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window {
        /// <summary>
        /// Post-decrement in labStatusPin_onMouseLeftButtonDown means the exit prompt appears on
        /// the fourth click: the counter goes 3, 2, 1, 0, then 0 &lt;= 0 triggers the prompt.
        /// </summary>
        public const int MOUSE_CLICKS_TO_EXIT = 3;
        public uint INITIAL_DIM_VALUE = 9;
        public int TEST_MESSAGE_TIMEOUT = 20;
        public const string LM_SECTION = "AppUiManager";
        /// <summary>
        /// Holds the one-second test timer, or null when no test is running; TestMessage_onTick
        /// does nothing while it is null.
        /// </summary>
        public DispatcherTimer _timerTestMessage;

        /// <summary>
        /// Starts at -1, is set to the id being shown and is reset to 0 when the message window
        /// closes; it picks the "Stop" speech text.
        /// </summary>
        public int _activeMessageId = -1;
        /// <summary>
        /// Set when a test message starts, so repeated id-100 messages update the countdown text
        /// without speaking or restarting the test.
        /// </summary>
        private bool _showTestMessageInProgress = false;

        public DimMainWindow _dimMainWindow = null;
        public DimToolWindow _dimToolWindow = null;
        public ShowMessageWindow _showMessageWindow = null;

        /// <summary>
        /// Seconds left in the test, shown through the {seconds} placeholder; StopMessage sets it
        /// to -1.
        /// </summary>
        public int _testMessageCountdown = 0;
        private int _shutDownCounter = MOUSE_CLICKS_TO_EXIT;
        /// <summary>
        /// Subscribes to message and settings events, applies settings once, then starts minimized,
        /// hidden and off the taskbar, so only the tray icon is visible.
        /// </summary>
        public MainWindow() {
            this.InitializeComponent();
            // The window stays hidden, so the tray icon is never loaded with it: create it here.
            // Its tooltip is the TrayToolTip set in SetupLanguage, not the shell's own one.
            this.taskBarIcon.TrayIcon.UseStandardTooltip = false;
            this.taskBarIcon.ForceCreate(false);
            App.ShowMessageHandler += this.onShowMessage;
            driverPackageControlCenter.GlobalSettings.SettingsChangedHandler += this.onGlobalSettingsChanged;
            this.SetupGlobalSettings(init: true);
            this.WindowState = WindowState.Minimized;
            this.ShowInTaskbar = false;
            this.Visibility = Visibility.Hidden;
        }
        public void SetupLanguage() {
            // The file version of the running assembly replaces {appVersion} as major.minor.build,
            // for example 2.1.7, in both the title and the header.
            FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            this.Title = LanguageManager.T(LM_SECTION,"appMainTitle", LanguageManager.MissingTagResponse.Text).Replace("{appVersion}", string.Format("{0}.{1}.{2}", fileVersionInfo.FileMajorPart, fileVersionInfo.FileMinorPart, fileVersionInfo.FileBuildPart));
            HtmlRichTextBoxBehavior.SetText(this.htmlLabelHeader, LanguageManager.T(LM_SECTION,"htmlLabelHeader", LanguageManager.MissingTagResponse.Text).Replace("{appVersion}", string.Format("{0}.{1}.{2}", fileVersionInfo.FileMajorPart, fileVersionInfo.FileMinorPart, fileVersionInfo.FileBuildPart)));
            this.butShowTestMessage.Content = LanguageManager.T(LM_SECTION,"butShowTestMessage", LanguageManager.MissingTagResponse.Text);
            this.labStatusPin.Content = LanguageManager.T(LM_SECTION,"labStatusPin", LanguageManager.MissingTagResponse.Text);
            this.labStatusSpeechSupport.Content = LanguageManager.T(LM_SECTION,"labStatusSpeechSupport", LanguageManager.MissingTagResponse.Text);

            taskBarIcon.ToolTipText = LanguageManager.T(LM_SECTION, "Systray.ToolTip", LanguageManager.MissingTagResponse.Text);
            // H.NotifyIcon opens, and reports below, only a TrayToolTip: it shows the same text.
            taskBarIcon.TrayToolTip = new ToolTip { Content = taskBarIcon.ToolTipText };

            // The tray tooltip is collapsed whenever NoDpUiTooltip is set, checked each time the
            // tooltip opens.
            taskBarIcon.TrayToolTipOpen -= this.taskBarIcon_onTrayToolTipOpen;
            taskBarIcon.TrayToolTipOpen += this.taskBarIcon_onTrayToolTipOpen;
        }
        private void taskBarIcon_onTrayToolTipOpen(object s, RoutedEventArgs e) {
            (e.OriginalSource as TaskbarIcon).TrayToolTipResolved.Visibility = BRABENIA.ParameterManager.NoDpUiTooltip ? Visibility.Collapsed : Visibility.Visible;
        }
        public void onGlobalSettingsChanged() {
            this.SetupGlobalSettings(init: false);
            this.SetupLanguage();
        }
        /// <summary>
        /// Runs on the application dispatcher so that callers on any thread can update the
        /// controls; sets the language before the texts are loaded, then shows the pin and speech
        /// states as On or Off.
        /// </summary>
        public void SetupGlobalSettings(bool init) {
            Application.Current.Dispatcher.Invoke((Action)delegate {
                LanguageManager.SetDefaultLanguage(BRABENIA.ParameterManager.ActiveLanguageID);
                this.SetupLanguage();
                this.labStatusPinValue.Content = BRABENIA.ParameterManager.PinDialog ? LanguageManager.T("Common","Button.On", LanguageManager.MissingTagResponse.Text) : LanguageManager.T("Common", "Button.Off", LanguageManager.MissingTagResponse.Text);
                this.labStatusSpeechSupportValue.Content = BRABENIA.ParameterManager.SpeechSupport ? LanguageManager.T("Common", "Button.On", LanguageManager.MissingTagResponse.Text) : LanguageManager.T("Common", "Button.Off", LanguageManager.MissingTagResponse.Text);
            });
        }
        private void butShowTestMessage_onClick(object sender, RoutedEventArgs e) {
            this.ShowTestMessage();
        }
        /// <summary>
        /// Disables the button for the length of the test and resets the countdown to
        /// TEST_MESSAGE_TIMEOUT. The timer is only created when none exists, so a second call
        /// during a test only restarts the count.
        /// </summary>
        private void ShowTestMessage() {
            this.butShowTestMessage.IsEnabled = false;
            this._testMessageCountdown = this.TEST_MESSAGE_TIMEOUT;
            if (this._timerTestMessage == null) {
                this._timerTestMessage = new DispatcherTimer();
                this._timerTestMessage.Tick += this.TestMessage_onTick;
                this._timerTestMessage.Interval = new TimeSpan(0, 0, 1);
                this._timerTestMessage.Start();
            }
            // Ticks once immediately so the message appears without waiting for the first
            // interval.
            this.TestMessage_onTick(null, null);
        }
        /// <summary>
        /// Each tick counts down and re-sends message 100. Starting at 20, the first tick shows 19
        /// and the twentieth tick reaches -1 and stops, so the test lasts about 20 seconds.
        /// </summary>
        private void TestMessage_onTick(object sender, EventArgs e) {
            if (!(this._timerTestMessage == null)) {
                this._testMessageCountdown--;
                if (this._testMessageCountdown < 0) {
                    this.StopMessage();
                } else {
                    this.onShowMessage(App.MSG_ID_TEST);
                }
            }
        }
        /// <summary>
        /// Detaches and drops the timer, re-enables the button, clears the in-progress flag and
        /// sends message 0 so all message windows close.
        /// </summary>
        private void StopMessage() {
            this._testMessageCountdown = -1;
            if (this._timerTestMessage != null) {
                this._timerTestMessage.Tick -= this.TestMessage_onTick;
                this._timerTestMessage.Stop();
                this._timerTestMessage = null;
            }
            this.butShowTestMessage.IsEnabled = true;
            this._showTestMessageInProgress = false;
            this.onShowMessage(App.MSG_ID_CLOSE);
        }
        // Callback from user dimming code
        public void onDimWindowCloseButtonPressed() {
            this.StopMessage();
        }

        public delegate void CloseButtonPressedDelegate();

        public delegate void DimSliderChangedDelegate(uint dimValue);
        /// <summary>
        /// Stores the new dim value, announces the settings change and pushes the value to
        /// whichever dim windows are open.
        /// </summary>
        public void onDimSliderChanged(uint dimValue) {
            BRABENIA.ParameterManager.DimDesktop = (int)dimValue;
            driverPackageControlCenter.GlobalSettings.SettingsChanged("dpui");
            if (this._dimMainWindow != null) {
                this._dimMainWindow.SetDimValue(dimValue);
            }
            if (this._dimToolWindow != null) {
                this._dimToolWindow.SetDimValue(dimValue);
            }
        }

        public delegate void AudioSupportChangedDelegate(bool onOff);
        /// <summary>
        /// Stores the speech setting, updates the tool window and always speaks the new state, even
        /// when speech has just been switched off.
        /// </summary>
        public void onAudioSupportChanged(bool onOff) {
            BRABENIA.ParameterManager.SpeechSupport = onOff;
            driverPackageControlCenter.GlobalSettings.SettingsChanged("dpui");
            if (this._dimToolWindow != null) {
                this._dimToolWindow.SetAudioSupportValue(onOff);
            }
            AudioSpeechManager.TextToSpeech(LanguageManager.T(LM_SECTION, onOff ? "Text2Speech.AudioIsOn" : "Text2Speech.AudioIsOff", LanguageManager.MissingTagResponse.Text), LanguageManager.T(LM_SECTION, "Text2Speech.Culture", LanguageManager.MissingTagResponse.Text));
        }

        public void onShowMessage(int msgID) {
        // The running thread is not the initial thread
            this.Dispatcher.Invoke((Action)delegate
            {
                this.onShowMessageExec(msgID);
            });
        }
        public void onShowMessageExec(int msgID) {
            string msg = "";
            string text2speechText = "";
            bool forceMessage = false;

            // Message 0 closes every open window; the stop text is only chosen if a message window
            // was open.
            if (msgID == App.MSG_ID_CLOSE) {
                if (this._dimMainWindow != null) {
                    this._dimMainWindow.Close();
                    this._dimMainWindow = null;
                }
                if (this._dimToolWindow != null) {
                    this._dimToolWindow.Close();
                    this._dimToolWindow = null;
                }
                if (this._showMessageWindow != null) {
                    this._showMessageWindow.Close();
                    this._showMessageWindow = null;
                    if (this._activeMessageId == App.MSG_ID_TEST) {
                        text2speechText = LanguageManager.T(LM_SECTION,string.Format("Message.{0}.Text2Speech.Stop", this._activeMessageId), LanguageManager.MissingTagResponse.Text);
                    } else {
                        text2speechText = LanguageManager.T(LM_SECTION,string.Format("Message.{0}.Text2Speech.Stop", this._activeMessageId), LanguageManager.MissingTagResponse.Text);
                    }
                    this._activeMessageId = 0;
                    this._showTestMessageInProgress = false;
                }
                // A running test stops with its timer, so its next tick does not start it again.
                if (this._timerTestMessage != null) {
                    this.StopMessage();
                }
            } else {
                this._activeMessageId = msgID;
                msg = LanguageManager.T(LM_SECTION,string.Format("Message.{0}.Text", msgID), LanguageManager.MissingTagResponse.Text);
                text2speechText = LanguageManager.T(LM_SECTION,string.Format("Message.{0}.Text2Speech.Start", msgID), LanguageManager.MissingTagResponse.Text);
                // The first id-100 message marks the test as running and calls ShowTestMessage,
                // whose immediate tick re-enters this method with 100. That inner call finds the
                // flag set, stays silent and creates the windows. The outer call then speaks the
                // start text because forceMessage bypasses the speech setting.
                if (msgID == App.MSG_ID_TEST) {
                    if (!this._showTestMessageInProgress) {
                        forceMessage = true;
                        this._showTestMessageInProgress = true;
                        this.ShowTestMessage();
                    } else {
                        text2speechText = "";
                    }
                    // Uses the countdown as it stands after the nested tick, so the first text
                    // shows 19 with the default timeout.
                    msg = msg.Replace("{seconds}", this._testMessageCountdown.ToString());
                }
                // Bit 1 of DimDesktopControlPanel is passed to the main dim window as a flag, and
                // bit 2 decides whether the tool window is created; for example, 3 enables both.
                uint dimPanels = (uint)BRABENIA.ParameterManager.DimDesktopControlPanel;
                uint dimValue = (uint)BRABENIA.ParameterManager.DimDesktop;
                bool speechSupport = BRABENIA.ParameterManager.SpeechSupport;
                // Dim windows are only created when the pin dialog is enabled or a test is
                // running; otherwise the message window is created but stays hidden.
                bool showWindows = (BRABENIA.ParameterManager.PinDialog || this._showTestMessageInProgress);
                if ((this._dimMainWindow == null ) && (showWindows)) {
                    this._dimMainWindow = new DimMainWindow(dimValue, (dimPanels & 1u) != 0, speechSupport);
                    this._dimMainWindow._closeButtonPressedDelegate = this.onDimWindowCloseButtonPressed;
                    this._dimMainWindow._dimSliderChangedDelegate = this.onDimSliderChanged;
                    this._dimMainWindow.Show();
                    this._dimMainWindow.Topmost = true;
                }
                if ((this._dimToolWindow == null && (dimPanels & 2u) != 0 ) && (showWindows)) {
                    this._dimToolWindow = new DimToolWindow(dimValue, speechSupport);
                    this._dimToolWindow._closeButtonPressedDelegate = this.onDimWindowCloseButtonPressed;
                    this._dimToolWindow._dimSliderChangedDelegate = this.onDimSliderChanged;
                    this._dimToolWindow._audioSupportChangedDelegate = this.onAudioSupportChanged;
                    // The tool and message windows are owned by the main dim window, which is null
                    // when the dim window was not created.
                    this._dimToolWindow.Owner = this._dimMainWindow;
                    this._dimToolWindow.Show();
                }
                if (this._showMessageWindow == null) {
                    this._showMessageWindow = new ShowMessageWindow();
                    this._showMessageWindow.Owner = this._dimMainWindow;
                }
                if (showWindows) {
                    this._showMessageWindow.Show();
                    this._showMessageWindow.Topmost = true;
                }
                // Each repeat of a message reuses the open window and only replaces its text.
                this._showMessageWindow.SetMessage(msg);
            }
            // Speaks only when there is text and speech is enabled, or when a newly started test
            // forces it.
            if ((BRABENIA.ParameterManager.SpeechSupport || forceMessage) && text2speechText != "") {
                AudioSpeechManager.TextToSpeech(text2speechText, LanguageManager.T(LM_SECTION,"Text2Speech.Culture", LanguageManager.MissingTagResponse.Text));
            }
        }

        private void TaskbarIcon_onMouseDoubleClick(object sender, RoutedEventArgs e) {
            Visibility = Visibility.Visible;
            this.WindowState = WindowState.Normal;
            this.ShowInTaskbar = true;
        }
        /// <summary>
        /// Cancels the close and hides the window back to the tray, so the title bar never ends the
        /// program; exit goes through the tray menu or the status label.
        /// </summary>
        private void Window_application_onClosing(object sender, CancelEventArgs e) {
            WindowState = WindowState.Minimized;
            ShowInTaskbar = false;
            this.Visibility = Visibility.Hidden;
            e.Cancel = true;
        }
        private void Window_onActivated(object sender, EventArgs e) {
        }

        private void butShowTestMessage_onMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
        }
        /// <summary>
        /// Hidden exit path: repeated clicks on the pin label lead to a confirmation; answering No
        /// resets the click count.
        /// </summary>
        private void labStatusPin_onMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            if (this._shutDownCounter-- <= 0) {
                if (MessageBox.Show("Exit?", "dpui", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes) {
                    Application.Current.Shutdown();
                } else {
                    this._shutDownCounter = MOUSE_CLICKS_TO_EXIT;
                }
            }
            e.Handled = true;
        }
        /// <summary>
        /// Starts dpcc.exe with the driver package install directory as its working directory; any
        /// failure to start it is ignored.
        /// </summary>
        public void OnTrayMenuOpenDpcc(object sender, RoutedEventArgs e) {
            try {
                var psi = new System.Diagnostics.ProcessStartInfo("dpcc.exe");
                psi.WorkingDirectory = BRABENIA.ParameterManager.DriverPackageInstallDir;
                psi.Verb = "open";
                psi.Arguments = "";
                System.Diagnostics.Process.Start(psi);
            } catch (Exception) {
            }
        }
        public void OnTrayMenuShow(object sender, RoutedEventArgs e) {
            TaskbarIcon_onMouseDoubleClick(null, null);
        }
        /// <summary>
        /// Hides the tray icon first so it does not linger, then shuts down the application and
        /// ends the process.
        /// </summary>
        public void OnTrayMenuExit(object sender, RoutedEventArgs e) {
            this.taskBarIcon.Visibility = Visibility.Hidden;
            Application.Current.Shutdown();
            Environment.Exit(0);
        }
        private void OnTrayMenuOpen(object sender, RoutedEventArgs e) {

            // Item headers are looked up again each time the menu opens, under "Systray." plus the
            // item name, for example Systray.MenueItemExit, so they follow the current language.
            foreach (object contextMenuItem in taskBarIcon.ContextMenu.Items) {
                if (contextMenuItem.GetType() == typeof(System.Windows.Controls.MenuItem)) {
                    System.Windows.Controls.MenuItem mi = contextMenuItem as MenuItem;
                    mi.Header = LanguageManager.T(LM_SECTION,"Systray." + mi.Name, LanguageManager.MissingTagResponse.Text);
                }
            }
        }
    }
}
