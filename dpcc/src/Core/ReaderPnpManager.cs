/*
 * Tracks plug and unplug activity on a fixed number of reader ports and turns it into a counter,
 * _lastPnp, that rises when a port's connection status changes. One ReaderData per port is created
 * up front. GetReaderPnpID compares each port's fresh status with its last known status and raises
 * the counter at the first difference. Depending on whether the program runs in a remote session,
 * changes are detected either by a thread polling the PC/SC reader list or by a FileSystemWatcher
 * on a sync file written by a console app. Both paths go through OnDevHandlePnp, which stores the
 * counter and calls the registered delegate; Setup creates the shared instance in pnpManager.
 */
using System;
using System.Linq;
using System.Threading;
using System.IO;
using BRABENIA;
using PCSC;
using driverPackageControlCenter.Tools;

namespace driverPackageControlCenter.Core
{
    class ReaderPnpManager
    {
        /// <summary>
        /// Started only in PollDevice mode. It is also the only place that acts on IncreasePnpID
        /// requests.
        /// </summary>
        public Thread _monitorThread = null;
        public Thread _pcScDeviceMonitorThread = null;
        /// <summary>
        /// Counter of detected status changes, passed to _pnpChangedDelegate. It is never reset,
        /// and as a uint it wraps at its maximum.
        /// </summary>
        public uint _lastPnp = 0;
        /// <summary>
        /// Static copy of the port count, overwritten by every constructor call. Port bounds checks
        /// use it rather than the array length.
        /// </summary>
        public static int MAX_READERS;
        public static ReaderPnpManager pnpManager = null;
        public delegate void OnPnpChangedDelegate(uint pnpID);
        /// <summary>
        /// Still null while the constructor runs. The OnDevHandlePnp calls made there therefore
        /// update the counter and statuses without notifying anyone.
        /// </summary>
        public OnPnpChangedDelegate _pnpChangedDelegate = null;

        private FileSystemWatcher _pnpFileWatcher = null;
        /// <summary>
        /// Set by IncreasePnpID from any thread and consumed by MonitorThread. It is a plain bool
        /// with no locking.
        /// </summary>
        private bool _increasePnp = false;
        private ReaderData[] _readerDataList = null;
        /// <summary>
        /// Write time of the sync file at the last handled event. It starts at the DateTime
        /// default, so the first event carrying a real file time is handled.
        /// </summary>
        private DateTime _lastFileDateTime;

        private enum EPnpType { PollDevice, PcScDeviceNotification, PcScPollDevice, SyncFile, Unknown };
        private EPnpType _pnpType = EPnpType.Unknown;

        public ReaderPnpManager()
        {
            // The mode must be known before the switch below decides which thread or watcher to
            // start.
            SetupPnpType();

            MAX_READERS = ParameterManager.MaxReaders;
            _readerDataList = new ReaderData[ParameterManager.MaxReaders];
            // Init
            for (uint i = 0; i < _readerDataList.Length; i++)
            {
                _readerDataList[i] = new ReaderData(i);
                // Queries each port's status once, with update requested, before any monitoring
                // starts.
                _readerDataList[i].GetConnectionStatus(true);    
            }

            _monitorThread = new Thread(new ThreadStart(MonitorThread));
            _pcScDeviceMonitorThread = new Thread(new ThreadStart(PcScDeviceMonitorThread));
            // Both poll for as long as the program runs and end with it.
            _monitorThread.IsBackground = true;
            _pcScDeviceMonitorThread.IsBackground = true;

            switch (_pnpType)
            {
                case EPnpType.PollDevice:
                    {
                        _monitorThread.Start();
                    }
                    break;

                case EPnpType.PcScDeviceNotification:
                    {
                        // react on pnp (plug in/ plug out) messages
                        DeviceInterfaceNotification.RegisterDeviceSmartCardNotification();
                        // The smart card notifications are connected before the initial scan, so
                        // later plug events each trigger a full rescan through OnDevHandlePnp.
                        DeviceInterfaceNotification.OnDevSmartCardReaderPlugged += OnDevSmartCardReaderPlugged;
                        DeviceInterfaceNotification.OnDevSmartCardReaderUnPlugged += OnDevSmartCardReaderPlugged;
                        OnDevHandlePnp();

                    }
                    break;

                case EPnpType.PcScPollDevice:
                    {
                        // Handled before the thread starts, so the two never update the pnp ID
                        // and reader status at the same time.
                        OnDevHandlePnp();
                        // Each pass of the thread, including its first, also calls OnDevHandlePnp.
                        _pcScDeviceMonitorThread.Start();
                    }
                    break;

                case EPnpType.SyncFile:
                    {
                        // react on pnp (plug in/ plug out) actions from console app
                        // setup pnp change file listener
                        _pnpFileWatcher = new System.IO.FileSystemWatcher();

                        // The watcher covers the whole directory, and the filter narrows it to the
                        // sync file. Changed, Created and Deleted events for that file all reach
                        // OnPnpFileChanged.
                        _pnpFileWatcher.Path = Path.GetDirectoryName(ParameterManager.PnpIdFileNamePath);
                        _pnpFileWatcher.NotifyFilter = NotifyFilters.LastAccess
                                                                               | NotifyFilters.LastWrite
                                                                               | NotifyFilters.FileName
                                                                               | NotifyFilters.DirectoryName;

                        _pnpFileWatcher.Filter = Path.GetFileName(ParameterManager.PnpIdFileNamePath);

                        _pnpFileWatcher.Changed += OnPnpFileChanged;
                        _pnpFileWatcher.Created += OnPnpFileChanged;
                        _pnpFileWatcher.Deleted += OnPnpFileChanged;

                        // Events start only after this line. They arrive on thread-pool threads,
                        // not on the UI thread.
                        _pnpFileWatcher.EnableRaisingEvents = true;
                    }
                    break;

            }

        }

        /// <summary>
        /// decide what pnp event we want to use
        /// </summary>
        private void SetupPnpType()
        {
            bool isRemoteSession = driverPackageControlCenter.Tools.ToolHelper.IsRemoteSession(true);
            // Remote sessions poll the PC/SC reader list, and local sessions follow the sync file.
            _pnpType = (isRemoteSession == true) ? EPnpType.PcScPollDevice : EPnpType.SyncFile;
        }

        private void OnPnpFileChanged(object source, FileSystemEventArgs e)
        {
            App.Log.Debug("ReaderPnpManager.OnPnpFileChanged (e=" + e.ChangeType.ToString() + ") - Start");

            // One write can raise several watcher events. Comparing the file's last write time
            // lets only the first of them trigger a rescan.
            DateTime fileDateTime =File.GetLastWriteTime(ParameterManager.PnpIdFileNamePath);

            // ignore events that are fired multiple times
            // look on the last modified date
            if (_lastFileDateTime != fileDateTime)
            {
                _lastFileDateTime = fileDateTime;

                OnDevHandlePnp();
            }

            App.Log.Debug("ReaderPnpManager.OnPnpFileChanged () - Stop");
        }
        /// <summary>
        /// Rescans all ports, stores the resulting counter and calls the delegate even when the
        /// counter is unchanged, so listeners can receive the same value more than once.
        /// </summary>
        public void OnDevHandlePnp()
        {
            App.Log.Debug("ReaderPnpManager.OnDevHandlePnp () - Start");

            App.Log.Debug(string.Format(" -> Last pnp: {0}", _lastPnp));
            uint pnpID = GetReaderPnpID();

            App.Log.Debug(string.Format(" -> New pnp: {0}", _lastPnp));
            _lastPnp = pnpID;

            if (_pnpChangedDelegate != null)
            {
                _pnpChangedDelegate(pnpID);
            }

            App.Log.Debug("ReaderPnpManager.OnDevHandlePnp () - Stop");
        }

        public void OnDevSmartCardReaderPlugged()
        {
            App.Log.Debug("ReaderPnpManager.OnDevSmartCardReaderPlugged () - Start");
            OnDevHandlePnp();
            App.Log.Debug("ReaderPnpManager.OnDevSmartCardReaderPlugged () - Stop");
        }

        public void OnDevSmartCardReaderUnPlugged()
        {
            App.Log.Debug("ReaderPnpManager.OnDevSmartCardReaderUnPlugged () - Start");
            OnDevHandlePnp();
            App.Log.Debug("ReaderPnpManager.OnDevSmartCardReaderUnPlugged () - Stop");
        }

        public static void Setup()
        {
            // Each call builds a new manager and replaces the reference held in pnpManager.
            pnpManager = new ReaderPnpManager();
        }

        /// <summary>
        /// Only MonitorThread reads this flag. There it adds one to the counter and notifies
        /// listeners.
        /// </summary>
        public void IncreasePnpID()
        {
            _increasePnp = true;
        }

        public ReaderData GetReaderDataObjByPort(uint port)
        {
            ReaderData readerData = null;

            // Ports are zero-based. Any port at or above MAX_READERS raises UmdfException with
            // reason InvPortIdx.
            if (port >= ReaderPnpManager.MAX_READERS)
            {
                throw new UmdfException(UmdfException.EReason.InvPortIdx, port.ToString ());
            }

            readerData = _readerDataList[port];

            return readerData;
        }

        public ReaderDeviceObj.EReaderConnectionStatus GetConnectionStatus(uint port, bool update)
        {
            ReaderDeviceObj.EReaderConnectionStatus retStatus = ReaderDeviceObj.EReaderConnectionStatus.Unknown;

            App.Log.Debug("ReaderPnpManager.GetConnectionStatus (port={0}) - Start", port);

            ReaderData readerData = GetReaderDataObjByPort(port);
            // The update flag is passed through unchanged to the port's ReaderData.
            retStatus = readerData.GetConnectionStatus(update);

            App.Log.Debug("ReaderPnpManager.GetConnectionStatus (status={0}) - Stop", retStatus);

            return retStatus;
        }

        /// <summary>
        /// Get device status information
        /// </summary>
        public uint GetReaderPnpID()
        {
            // Starts from the stored counter, so a scan that finds no change returns _lastPnp
            // itself.
            uint retPnpID = _lastPnp; 

            App.Log.Debug("ReaderPnpManager.GetReaderPnpID () - Start");

            try
            {
               for (uint port = 0; port < ReaderPnpManager.MAX_READERS; port++)
                {
                    App.Log.Debug(string.Format("+++ ProcessingReaderPort={0} +++", port));

                    // get updated connection status
                    ReaderData readerData = GetReaderDataObjByPort(port);
                    ReaderDeviceObj.EReaderConnectionStatus currentStatus = readerData.GetConnectionStatus(true);

                    App.Log.Debug(string.Format(" -> lastStatus={0}", readerData.LastKnownStatus));
                    App.Log.Debug(" -> currentDeviceStatus=" + currentStatus);

                    // At most one change is counted per call, because the loop stops at the first
                    // port whose status differs. Example: the counter is 4, port 0 is unchanged,
                    // and ports 1 and 2 both changed. The call records port 1's new status and
                    // returns 5, and port 2 is counted on the next call, giving 6.
                    if (readerData.LastKnownStatus != currentStatus)
                    {
                        // connection status changed
                        // valid for all interfaces
                        readerData.LastKnownStatus = currentStatus;
                        retPnpID++;

                        App.Log.Debug(" -> pnpID={0}", retPnpID);
                        break;
                    }
                    else
                    {
                        App.Log.Debug(" -> same pnp={0}", retPnpID);
                    }
                }
            }
            catch (Exception e)
            {
                // An exception, such as an invalid port, is logged, and the counter computed so
                // far is still returned.
                UmdfException.LogException(e);
            }

            App.Log.Debug("ReaderPnpManager.GetReaderPnpID (pnpID={0}) - Stop", retPnpID);
            return retPnpID;
        }

        public void MonitorThread()
        {
            while (true)
            {
                try
                {
                    if (_increasePnp == true)
                    {
                        _increasePnp = false;
                        // The ++ inside the log arguments is what raises the counter. The message
                        // shows the old and new values, and _lastPnp already holds the new value
                        // when the delegate is called.
                        App.Log.Debug("ReaderPnpManager.MonitorThread increase (pnpID={0}/{1}) - Stop", _lastPnp, ++_lastPnp);

                        if (_pnpChangedDelegate != null)
                        {
                            _pnpChangedDelegate(_lastPnp);
                        }
                    }
                    else
                    {
                        uint pnpID = GetReaderPnpID();

                        // The second test catches an IncreasePnpID request that arrived during the
                        // scan. The flag is not cleared here, so the next pass still adds its own
                        // increment.
                        if ((_lastPnp != pnpID) || (_increasePnp == true))
                        {
                            App.Log.Debug("ReaderPnpManager.MonitorThread (pnpID={0}/{1}) - Stop", pnpID, _lastPnp);
                            _lastPnp = pnpID;

                            if (_pnpChangedDelegate != null)
                            {
                                _pnpChangedDelegate(pnpID);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    UmdfException.LogException(e);
                }
                // Both the increment path and the scan path wait 500 ms before the next pass.
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Polls the PC/SC reader list every 500 ms. It rescans ports on the first successful pass
        /// and whenever the number of listed readers changes. Swapping one reader for another keeps
        /// the count the same, so it does not trigger a rescan here.
        /// </summary>
        private void PcScDeviceMonitorThread()
        {
            ISCardContext scardContext = null;
            string[] lastPcScDeviceReaderList = null;

            App.Log.Debug("ReaderPnpManager.PcScDeviceMonitorThread () - Start");

            while (true)
            {
                try
                {
                    scardContext = ContextFactory.Instance.Establish(SCardScope.User);
                    string[] newPcScDeviceReaderList = scardContext.GetReaders();

                    if (lastPcScDeviceReaderList == null)
                    {
                        // Initial run
                        App.Log.Debug("ReaderPnpManager.PcScDeviceMonitorThread () - First Run");
                        // The first successful pass always triggers a rescan, even though the
                        // constructor already ran one.
                        OnDevHandlePnp();
                    }
                    else if (newPcScDeviceReaderList.Length != lastPcScDeviceReaderList.Length)
                    {
                        App.Log.Debug(string.Format("# pc/sc device list changed (size old: {0} size new: {1})", lastPcScDeviceReaderList.Length, newPcScDeviceReaderList.Length));
                        foreach (string item in newPcScDeviceReaderList)
                        {
                            App.Log.Debug(" :: " + item);
                        }

                        OnDevHandlePnp();
                    }

                    // This line is skipped when GetReaders throws, so the list from the last
                    // successful pass stays the basis for comparison.
                    lastPcScDeviceReaderList = newPcScDeviceReaderList;

                }
                catch (Exception e)
                {
                    UmdfException.LogException(e);
                }

                try
                {
                    // Release is attempted even after a failure. A null context from a failed
                    // Establish is absorbed by the empty catch.
                    scardContext.Release();
                }
                catch (Exception)
                {
                }

                Thread.Sleep(500);
            }
        }
    }
}
