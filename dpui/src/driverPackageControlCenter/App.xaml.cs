/*
 * Starts the helper by creating the logger and language settings, choosing the notification file
 * by session type and logging session details, then watches that file's directory for writes.
 * After each write the file is read back. Text of the form "#<number>" becomes a message id, which
 * goes to ShowMessageHandler unless it repeats the previous id. The static Log and
 * ShowMessageHandler are shared with the rest of the application, so __log must exist before
 * anything logs, and a subscriber must set the handler before messages can be shown. Uncaught
 * UI-thread exceptions are logged, and the user may choose to keep working.
 */
using System;
using System.IO;
using System.Windows;
using System.Threading;
using BRABENIA;
using System.Windows.Threading;

namespace driverPackageControlCenter
{
    public partial class App : Application
    {
        public const string LM_SECTION      = "AppUiManager";
        /// <summary>
        /// Id that is dispatched every time, even when it repeats the previous one.
        /// </summary>
        public const int MSG_ID_TEST        = 100;
        public const int MSG_ID_CLOSE       = 0;

        // store delegates
        public delegate void ShowMessageDelegate(int msgID);

        // local variables
        public static BrabeniaLogger     __log;

        /// <summary>
        /// Kept in a field so the watcher stays referenced for as long as it raises events.
        /// </summary>
        FileSystemWatcher _uiNotifyFileWatcher;
        string __datFileFilePath                = "";
        /// <summary>
        /// Last dispatched id; starting at -1 means the first message is always dispatched unless
        /// its own id is -1.
        /// </summary>
        int _lastID                             = -1;


        // handler
        public static ShowMessageDelegate        ShowMessageHandler;




        //--------------------------------------------------------------------
        #region 'init'

        public App ()
        {
            // Registered in the constructor so exceptions raised before startup finishes are also
            // caught; until App_onStartup creates the logger, Log is null, logging in the handler
            // throws, and the empty catch swallows it before any dialog is shown.
            this.Dispatcher.UnhandledException += new DispatcherUnhandledExceptionEventHandler(OnDispatcherUnhandledException);
        }

        private void App_onStartup(object sender, StartupEventArgs e)
        {
            __log = new BrabeniaLogger(String.Format("{0}\\dpui.log", ParameterManager.AppLogDir), ParameterManager.AppLogAttributes, ParameterManager.AppLogLevel);

            LanguageManager.Init("");
            LanguageManager.SetDefaultLanguage(ParameterManager.ActiveLanguageID);
            


            // A remote session reads UiCtapiDataFileNamePath and a console session reads
            // UiDriverDataFileNamePath; the choice can be forced through
            // ParameterManager.ForceReaderAccess.
            if (IsRemote == true)
            {
                __datFileFilePath   = ParameterManager.UiCtapiDataFileNamePath;
            }
            else
            {
                __datFileFilePath   = ParameterManager.UiDriverDataFileNamePath;
            }


            Log.Start();
            Log.Info("-----------------------------------------------------");
            Log.Info("Starting DriverPackage UI Manager...");
            Log.Info(" - domain:     " + Environment.UserDomainName);
            Log.Info(" - user:       " + Environment.UserName);
            Log.Info(" - session:    " + Environment.GetEnvironmentVariable("SESSIONNAME"));
            Log.Info(" - isRemote:   " + IsRemote.ToString());
            Log.Info(" - uiFile:     " + __datFileFilePath);
            Log.Info(" - UMDF:       " + ParameterManager.DriverPackageVersion.GetAsString ());
            Log.Info(" - App:        " + ParameterManager.VersionExecutingAssembly.GetAsString());
            Log.Info(" - SID:        " + ParameterManager.SID);
            Log.Info(" - UID:        " + ParameterManager.UID);
            Log.Info(" - delayStart: " + ParameterManager.DpUiDelayStart.ToString () + " ms");


            // The session details are logged before this check, so even a remote start leaves a
            // record.
            if (IsRemote == true)
            {
                Log.Info("dpui is running in a remote session => exit");
                Application.Current.Shutdown();
                return;
            }


            if (ParameterManager.DpUiDelayStart > 0)
            {
                // This runs on the UI thread, so nothing else happens, including the watch setup,
                // until the delay in milliseconds has passed.
                System.Threading.Thread.Sleep(ParameterManager.DpUiDelayStart);
            }


            // Both watchers need their folder to exist.
            Directory.CreateDirectory(ParameterManager.DriverPackageDataDir);
            GlobalSettings.Setup();

            StartWatch();
        }

        private void App_onActivated(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Watches the directory of __datFileFilePath; the filter "ui*.dat" matches any such file
        /// there, not only the configured one, and only Changed events are handled.
        /// </summary>
        private void StartWatch()
        {
            

            Log.Debug("App.StartWatch () - Start");
            Log.Debug(" - path:     " + System.IO.Path.GetDirectoryName(__datFileFilePath));
            Log.Debug(" - fileName: " + System.IO.Path.GetFileName(__datFileFilePath));
            

            _uiNotifyFileWatcher                            = new FileSystemWatcher();
            _uiNotifyFileWatcher.Path                       = System.IO.Path.GetDirectoryName(__datFileFilePath);
            _uiNotifyFileWatcher.NotifyFilter               = NotifyFilters.LastWrite | NotifyFilters.Size  | NotifyFilters.CreationTime;
            _uiNotifyFileWatcher.Filter                     = "ui*.dat";
            _uiNotifyFileWatcher.Changed                   += new FileSystemEventHandler(OnUiNotifyFileChanged);
            // Events start only once this is set; without a SynchronizingObject they arrive on
            // thread-pool threads, so ShowMessageHandler is called off the UI thread.
            _uiNotifyFileWatcher.EnableRaisingEvents        = true;

            Log.Debug("App.StartWatch () - Stop");
        }

        #endregion


        //--------------------------------------------------------------------
        #region 'Events'

        private void OnUiNotifyFileChanged(object source, FileSystemEventArgs e)
        {         
            Log.Debug("App.OnPnpFileChanged () - Start");
            Log.Debug(String.Format(" - e: {0} / {1}", e.Name, e.ChangeType));

            // Any read or parse failure, such as a file still locked by its writer or text like
            // "#abc", is caught and logged as a warning, and that notification is dropped.
            try
            {
                String uiNotifyText = "";

                // give modifier a little time
                Thread.Sleep(200);

                // One write often raises several Changed events; each one reads the same text, and
                // the id check below drops the repeats.
                uiNotifyText = File.ReadAllText(e.FullPath);

                Log.Debug(" - fd: " + uiNotifyText);

                // Text without a leading '#' is ignored apart from the debug line above.
                if (uiNotifyText.StartsWith("#") == true)
                {
                    // Example: "#42\r\n" parses to 42, because Int32.Parse accepts surrounding
                    // whitespace.
                    int msgID = Int32.Parse(uiNotifyText.Substring(1));


                    // Example: "#5" followed by "#5" dispatches once, while "#100" twice
                    // dispatches twice because MSG_ID_TEST bypasses the check; _lastID is set
                    // before dispatch, so an id still counts as seen if the handler throws.
                    if ((_lastID != msgID) || (msgID == MSG_ID_TEST))
                    {
                        _lastID = msgID;


                        Log.Debug(String.Format("dipatching id={0}....", msgID));
                        ShowMessageHandler?.Invoke(msgID);

                    }
                    else
                    {
                        Log.Debug("same id, skipping....");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning("# Exception in App.OnPnpFileChanged () :: " + ex.Message);
            }
            Log.Debug("App.OnPnpFileChanged () - Stop");
        }

        private void OnDispatcherUnhandledException (object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            try
            {
                Log.Fatal("###################################");
                Log.Fatal("#      Unhandled Exception        ");
                Log.Fatal("#  msg: " + e.Exception.Message);
                Log.Fatal("#  src: " + e.Exception.Source);
                Log.Fatal("#  cs:  " + e.Exception.StackTrace);
                Log.Fatal("###################################");

                // Only No shuts the application down; Yes and Cancel both continue.
                if (MessageBox.Show(String.Format("An application error occurred. If this error occurs again there seems to be a serious bug in the application, and you better close it.\n\nError:{0}\n\nDo you want to continue?\n(if you click Yes you will continue with your work, if you click No the application will close)", e.Exception.Message), "Application UnhandledException Error", MessageBoxButton.YesNoCancel, MessageBoxImage.Error) == MessageBoxResult.No)
                {
                    Application.Current.Shutdown();
                }
            }
            catch (Exception)
            {

            }

            // Marking the exception handled stops WPF from ending the process, so the application
            // keeps running unless No was chosen.
            e.Handled = true;
        }

        #endregion

        //--------------------------------------------------------------------
        #region 'accessors'

        // return true if dpui is remote
        public static bool IsRemote
        {
            get
            {                     
                bool retVal                     = false;

                // Maps the configured access method to __forceRemote: ForceDeviceInterfaceFile
                // means local, ForceDeviceInterfacePCSC means remote, and Auto or any other value
                // leaves the decision to IsRemoteEx.
                switch (ParameterManager.ForceReaderAccess)
                {
                    case ParameterManager.ForceReaderAccessMethode.ForceDeviceInterfaceFile:
                        __forceRemote           = false;
                        break;
                    case ParameterManager.ForceReaderAccessMethode.ForceDeviceInterfacePCSC:
                        __forceRemote           = true;
                        break;
                    case ParameterManager.ForceReaderAccessMethode.Auto:
                    default:
                        __forceRemote           = null;
                        break;
                }


                if (__forceRemote == null)
                {
                    retVal                      = IsRemoteEx;
                }
                else
                {
                    retVal                      = (__forceRemote == true);
                }


                return retVal;
            }
        }

        // return true if dpui is running on a remote session
        public static bool IsRemoteEx
        {
            get
            {
                // Any protocol type other than the console one, such as a Remote Desktop session,
                // counts as remote.
                return (SysInfo.GetWtsSessionData()._protocolType != SysInfo.WtsSessionData.ProtocolType.Console);
            }
        }

        #endregion

        public static BrabeniaLogger Log
        {
            get { return __log; }
        }

        #region fields

        /// <summary>
        /// Rewritten on every read of IsRemote; null means no forced choice.
        /// </summary>
        public static Nullable<bool>     __forceRemote;

        #endregion
    }
}
