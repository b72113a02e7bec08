/*
 * Builds the list of add-on applications the update server offers and moves each row through not
 * installed, downloading, installing and installed. The constructor registers
 * onUmdfUpdateServerManagerSetup with the update server manager. Once the version file reports
 * Downloaded, SetupWithVersionFile filters the server applications by driver package version and
 * type, then adds one ListItemAppDataObj per app and links it back through the ServerObject's
 * _ctx. Each row's hyperlinks carry a cmd: URI that onCmd splits into a command and an app ID.
 * Downloads report to onDownloadProgress, which starts the installer and a one-second
 * DispatcherTimer; installTimer_Tick polls the process and refreshes the row when it exits.
 */
using driverPackageControlCenter.Core;
using driverPackageControlCenter.Dialogs;
using driverPackageControlCenter.Tools;
using BRABENIA;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Threading;

namespace driverPackageControlCenter.Pages.Main
{
	public partial class MainPageApps : Page
	{
		/// <summary>
		/// Section name for every LanguageManager lookup on this page, including the row texts and
		/// colours that the nested item class reads.
		/// </summary>
		private const string LM_SECTION = "PageApps";

		/// <summary>
		/// Set by the first SetupWithVersionFile call, so the list is built only once and any later
		/// call returns at once.
		/// </summary>
		public bool _isDownloaded = false;

		/// <summary>
		/// The installer started last; each install's own timer carries its process in its Tag.
		/// </summary>
		private Process _appInstallProcess;
		/// <summary>
		/// Created at the end of SetupWithVersionFile; onDownloadProgress starts a timer like it
		/// for each install, whose Tag carries the ServerObject and the installer process.
		/// </summary>
		private DispatcherTimer _timer;

		public MainPageApps()
		{
			App.Log.Debug("MainPageApps.MainPageApps () - Start");

			// setup page controls
			InitializeComponent();
			LanguageManager.SetupControls(gridMain, LM_SECTION);

			// update umdf server manager
			App.UpdateServerManager.WaitForSetup(onUmdfUpdateServerManagerSetup);

			App.Log.Debug("MainPageApps.MainPageApps () - Stop");
		}

		~MainPageApps()
		{
			// set the callback to null if the page is destroyed, 
			// otherwise pages could be loaded, which are not exist anymore..
			App.UpdateServerManager.WaitForSetup(onUmdfUpdateServerManagerSetup, true);
		}

		/// <summary>
		/// Callback for the version file state. Dispatcher.Invoke runs the body on the UI thread,
		/// so the panels can be switched whatever thread raised the callback. After each call
		/// exactly one of spLoading, spError and gridVersionFileLoaded is visible; errInfo is not
		/// read.
		/// </summary>
		public void onUmdfUpdateServerManagerSetup(UmdfUpdateServerManager.Status status, object errInfo)
		{
			Application.Current.Dispatcher.Invoke(() =>
			{
				switch (status)
				{
					// Downloaded unregisters the callback before building the list, so later
					// status reports no longer toggle the panels.
					case UmdfUpdateServerManager.Status.Downloaded:
						// reset callback
						App.UpdateServerManager.WaitForSetup(onUmdfUpdateServerManagerSetup, true);

						spLoading.Visibility = Visibility.Collapsed;
						spError.Visibility = Visibility.Collapsed;
						gridVersionFileLoaded.Visibility = Visibility.Visible;
						SetupWithVersionFile();
						break;
					case UmdfUpdateServerManager.Status.Downloading:
						spLoading.Visibility = Visibility.Visible;
						spError.Visibility = Visibility.Collapsed;
						gridVersionFileLoaded.Visibility = Visibility.Collapsed;
						break;
					// Error and any status not listed here fall through to the error panel.
					case UmdfUpdateServerManager.Status.Error:
					default:
						spLoading.Visibility = Visibility.Collapsed;
						spError.Visibility = Visibility.Visible;
						gridVersionFileLoaded.Visibility = Visibility.Collapsed;
						break;
				}
			});
		}

		/// <summary>
		/// Fills listBoxApps from the server's application IDs, at most once per page; the Invoke
		/// keeps ListBox access on the UI thread.
		/// </summary>
		public void SetupWithVersionFile()
		{
			if (_isDownloaded) return;
			_isDownloaded = true;

			Application.Current.Dispatcher.Invoke(() =>
			{
				int countApps = 0;

				List<string> ids = App.UpdateServerManager.GetServerApplicationObjectIDList();
				// Clearing first means the list holds only the items added in this pass.
				listBoxApps.Items.Clear();
				App.Log.Debug($"appIDs: {ids.Count} found");
				foreach (string id in ids)
				{
					// Each app is set up in its own try, so one bad server entry is logged and
					// skipped while the rest still appear.
					try
					{
						App.Log.Debug($"Processing appID: {id}");
						ServerObject appObj = App.UpdateServerManager.GetServerObject(ServerObject.ObjectType.Application, id);
						App.Log.Debug($" ::id:   {appObj._id}");
						App.Log.Debug($" ::type: {appObj._type}");
						App.Log.Debug($" ::dpVersion: {appObj._dpVersionMin} < x < {appObj._dpVersionMax}");

						// min. driver pack. defined + we are below?
						// Max. driver pack. defined + we are above?
						// => check min. and max. driver package version, if the app is suitable for the current dp version
						if (appObj._dpVersionMin.IsSet)
						{
							// Both bounds are inclusive. With min 2.0 and max 3.0, an installed
							// package of 2.0, 2.5 or 3.0 keeps the app, while 1.9 or 3.1 skips it.
							// A bound that is not set is not checked.
							if (appObj._dpVersionMin > ParameterManager.DriverPackageVersion)
							{
								App.Log.Debug($"Min. DriverPackage is V.{appObj._dpVersionMin} => skipping....");
								continue;
							}
						}
						if (appObj._dpVersionMax.IsSet)
						{
							if (appObj._dpVersionMax < ParameterManager.DriverPackageVersion)
							{
								App.Log.Debug($"Max. DriverPackage is V.{appObj._dpVersionMax} => skipping....");
								continue;
							}
						}

						// Only external apps are listed, so countApps counts the apps that passed
						// every filter, not all IDs.
						if (appObj._type != ServerObject.AppType.AppTypeExternal)
						{
							App.Log.Debug($"Is not external app => skipping....");
							continue;
						}
						++countApps;

						// create new app item
						App.Log.Debug("Setting up [" + appObj._id + "]");
						// Each hyperlink URI has the form cmd:<command>?<app id>, which onCmd
						// parses back. DataCtx keeps the bare ID so the row can look up its
						// ServerObject again.
						ListItemAppDataObj lidObj = new ListItemAppDataObj()
						{
							Image = appObj._urlIcon,
							Title = appObj.GetTitleText(),
							Description = appObj.GetDescText(),
							Opacity = "1.0",
							CmdMoreInfo = "cmd:more_info?" + appObj._id,
							CmdInstall = "cmd:install?" + appObj._id,
							CmdDeInstall = "cmd:deinstall?" + appObj._id,
							CmdOpenApp = "cmd:open_app?" + appObj._id,
							CmdUpdateApp = "cmd:update_app?" + appObj._id,
							DataCtx = appObj._id,
						};
						App.Log.Debug("OK, app initalized");
						// Storing the row on the ServerObject lets onDownloadProgress and
						// installTimer_Tick find the row from the object the download reports.
						appObj._ctx = lidObj;
						// The row is added before its mode is set; UpdateMode then raises
						// PropertyChanged so the bound panels follow the local install state.
						listBoxApps.Items.Add(lidObj);

						// update the app mode
						lidObj.UpdateMode();
					}
					catch (Exception exc)
					{
						App.Log.Error("## Error setting up app object");
						UmdfException.LogException(exc);
					}
				}

				// show number of apps
				if (countApps > 0)
				{
					labNoApps.Visibility = Visibility.Collapsed;
					listBoxApps.Visibility = Visibility.Visible;
				}
				else
				{
					labNoApps.Visibility = Visibility.Visible;
					listBoxApps.Visibility = Visibility.Collapsed;
				}

				// create process timer
				_timer = new DispatcherTimer();
				// The timer is only configured here; onDownloadProgress starts one like it for
				// each installer that runs, and installTimer_Tick stops that one.
				_timer.Interval = TimeSpan.FromSeconds(1);
				_timer.Tick += new EventHandler(installTimer_Tick);
			});

			App.Log.Debug("MainPageApps.MainPageApps () - Stop");
		}

		/// <summary>
		/// Shared RequestNavigate handler for every row hyperlink. Any failure is logged, and
		/// e.Handled is still set so the event is not routed any further.
		/// </summary>
		private void onCmd(object sender, RequestNavigateEventArgs e)
		{
			App.Log.Debug("MainPageApps.onCmd () - Start");

			try
			{
				// '+ 4' => remove 'cmd:' from message
				string cmdTotal = e.Uri.OriginalString.Substring(4);
				App.Log.Debug($" - cmdTotal: {cmdTotal}");
				// Example: cmd:install?abc loses its four-character prefix to give install?abc,
				// which splits into cmdParts[0] = install, the command, and cmdParts[1] = abc, the app ID.
				// A URI without '?' makes cmdParts[1] throw, which the catch logs.
				string[] cmdParts = cmdTotal.Split('?');
				App.Log.Debug($" - appid: {cmdParts[0]}");
				App.Log.Debug($" - cmd:   {cmdParts[1]}");
				ServerObject serverObj = App.UpdateServerManager.GetServerObject(ServerObject.ObjectType.Application, cmdParts[1]);

				// Install and update take the same path: both start a download that reports to
				// onDownloadProgress. An unknown command does nothing.
				switch (cmdParts[0])
				{
					case "more_info":
						ToolHelper.OpenBrowser(serverObj._urlHelp);
						break;
					case "install":
						serverObj.StartDownload(onDownloadProgress);
						break;
					case "deinstall":
						// Deinstall only shows a localized message; nothing is removed here.
						MessageBox.Show(LanguageManager.T(LM_SECTION, "Message.DeInstallApp"), LanguageManager.T("Common", "DmName"), MessageBoxButton.OK, MessageBoxImage.Error);
						break;
					case "open_app":
						serverObj.OpenApp();
						DialogNotify.DoNotify(LanguageManager.T(LM_SECTION, "Message.AppIsOpening"), 2000);
						break;
					case "update_app":
						serverObj.StartDownload(onDownloadProgress);
						break;
				}
			}
			catch (Exception exc)
			{
				App.Log.Error("## Error handling cmd");
				UmdfException.LogException(exc);
			}

			e.Handled = true;
			App.Log.Debug("MainPageApps.onCmd () - Stop");
		}

		/// <summary>
		/// Receives download progress for one ServerObject and finds the row to update through its
		/// _ctx. The branch is chosen by serverObj.Status; percentage is only logged.
		/// </summary>
		public void onDownloadProgress(ServerObject serverObj, int percentage)
		{
			App.Log.Debug($"MainPageApps.onDownloadProgress (id={serverObj._id}, p={percentage}) - Start");
			try
			{
				ListItemAppDataObj lidObj = serverObj._ctx as ListItemAppDataObj;
				App.Log.Debug($"serverObj.status={serverObj.Status}");
				switch (serverObj.Status)
				{
					case ServerObject.ObjectStatus.Downloading:
						lidObj.SetMode(ListItemAppDataObj.Mode.Downloading);
						break;
					case ServerObject.ObjectStatus.Downloaded:
						App.Log.Debug("OK, downloaded, starting setup...");
						// The row switches to Installing before the installer starts, so the
						// status shows while it runs.
						lidObj.SetMode(ListItemAppDataObj.Mode.Installing);

						_appInstallProcess = serverObj.StartInstallApplication(false);
						if (_appInstallProcess == null)
						{
							App.Log.Error("## Can't start Setup => exit");
							MessageBox.Show(LanguageManager.T(LM_SECTION, "Message.CantStartSetup"), LanguageManager.T("Common", "DmName"), MessageBoxButton.OK, MessageBoxImage.Error);
							// With no process, UpdateMode puts the row back to Installed or
							// NotInstalled according to what is actually installed.
							lidObj.UpdateMode();
						}
						else
						{
							App.Log.Debug($"OK, start timer...");
							// The Tag tells installTimer_Tick which object's row to refresh and
							// which process to watch, so a second install leaves this one watched.
							DispatcherTimer timer = new DispatcherTimer { Interval = _timer.Interval };
							timer.Tick += new EventHandler(installTimer_Tick);
							timer.Tag = Tuple.Create(serverObj, _appInstallProcess);
							timer.Start();
						}
						break;
					// Error and any other status show a generic internal error, and the row keeps
					// its current mode.
					case ServerObject.ObjectStatus.Error:
					default:
						App.Log.Error($"# ServerObj.status is invalid");
						MessageBox.Show(LanguageManager.T("Common", "Message.InternalError") , LanguageManager.T("Common", "DmName"), MessageBoxButton.OK, MessageBoxImage.Error);
						break;
				}
			}
			catch (Exception exc)
			{
				App.Log.Error("## Error handling MainPageApps.onDownloadProgress");
				UmdfException.LogException(exc);
			}
			App.Log.Debug("MainPageApps.onDownloadProgress () - Stop");
		}

		/// <summary>
		/// Runs every second while an installer is watched. Once the process has exited, the timer
		/// stops and UpdateMode re-reads the local install state. The row therefore ends as
		/// Installed or NotInstalled whatever the exit code, which is only logged.
		/// </summary>
		private void installTimer_Tick(object sender, EventArgs e)
		{
			App.Log.Debug("MainPageApps.installTimer_Tick () - Start");
			DispatcherTimer dT = sender as DispatcherTimer;
			try
			{
				ServerObject serverObj = ((Tuple<ServerObject, Process>)dT.Tag).Item1;
				Process installProcess = ((Tuple<ServerObject, Process>)dT.Tag).Item2;
				ListItemAppDataObj lidObj = serverObj._ctx as ListItemAppDataObj;

				if (installProcess.HasExited)
				{
					dT.Stop();
					int exitCode = installProcess.ExitCode;
					App.Log.Debug($"Process finished with exit code: [{exitCode}]");
					installProcess.Dispose();
					App.Log.Debug($"Is app installed: {serverObj.IsAppLocalInstalled()}");
					lidObj.UpdateMode();
				}
				else
				{
					App.Log.Debug($"Process is not finished yet...");
				}
			}
			catch (Exception exc)
			{
				App.Log.Error("## Error handling MainPageApps.installTimer_Tick");
				UmdfException.LogException(exc);
			}
			App.Log.Debug("MainPageApps.installTimer_Tick () - Stop");
		}

		/// <summary>
		/// Binding object for one row. Its plain properties raise no PropertyChanged, so Image,
		/// Title, Description, Opacity and the command URIs are read as they were set before the
		/// item was added. Only the values assigned in SetMode are announced again.
		/// </summary>
		private class ListItemAppDataObj : System.ComponentModel.INotifyPropertyChanged
		{
			/// <summary>
			/// Unknown has no case in SetMode: all four panels collapse and the colour stays red.
			/// </summary>
			public enum Mode { NotInstalled, Downloading, Installing, Installed, Unknown }

			public Mode _mode;

			public string Image { get; set; }
			public string Title { get; set; }
			public string Description { get; set; }
			public string Opacity { get; set; }

			public string StatusText { get; set; }
			public string StatusCol { get; set; }

			public string CmdMoreInfo { get; set; }
			public string CmdInstall { get; set; }
			public string CmdDeInstall { get; set; }
			public string CmdOpenApp { get; set; }
			public string CmdUpdateApp { get; set; }

			public string DataCtx { get; set; }

			public System.Windows.Visibility spNotInstalled { get; set; }
			public System.Windows.Visibility spDownloading { get; set; }
			public System.Windows.Visibility spInstalling { get; set; }
			public System.Windows.Visibility spInstalled { get; set; }
			public System.Windows.Visibility labOpenApp { get; set; }
			public System.Windows.Visibility labUpdate { get; set; }

			public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

			/// <summary>
			/// Collapses all four status panels, shows the one for mode and loads its colour from
			/// the language file. It then raises PropertyChanged for every visibility and for
			/// StatusCol so the template refreshes. labOpenApp and labUpdate are recomputed only
			/// for Installed; in other modes they keep their old values but sit inside the
			/// collapsed spInstalled panel.
			/// </summary>
			public void SetMode(Mode mode, bool? openApp = null)
			{
				string col = "red";

				App.Log.Debug($"ListItemAppDataObj.SetMode (mode={mode}) - Start");
				_mode = mode;

				spNotInstalled = System.Windows.Visibility.Collapsed;
				spDownloading = System.Windows.Visibility.Collapsed;
				spInstalling = System.Windows.Visibility.Collapsed;
				spInstalled = System.Windows.Visibility.Collapsed;

				switch (mode)
				{
					case Mode.NotInstalled:
						spNotInstalled = System.Windows.Visibility.Visible;
						col = LanguageManager.T(LM_SECTION, "AppItem.Color.NotInstalled");
						break;
					case Mode.Downloading: 
						spDownloading = System.Windows.Visibility.Visible;
						col = LanguageManager.T(LM_SECTION, "AppItem.Color.Downloading");
						break;
					case Mode.Installing: 
						spInstalling = System.Windows.Visibility.Visible;
						col = LanguageManager.T(LM_SECTION, "AppItem.Color.Installing");
						break;
					// Installed also decides the two extra links. The open link shows only when
					// openApp is true, with null counting as false. The update link shows only
					// when IsAppUpdateAvailable finds a newer server version.
					case Mode.Installed:
						spInstalled = System.Windows.Visibility.Visible;
						col = LanguageManager.T(LM_SECTION, "AppItem.Color.Installed");
						if (openApp == true)
						{
							labOpenApp = System.Windows.Visibility.Visible;
						}
						else
						{
							labOpenApp = System.Windows.Visibility.Collapsed;
						}
						// #327 app update available?
						labUpdate = (IsAppUpdateAvailable() ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed);
						break;
				}

				// StatusCol is a colour name string bound to Foreground, which the binding
				// converts to a brush.
				StatusCol = col;

				PropertyChanged?.Invoke( this, new System.ComponentModel.PropertyChangedEventArgs("spNotInstalled"));
				PropertyChanged?.Invoke( this, new System.ComponentModel.PropertyChangedEventArgs("spDownloading"));
				PropertyChanged?.Invoke( this, new System.ComponentModel.PropertyChangedEventArgs("spInstalling"));
				PropertyChanged?.Invoke( this, new System.ComponentModel.PropertyChangedEventArgs("spInstalled"));
				PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("labOpenApp"));
				PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("StatusCol"));
				PropertyChanged?.Invoke( this, new System.ComponentModel.PropertyChangedEventArgs("labUpdate"));
				NotifyPropertyChanged("SetMode");
				App.Log.Debug($"ListItemAppDataObj.SetMode (mode={mode}) - Stop");
			}

			// The CallerMemberName attribute that is applied to the optional propertyName
			// parameter causes the property name of the caller to be substituted as an argument.
			private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
			{
				if (PropertyChanged != null)
				{
					PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
				}
			}

			/// <summary>
			/// These are read-only and looked up on every read, so the template binds them OneWay.
			/// LanTagTextBlockUpdate uses the key textBlockUpdateApp rather than its own name.
			/// </summary>
			public string LanTagTextBlockMoreInformation { get { return GetLanTag("textBlockMoreInformation"); } }
			public string LanTagTextBlockDownloadInstall { get { return GetLanTag("textBlockDownloadInstall"); } }
			public string LanTagLabIsDownloading { get { return GetLanTag("labIsDownloading"); } }
			public string LanTagLabIsInstalling { get { return GetLanTag("labIsInstalling"); } }
			public string LanTagLabIsInstalled { get { return GetLanTag("labIsInstalled"); } }
			public string LanTagTextBlockDeinstall { get { return GetLanTag("textBlockDeinstall"); } }
			public string LanTagTextBlockOpenApp { get { return GetLanTag("textBlockOpenApp"); } }
			public string LanTagTextBlockUpdate { get { return GetLanTag("textBlockUpdateApp"); } }

			public string GetLanTag(string tag)
			{
				return LanguageManager.T(LM_SECTION, tag);
			}

			/// <summary>
			/// True only when the version file is downloaded, the server knows the app by DataCtx,
			/// the app has a server version and the local version compares lower, for example local
			/// 1.2 against server 1.3. Any failed check gives false.
			/// </summary>
			private bool IsAppUpdateAvailable()
			{
				bool returnVal = false;
				if (App.UpdateServerManager.VersionFileStatus == UmdfUpdateServerManager.Status.Downloaded)
				{
					ServerObject obj = App.UpdateServerManager.GetServerObject(ServerObject.ObjectType.Application, DataCtx);
					if ((obj != null) &&
						(obj._versionOnServer != null) &&
						(obj.GetAppLocalVersion() < obj._versionOnServer))
					{
						returnVal = true;
					}
				}
				return returnVal;
			}

			/// <summary>
			///   update mode of current item
			/// </summary>
			public void UpdateMode()
			{
				// Re-fetches the ServerObject by DataCtx on each call, so the mode reflects the
				// current local install rather than the last mode set.
				ServerObject appObj = App.UpdateServerManager.GetServerObject(ServerObject.ObjectType.Application, this.DataCtx);
				if (appObj.IsAppLocalInstalled())
				{
					App.Log.Debug("App already installed");
					// IsAppOpenDefined decides whether the open link is shown.
					SetMode(Mode.Installed, appObj.IsAppOpenDefined());
				}
				else
				{
					App.Log.Debug("App not installed yet");
					SetMode(Mode.NotInstalled);
				}
			}
		}
	}
}
