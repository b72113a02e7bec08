/*
 * Shows the options page and keeps its controls in step with the settings in ParameterManager: it
 * loads the stored values into the controls, writes user changes back, reads each value back to
 * confirm it was stored, and shows a notification with the result. The shared _isSetup flag stops
 * the SelectionChanged handlers from writing settings while the code itself is filling the combo
 * boxes. The flag starts true in the constructor and is cleared the first time the page becomes
 * visible. The language and update-channel buttons rebuild their context menus on every click, and
 * a menu choice updates the settings, relabels the UI and runs update-server setup again. The
 * other buttons pass work to ToolHelper, dialogs or the explorer.
 */
using driverPackageControlCenter.Core;
using driverPackageControlCenter.Dialogs;
using driverPackageControlCenter.Tools;
using Microsoft.Web.WebView2.Core;
using BRABENIA;
using System;
using System.Windows;
using System.Windows.Controls;

namespace driverPackageControlCenter.Pages.Main
{
    /// <summary>
    /// Interaction logic for MainPageOptions.xaml
    /// </summary>
    public partial class MainPageOptions : Page
    {
        /// <summary>
        /// Section key for every LanguageManager lookup on this page, used by SetupControls and by
        /// the T calls for the channel names.
        /// </summary>
        public const string LM_SECTION = "PageOptions";


        /// <summary>
        /// While true, every SelectionChanged handler returns at once, so setting SelectedIndex
        /// from code never writes back to ParameterManager. Only Page_onIsVisibleChanged sets it to
        /// false, and nothing in this page sets it to true again after that.
        /// </summary>
        public bool _isSetup;

        public MainPageOptions()
        {
            // Set before InitializeComponent and SetupLogLevel because both can select combo
            // items, and the handlers must ignore those selections.
            _isSetup = true;
            InitializeComponent();

            SetupLanguage();

            if (ParameterManager.IsDebug)
            {
                spDebug.Visibility = Visibility.Visible;
                SetupLogLevel();
            }
            else
            {
                spDebug.Visibility = Visibility.Collapsed;
            }

            // The device manager button appears only when the process runs elevated; otherwise it
            // is collapsed and takes no space.
            butOpenWindowsDeviceManager.Visibility = ToolHelper.IsElevated() ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Called from the constructor and again after every language change, so that control texts
        /// and the channel caption follow the active language.
        /// </summary>
        public void SetupLanguage()
        {
            LanguageManager.SetupControls(mainBorder, LM_SECTION);
            SetUpdateChannelButtonText();
        }

        /// <summary>
        /// Copies the stored debug settings into the five combo boxes. The log-level handlers call
        /// it again after a change, so each box shows the value that was actually stored, not just
        /// the value that was picked.
        /// </summary>
        public void SetupLogLevel()
        {
            SetComboBoxLogLevel(comboBoxLogLevelUMDF, ParameterManager.DriverPackageUmdfLogLevel, spInvLogLevelUMDF, labInvLogLevelUMDF);
            SetComboBoxLogLevel(comboBoxLogLevelApp, ParameterManager.AppLogLevel, spInvLogLevelApp, labInvLogLevelApp);
            SetComboBoxLogLevel(comboBoxLogLevelCtapi, ParameterManager.CtapiLogLevel, spInvLogLevelCtapi, labInvLogLevelCtapi);

            switch (ParameterManager.ForceRemote)
            {
                case ParameterManager.EForceRemote.Auto: comboBoxForceRemote.SelectedIndex = 0; break;
                case ParameterManager.EForceRemote.ForceRemote: comboBoxForceRemote.SelectedIndex = 1; break;
                case ParameterManager.EForceRemote.ForceNotRemote: comboBoxForceRemote.SelectedIndex = 2; break;
                default: comboBoxForceRemote.SelectedIndex = 0; break;

            }

            switch (ParameterManager.ForceReaderAccess)
            {
                case ParameterManager.ForceReaderAccessMethode.Auto: comboBoxForceAccess.SelectedIndex = 0; break;
                case ParameterManager.ForceReaderAccessMethode.ForceDeviceInterfaceFile: comboBoxForceAccess.SelectedIndex = 1; break;
                case ParameterManager.ForceReaderAccessMethode.ForceDeviceInterfacePCSC: comboBoxForceAccess.SelectedIndex = 2; break;
                // The raw PC/SC mode has no item of its own, so it is shown on the same item as
                // device-interface PC/SC.
                case ParameterManager.ForceReaderAccessMethode.ForceRawPCSC: comboBoxForceAccess.SelectedIndex = 2; break;
                default: comboBoxForceAccess.SelectedIndex = 0; break;

            }
        }
        /// <summary>
        /// Selects the item for logLevel while keeping the handlers quiet. It saves _isSetup,
        /// forces it to true and restores it afterwards, so a call made after the page is visible
        /// does not trigger a write. Values 0–8 select the item at that index and 1000 selects
        /// "Special". Any other value also selects "Special" and shows the raw value in hex, for
        /// example 12 appears as "000C".
        /// </summary>
        private void SetComboBoxLogLevel(ComboBox comboBox, uint logLevel, StackPanel spNoValidLogValue, Label labelNoValidLogValue)
        {
            bool isSetup = _isSetup;
            _isSetup = true;
            comboBox.Visibility = Visibility.Visible;
            spNoValidLogValue.Visibility = Visibility.Collapsed;
            switch (logLevel)
            {
                case 0: comboBox.SelectedIndex = 0; break;
                case 1: comboBox.SelectedIndex = 1; break;
                case 2: comboBox.SelectedIndex = 2; break;
                case 3: comboBox.SelectedIndex = 3; break;
                case 4: comboBox.SelectedIndex = 4; break;
                case 5: comboBox.SelectedIndex = 5; break;
                case 6: comboBox.SelectedIndex = 6; break;
                case 7: comboBox.SelectedIndex = 7; break;
                case 8: comboBox.SelectedIndex = 8; break;
                case 1000: comboBox.SelectedIndex = 9; break;
                default: comboBox.SelectedIndex = 9;
                    spNoValidLogValue.Visibility = Visibility.Visible;
                    labelNoValidLogValue.Content = string.Format("Kein gültiger Wert: {0:X4}", logLevel);
                    break;
            }
            _isSetup = isSetup;
        }
        /// <summary>
        /// Reverses SetComboBoxLogLevel: indices 0–8 become the level with the same number and
        /// index 9 becomes 1000. With no selection, SelectedIndex is -1, and the default unchecked
        /// cast turns it into 0xFFFFFFFF.
        /// </summary>
        private uint ComboBoxToLogLevel(ComboBox comboBox)
        {
            uint logLevel = 1000;

            logLevel = (uint)comboBox.SelectedIndex;
            if (logLevel == 9) logLevel = 1000;
            return (logLevel);
        }

        /// <summary>
        /// Rebuilds the menu on each click, so it reflects the current LanguageObjectList and
        /// earlier items with their Click handlers are dropped. A left click does not open a
        /// ContextMenu on its own, so the menu is opened from code.
        /// </summary>
        private void butLanguage_onClick(object sender, RoutedEventArgs e)
        {
            contextMenueLanguage.Items.Clear();

            foreach (LanguageManager.LanguageObject langObject in LanguageManager.LanguageObjectList)
            {
                MenuItem mi = new MenuItem();
                mi.Header = langObject.Language;
                mi.CommandParameter = langObject;
                mi.Click += butLanguage_onMenueItemClicked;
                contextMenueLanguage.Items.Add(mi);
            }

            butLanguage.ContextMenu.IsOpen = true;
        }
        /// <summary>
        /// Each menu item carries its LanguageObject in CommandParameter. The order matters: the
        /// stored ID and default language change first, so the relabelling of this page and the
        /// main window that follows picks up the new language.
        /// </summary>
        private void butLanguage_onMenueItemClicked(object sender, RoutedEventArgs e)
        {
            MenuItem mi = (MenuItem)sender;
            string language = (string)mi.Header;

            LanguageManager.LanguageObject langObject = (LanguageManager.LanguageObject)mi.CommandParameter;

            ParameterManager.ActiveLanguageID = langObject.ID;
            LanguageManager.SetDefaultLanguage(langObject);
            SetupLanguage();

            MainWindow.Instance.SetupLanguage();

            // Setup runs again after the language switch, and then the settings change is reported
            // under the "dpcc" key.
            App.UpdateServerManager.Setup();
            GlobalSettings.SettingsChanged("dpcc");
        }

        /// <summary>
        /// Rebuilds the two channel entries on each click. The boxed ints 0 and 1 are later cast to
        /// UpdateChannelValues, so they must equal the numeric values of the stable and beta
        /// members.
        /// </summary>
        private void butUpdateChannel_onClick(object sender, RoutedEventArgs e)
        {
            contextMenueUpdateChannel.Items.Clear();

            MenuItem mi = new MenuItem();
            mi.Header = LanguageManager.T(LM_SECTION, "ChannelName.Stabel", LanguageManager.MissingTagResponse.Text);
            mi.CommandParameter = 0;
            mi.Click += butUpdateChannel_onMenueItemClicked;
            contextMenueUpdateChannel.Items.Add(mi);

            mi = new MenuItem();
            mi.Header = LanguageManager.T(LM_SECTION, "ChannelName.Beta", LanguageManager.MissingTagResponse.Text);
            mi.CommandParameter = 1;
            mi.Click += butUpdateChannel_onMenueItemClicked;
            contextMenueUpdateChannel.Items.Add(mi);

            butUpdateChannel.ContextMenu.IsOpen = true;

        }
        /// <summary>
        /// Stores the chosen channel, refreshes the caption and runs update-server setup again with
        /// the new channel.
        /// </summary>
        private void butUpdateChannel_onMenueItemClicked(object sender, RoutedEventArgs e)
        {
            MenuItem mi = (MenuItem)sender;
            var selectedChannel = (BRABENIA.ParameterManager.UpdateChannelValues)(int)mi.CommandParameter;

            BRABENIA.ParameterManager.UpdateChannel = selectedChannel;

            SetUpdateChannelButtonText();

            App.UpdateServerManager.Setup();

        }
        /// <summary>
        /// Fills the "[%CHANNEL_NAME%]" placeholder in the translated button text with the name of
        /// the current channel. The manual channel and unrecognised channels show the manual
        /// name and disable the button, so the menu cannot replace a manually set source. The
        /// button is re-enabled first, so switching back to stable or beta makes it clickable
        /// again.
        /// </summary>
        private void SetUpdateChannelButtonText()
        {
            string text = LanguageManager.T(LM_SECTION, "butUpdateChannel", LanguageManager.MissingTagResponse.Text);

            string channelName = "unknown";

            butUpdateChannel.IsEnabled = true;
            switch (BRABENIA.ParameterManager.UpdateChannel)
            {
                case BRABENIA.ParameterManager.UpdateChannelValues.stable: channelName = LanguageManager.T(LM_SECTION, "ChannelName.Stabel", LanguageManager.MissingTagResponse.Text); break;
                case BRABENIA.ParameterManager.UpdateChannelValues.beta: channelName = LanguageManager.T(LM_SECTION, "ChannelName.Beta", LanguageManager.MissingTagResponse.Text); break;

                default:
                case BRABENIA.ParameterManager.UpdateChannelValues.manual:
                    channelName = LanguageManager.T(LM_SECTION, "ChannelName.Manual", LanguageManager.MissingTagResponse.Text);
                    butUpdateChannel.IsEnabled = false;
                    break;

            }
            text = text.Replace("[%CHANNEL_NAME%]", channelName);
            butUpdateChannel.Content = text;
        }

        private void butOpenWindowsDeviceManager_onClick(object sender, RoutedEventArgs e)
        {
            ToolHelper.StartWindowsDeviceManager();
        }

        private void butOpenInfoCenter_onClick(object sender, RoutedEventArgs e)
        {
            // The notification appears before the browser starts, so the user gets feedback while
            // the browser opens.
            DialogNotify.DoNotify(LanguageManager.T("Common", "OpenBrowser", LanguageManager.MissingTagResponse.Text), 2000, DialogNotify.ShowMode.Always);
            var url = App.UpdateServerManager.GetUrl(UmdfUpdateServerManager.AppUrl.InfoCenter);
            ToolHelper.OpenBrowser(url);
        }

        private void butOpenUmdfLogDir_Click(object sender, RoutedEventArgs e)
        {
            ToolHelper.OpenExplorerDir(ParameterManager.DriverPackageUmdfLogDir);
        }

        private void butOpenAppLogDir_Click(object sender, RoutedEventArgs e)
        {
            ToolHelper.OpenExplorerDir(ParameterManager.AppLogDir);
        }

        private void butOpenUmdfDownloadDir_Click(object sender, RoutedEventArgs e)
        {
            // Unlike the two log folders, the download folder comes from ServerObject, not from
            // ParameterManager.
            ToolHelper.OpenExplorerDir(ServerObject.DownloadFolder);
        }

        private void butActivateMorris_onClick(object sender, RoutedEventArgs e)
        {
            DialogActivateMorris dialog =
                new DialogActivateMorris();
            // ShowDialog is modal and blocks this page until the dialog closes.
            dialog.ShowDialog();
        }

        /// <summary>
        /// Stores the selected UMDF level and reads it back; a mismatch is reported as failure, and
        /// the message names admin rights. The level is then pushed to the first reader found
        /// connected while scanning ports 0 to MAX_READERS-1, and the loop stops there. The early
        /// return during setup skips the SetupLogLevel call after the try block, while errors are
        /// shown, logged, and followed by a reload of the boxes.
        /// </summary>
        private void comboBoxLogLevelUMDF_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (_isSetup) return;

                var logLevel = ComboBoxToLogLevel(comboBoxLogLevelUMDF);

                App.Log.Info("Changing UMDF logLevel to 0x{0:X4}", logLevel);
                ParameterManager.DriverPackageUmdfLogLevel = logLevel;
                if (ParameterManager.DriverPackageUmdfLogLevel == logLevel)
                {
                    DialogNotify.DoNotify("<center>Log Level erfolgreich gesetzt.", 2000, DialogNotify.ShowMode.Always);
                }
                else
                {
                    DialogNotify.DoNotify("<center>Fehler beim Setzen des Log Level(Admin Rechte erforderlich).", 2000, DialogNotify.ShowMode.Always);
                }

                bool found = false;
                // The found flag is part of the loop condition, so later connected readers are not
                // touched.
                for (uint port = 0; port < ReaderPnpManager.MAX_READERS && found == false; port++)
                {
                    if (ReaderPnpManager.pnpManager.GetConnectionStatus(port, true) == ReaderDeviceObj.EReaderConnectionStatus.Connected)
                    {
                        found = true;
                        var readerObj = ReaderPnpManager.pnpManager.GetReaderDataObjByPort(port);

                        readerObj.SetUmdfLoggingLevel(logLevel);
                    }
                }


            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format("Der LogLevel kann nicht gesetzt werden.\nFehler: {0}", ex.Message), "cyberJack - Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
                UmdfException.LogException(ex);
            }
            SetupLogLevel();
        }

        /// <summary>
        /// After the read-back succeeds, the level is also applied to the running App.Log, so the
        /// change takes effect at once and not only on the next start.
        /// </summary>
        private void comboBoxLogLevelApp_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (_isSetup) return;

                var logLevel = ComboBoxToLogLevel(comboBoxLogLevelApp);

                ParameterManager.AppLogLevel = logLevel;

                App.Log.Info("Changing APP logLevel to 0x{0:X4}", logLevel);
                if (ParameterManager.AppLogLevel == logLevel)
                {
                    App.Log.Levels = logLevel;
                    DialogNotify.DoNotify("<center>Log Level erfolgreich gesetzt.", 2000, DialogNotify.ShowMode.Always);
                }
                else
                {
                    DialogNotify.DoNotify("<center>Fehler beim Setzen des Log Level.", 2000, DialogNotify.ShowMode.Always);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format("Der LogLevel kann nicht gesetzt werden.\nFehler: {0}", ex.Message), "cyberJack - Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
                UmdfException.LogException(ex);
            }
            SetupLogLevel();
        }

        /// <summary>
        /// Follows the same pattern for the CT-API level: store, read back, report, and reload the
        /// boxes with SetupLogLevel.
        /// </summary>
        private void comboBoxLogLevelCtapi_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (_isSetup) return;
                var logLevel = ComboBoxToLogLevel(comboBoxLogLevelCtapi);

                ParameterManager.CtapiLogLevel = logLevel;
                App.Log.Info("Changing ctapi logLevel to 0x{0:X4}", logLevel);
                if (ParameterManager.CtapiLogLevel == logLevel)
                {
                    DialogNotify.DoNotify("<center>Log Level erfolgreich gesetzt.", 2000, DialogNotify.ShowMode.Always);
                }
                else
                {
                    DialogNotify.DoNotify("<center>Fehler beim Setzen des Log Level.", 2000, DialogNotify.ShowMode.Always);
                }

            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format("Der LogLevel kann nicht gesetzt werden.\nFehler: {0}", ex.Message), "cyberJack - Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
                UmdfException.LogException(ex);
            }
            SetupLogLevel();
        }

        /// <summary>
        /// Indices 1 and 2 select the forced modes; index 0 and any other index, including -1, fall
        /// back to Auto. The success message asks for a restart of the app.
        /// </summary>
        private void comboBoxForceRemote_SelectionChanged(object sender, RoutedEventArgs e)
        {
            if (_isSetup) return;
            var index = comboBoxForceRemote.SelectedIndex;
            ParameterManager.EForceRemote mode = ParameterManager.EForceRemote.Auto;
            switch (index)
            {
                case 1: mode = ParameterManager.EForceRemote.ForceRemote; break;
                case 2: mode = ParameterManager.EForceRemote.ForceNotRemote; break;
            }
            ParameterManager.ForceRemote = mode;
            if (ParameterManager.ForceRemote == mode)
            {
                DialogNotify.DoNotify("<center>Remote-Methode erfolgreich gesetzt. Bitte App neu starten", 2000, DialogNotify.ShowMode.Always);
            }
            else
            {
                DialogNotify.DoNotify("<center>Fehler beim Setzen der Remote-Methode .", 2000, DialogNotify.ShowMode.Always);
            }

        }

        private void comboBoxForceAccess_SelectionChanged(object sender, RoutedEventArgs e)
        {
            if (_isSetup) return;
            // Casts the index straight to the enum, so the item order in the combo box must match
            // the numeric values of ForceReaderAccessMethode.
            ParameterManager.ForceReaderAccessMethode mode = (ParameterManager.ForceReaderAccessMethode)comboBoxForceAccess.SelectedIndex;
            ParameterManager.ForceReaderAccess = mode;
            if (ParameterManager.ForceReaderAccess == mode)
            {
                DialogNotify.DoNotify("<center>Zugriffsmethode erfolgreich gesetzt. Bitte App neu starten", 2000, DialogNotify.ShowMode.Always);
            }
            else
            {
                DialogNotify.DoNotify("<center>Fehler beim Setzen der Zugriffsmethode.", 2000, DialogNotify.ShowMode.Always);
            }
        }
        /// <summary>
        /// Only the change to visible is handled, and it ends the setup phase. Hiding the page
        /// leaves _isSetup false.
        /// </summary>
        private void Page_onIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                _isSetup = false;
            }
        }
    }
}
