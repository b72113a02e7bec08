using System;

namespace driverPackageControlCenter
{
    public static class GlobalSettings
    {
        /*
        * How we get notified for global settings changes
        * 
        * As we run on multiple executables without a common window (from which we could receive broadcast messages), 
        * we need an other method for this: we use a simple file (with the senders app-name), 
        * it acts as a notification - which we receive by 'FileSystemWatcher'
        */

        public delegate void SettingsChangedDelegate();
        public static SettingsChangedDelegate SettingsChangedHandler;

        public static System.IO.FileSystemWatcher _notifyFileWatcher;

        //
        // Notifier & Watcher
        //
        // Call this once somewhere globaly available, ex. static in any class where applicable
        public static void Setup()
        {
            App.Log.Debug("GlobalSettings.Setup () - Start");
            if (_notifyFileWatcher == null)
            {
                _notifyFileWatcher = new System.IO.FileSystemWatcher();
                _notifyFileWatcher.Path = System.IO.Path.GetDirectoryName(BRABENIA.ParameterManager.GlobalSettingsChangedDataFileNamePath);
                _notifyFileWatcher.NotifyFilter = System.IO.NotifyFilters.Size | System.IO.NotifyFilters.LastWrite | System.IO.NotifyFilters.CreationTime;
                _notifyFileWatcher.Filter = System.IO.Path.GetFileName(BRABENIA.ParameterManager.GlobalSettingsChangedDataFileNamePath);
                _notifyFileWatcher.Changed += new System.IO.FileSystemEventHandler(OnSettingsChangedNotifyFileChanged);
                _notifyFileWatcher.EnableRaisingEvents = true;
            }
            //
            App.Log.Debug("GlobalSettings.Setup () - Stop");
        }
        // Notify filewatcher event handler
        private static void OnSettingsChangedNotifyFileChanged(object source, System.IO.FileSystemEventArgs e)
        {
            App.Log.Debug("GlobalSettings.OnSettingsChangedNotifyFileChanged (fn=" + e.Name + ") - Start");
            try
            {
                if (SettingsChangedHandler != null)
                {
                    SettingsChangedHandler();
                }
            }
            catch (Exception excp)
            {
                App.Log.Warning("#Exception: " + excp.Message);
            }
            App.Log.Debug("GlobalSettings.OnSettingsChangedNotifyFileChanged () - Stop");
        }
        // Change watcher event
        public static void SettingsChanged(string appName)
        {
            App.Log.Debug("GlobalSettings.SettingsChanged () - Start");
            try
            {
                DateTime now = DateTime.Now;
                System.IO.File.WriteAllText(BRABENIA.ParameterManager.GlobalSettingsChangedDataFileNamePath,
                    string.Format("{0} {1}.{2:000}#{3}", now.ToShortDateString(), now.ToLongTimeString(), now.Millisecond, appName));
                //
                GrantUsersReadWriteAccessToFile(BRABENIA.ParameterManager.GlobalSettingsChangedDataFileNamePath);
            }
            catch (Exception excp)
            {
                App.Log.Warning("#Exception: " + excp.Message);
            }
            App.Log.Debug("GlobalSettings.SettingsChanged () - Stop");
        }
        // grant the machine's users read and write access (every session's helper reads the file, each user's dpcc writes it);
        // deleting it or changing its rights stays with its owner and the administrators
        public static void GrantUsersReadWriteAccessToFile(string fullPath)
        {
            System.IO.DirectoryInfo info = new System.IO.DirectoryInfo(fullPath);
            System.Security.AccessControl.DirectorySecurity security = info.GetAccessControl();
            security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null), System.Security.AccessControl.FileSystemRights.Read | System.Security.AccessControl.FileSystemRights.Write,
                System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                System.Security.AccessControl.PropagationFlags.NoPropagateInherit, System.Security.AccessControl.AccessControlType.Allow));
            info.SetAccessControl(security);
        }
    }
};
