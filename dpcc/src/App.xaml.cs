/*
 * Starts the WPF application in a mode chosen by the first command-line argument. /Q ends
 * processes named dpui, /SID creates a stored identifier, and /CH logs session details and runs
 * the reader and update managers before exiting. With no such argument the interactive window
 * starts. That path allows one instance through a named mutex, creates the logger before any
 * logging, ensures a UID, and then sets up global settings, reader monitoring and update handling
 * in that order. Unhandled dispatcher exceptions are logged and shown, and the user chooses
 * whether to close.
 */
using System.Windows;
using driverPackageControlCenter;
using driverPackageControlCenter.Core;
using System.Diagnostics;
using driverPackageControlCenter.Tools;
using BRABENIA;
using System;
using System.Threading;
using System.Windows.Threading;

namespace driverPackageControlCenter {
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application {

        /// <summary>
        /// Returns the shared logger, which stays null until one of the startup branches creates
        /// it.
        /// </summary>
        public static BrabeniaLogger Log
        {
            get
            {
                return __log;
            }
        }

        public App():base() {
            // The handler is hooked in the constructor so it is in place before the Startup event
            // runs.
            Dispatcher.UnhandledException += OnDispatcherUnhandledException;

            LanguageManager.Init("");
            SetupLanguage();
        }
        public void SetupLanguage()
        {
            // Skips the work when the active language already matches the stored setting.
            if (LanguageManager.GetActiveLanguageID() == ParameterManager.ActiveLanguageID)
                return;

            LanguageManager.SetDefaultLanguage(ParameterManager.ActiveLanguageID);
            if (!LanguageManager.IsOK) //if invalid language fallback to default language
                LanguageManager.SetDefaultLanguage("de");
        }

        public static UmdfUpdateServerManager UpdateServerManager
        {
            get { return __umdfUpdateServerManager; }
        }

        /// <summary>
        /// Every instance opens a mutex with this same fixed name, so who owns it shows whether
        /// another instance is running.
        /// </summary>
        private static Mutex __singleInstanceMutex = new Mutex(false, "{8F7F0AC4-B9A1-47fd-BBBB-72F04E6BDE8F}");
        public static BrabeniaLogger __log = null;
        private static UmdfUpdateServerManager __umdfUpdateServerManager = new UmdfUpdateServerManager();

        private void App_onStartup(object sender, StartupEventArgs e)
        {
            // Only the first argument is checked, and it is compared in upper case, so "/q" and
            // "/Q" both match.
            if ( (e.Args.Length > 0) && (e.Args[0].ToUpper() == "/Q") ) {
                try {
                    // Errors from listing or killing processes are ignored, so this mode always
                    // ends with the same exit code.
                    foreach (Process p in Process.GetProcessesByName("dpui")) {
                        p.Kill();
                    }
                }
                catch { 
                }
                Shutdown((int)driverPackageControlCenter.Core.ExitCodes.internal_error_clean); 
                return;
            }
            if ((e.Args.Length > 0) && (e.Args[0].ToUpper() == "/SID")) {
                int exitCode = (int)driverPackageControlCenter.Core.ExitCodes.OK;
                try {
                    __log = new BrabeniaLogger(string.Format(@"{0}\dpcc_sid.log", ParameterManager.AppLogDir), BrabeniaLogger.LOG_ATTRIB_DATETIME, (uint)BrabeniaLogger.Level.All);
                    // A new GUID is assigned only when no SID exists, and the separate exit code
                    // tells the caller that one was created. An existing SID leaves the exit code
                    // as OK.
                    if (ParameterManager.SID == "") {
                        ParameterManager.SID = Guid.NewGuid().ToString();
                        exitCode = (int)driverPackageControlCenter.Core.ExitCodes.sid_set;
                    }
                }
                catch (Exception ex) {
                    exitCode = (int)driverPackageControlCenter.Core.ExitCodes.internal_error_clean;
                    // Without the logger, made in the try, the error can't be logged.
                    if (__log != null) {
                        UmdfException.LogException(ex);
                        __log.Fatal("##################################");
                        __log.Fatal("# Exception: {0}", ex.Message);
                        __log.Fatal("#  - source: {0}", ex.Source);
                        __log.Fatal("##################################");
                    }
                }
                Shutdown(exitCode);
                return;
            }
            if ((e.Args.Length > 0) && (e.Args[0].ToUpper() == "/CH")) {
                __log = new BrabeniaLogger(string.Format(@"{0}\cjdm_ch.log", ParameterManager.AppLogDir), BrabeniaLogger.LOG_ATTRIB_DATETIME, ParameterManager.AppLogLevel);
                Log.Info("-----------------------------------------------------");
                Log.Info("Starting cjdm Calling Home Manager...");
                Log.Info(" - domain:    " + Environment.UserDomainName);
                Log.Info(" - user:      " + Environment.UserName);
                Log.Info(" - session:   " + Environment.GetEnvironmentVariable("SESSIONNAME"));
                Log.Info(" - isRemote:  " + ToolHelper.IsRemoteSession(true).ToString());
                Log.Info(" - UMDF:      " + ParameterManager.DriverPackageVersion.GetAsString(3));
                Log.Info(" - App:       " + ParameterManager.VersionExecutingAssembly.GetAsString(3));
                // Shutdown follows the two Setup calls directly, so this mode never opens a window
                // and always ends with the restart_calling_home code.
                ReaderPnpManager.Setup();
                UpdateServerManager.Setup();
                Shutdown((int)driverPackageControlCenter.Core.ExitCodes.restart_calling_home);
                return;
            }

            __singleInstanceMutex = new Mutex(false, "{8F7F0AC4-B9A1-47fd-BBBB-72F04E6BDE8F}");

            // WaitOne with a zero timeout tries to take ownership without blocking. False means
            // another process holds the mutex, so this instance warns the user and exits.
            if (!__singleInstanceMutex.WaitOne(TimeSpan.Zero, true)) {
                try {
                    MessageBox.Show(LanguageManager.T("App", "SingleInstance"),
                        LanguageManager.T("Common", "DmName"),
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    Shutdown((int)driverPackageControlCenter.Core.ExitCodes.instance_already_running);
                }
                catch (Exception) { }
                return;
            }

            // The logger must exist before Log.Start and the Info calls below, because Log only
            // returns this field.
            __log = new BrabeniaLogger(string.Format(@"{0}\dpcc.log", ParameterManager.AppLogDir), ParameterManager.AppLogAttributes, ParameterManager.AppLogLevel);

            // Setting StartupUri here makes WPF open the main window after this handler returns,
            // so the setup below finishes first.
            this.StartupUri = new System.Uri("Pages/Main/MainWindow.xaml", UriKind.RelativeOrAbsolute);

            Log.Start();

            Log.Info("-----------------------------------------------------");
            Log.Info("Starting DriverPackage ControlCenter...");
            Log.Info(" - domain:    " + Environment.UserDomainName);
            Log.Info(" - user:      " + Environment.UserName);
            Log.Info(" - session:   " + Environment.GetEnvironmentVariable("SESSIONNAME"));
            Log.Info(" - isRemote:  " + ToolHelper.IsRemoteSession(true).ToString());
            Log.Info(" - UMDF:      " + ParameterManager.DriverPackageVersion.GetAsString(3));
            Log.Info(" - App:       " + ParameterManager.VersionExecutingAssembly.GetAsString(3));
            Log.Info(" - SID:       " + ParameterManager.SID);
            Log.Info(" - UID:       " + ParameterManager.UID);
            // A missing UID is replaced by a new GUID, and the new value is logged after it is
            // assigned.
            if (ParameterManager.UID == "") {
                Log.Info("UID not set, creating new UID");
                ParameterManager.UID = Guid.NewGuid().ToString();
                Log.Info("New UID: " + ParameterManager.UID);
            }

            // Global settings are set up before the reader and update managers, the same two
            // managers that the /CH mode starts.
            GlobalSettings.Setup();

            ReaderPnpManager.Setup();
            UpdateServerManager.Setup();
        }

        void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e) {
            try {
                Log.Fatal("###################################");
                Log.Fatal("#      Unhandled Exception        ");
                Log.Fatal("#  msg: " + e.Exception.Message);
                Log.Fatal("#  src: " + e.Exception.Source);
                Log.Fatal("#  cs:  " + e.Exception.StackTrace);
                Log.Fatal("###################################");

                // Only No closes the application. Yes, Cancel or closing the dialog keeps it
                // running.
                if (MessageBox.Show(string.Format("An application error occurred. If this error occurs again there seems to be a serious bug in the application, and you better close it.\n\nError:{0}\n\nDo you want to continue?\n(if you click Yes you will continue with your work, if you click No the application will close)", 
                    e.Exception.Message), "Application UnhandledException Error", MessageBoxButton.YesNoCancel, MessageBoxImage.Error) == MessageBoxResult.No) {
                    Application.Current.Shutdown();
                }
            }
            catch (Exception) { }
            // Marking the exception as handled stops WPF from ending the process.
            e.Handled = true;
        }

        private void App_onActivated(object sender, EventArgs e)
        {
        }
    }
}
