/*
 * Shows each smart-card reader slot as one page in a flip view, and rebuilds the whole set
 * whenever the PnP manager reports a new PnP ID. On load the page takes the manager's current ID,
 * builds the pages once and subscribes OnPnpChangedDelegate. Each later ID change may show a
 * notification and then triggers a rebuild. SetupPages starts a worker thread that only marshals
 * SetupPagesEx onto the UI dispatcher. There SetupPageInt clears the flip view, adds one frame per
 * reader according to its connection status, and compares the result with the previous build kept
 * in _lastReaderPageArray to pick the selected page.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using driverPackageControlCenter.Core;
using driverPackageControlCenter.Pages.CardReader;
namespace driverPackageControlCenter.Pages.Main
{
  /// <summary>
  /// Interaktionslogik für MainPageCardReader.xaml
  /// </summary>
  public partial class MainPageCardReader : Page
  {
    /// <summary>
    /// Section key passed to LanguageManager for both the control texts and the notification
    /// strings of this page.
    /// </summary>
    public const string LM_SECTION = "PageReader";

    /// <summary>
    /// Last PnP ID this page has acted on. It is -1 until Page_onLoaded copies the manager's value,
    /// and it is set again after every rebuild so that repeated events with the same ID are
    /// ignored.
    /// </summary>
    public int _knownPnpID = -1;
    /// <summary>
    /// Result of the previous rebuild, with one record per reader slot, used as the baseline for
    /// the next comparison.
    /// </summary>
    private             ReaderPageObject[] _lastReaderPageArray;
    private Thread                         _setupPagesThread;

    public MainPageCardReader()
    {
      this._lastReaderPageArray = new ReaderPageObject[BRABENIA.ParameterManager.MaxReaders];
      InitializeComponent();
      LanguageManager.SetupControls( this, LM_SECTION );

      // Each slot gets a default record with Unknown status and no frame, so the first comparison
      // in SetupPageInt needs no null checks.
      for ( int idx = 0; idx < _lastReaderPageArray.Length; idx++ )
      {
        _lastReaderPageArray[idx] = new ReaderPageObject();
      }
    }


    /// <summary>
    /// Handler registered on the manager's _pnpChangedDelegate. Only an ID different from
    /// _knownPnpID leads to a notification and a rebuild.
    /// </summary>
    public void OnPnpChangedDelegate( uint pnpID )
    {
      App.Log.Debug( "MainPageCardReader.OnPnpChangedDelegate - Start()" );
      App.Log.Debug( String.Format( " -> newPnpID={0}", pnpID ) );
      App.Log.Debug( String.Format( " -> knownPnpID={0}", this._knownPnpID ) );
      if ( this._knownPnpID != pnpID )
      {
        // A missing tag yields an empty string, which skips the notification. Any "{pnpID}" in the
        // text is replaced by the decimal ID.
        string msg = LanguageManager.T( LM_SECTION, "Message.Notify.PnPEvent", LanguageManager.MissingTagResponse.EmptyString ).Replace( "{pnpID}", pnpID.ToString() );
        App.Log.Debug( " -> Show Notification...<" + msg + ">" );
        if ( msg != "" )
        {
          Dialogs.DialogNotify.DoNotify( msg, LanguageManager.I( LM_SECTION, "Message.Notify.PnPEvent.Timeout" ), Dialogs.DialogNotify.ShowMode.Always );
        }

        // Stored before the rebuild starts, so another event carrying the same ID does nothing.
        this._knownPnpID = ( int )pnpID;
        this.SetupPages( true );
      }

      App.Log.Debug( "MainPageCardReader.OnPnpChangedDelegate - Stop()" );
    }

    private void Page_onLoaded( object sender, RoutedEventArgs e )
    {
      App.Log.Debug( "MainPageCardReader.Page_onLoaded () - Start" );
      // Takes the manager's current ID so that a first event repeating it does not rebuild a
      // second time.
      this._knownPnpID = ( int )ReaderPnpManager.pnpManager._lastPnp;
      App.Log.Debug( String.Format( " - knownPnpID: {0}", this._knownPnpID ) );
      this.SetupPages( false );
      ReaderPnpManager.pnpManager._pnpChangedDelegate += OnPnpChangedDelegate;
      App.Log.Debug( "MainPageCardReader.Page_onLoaded () - Stop" );
    }

    private void Page_onUnLoaded( object sender, RoutedEventArgs e )
    {
      // Page_onLoaded subscribes again and rebuilds when the page is shown anew.
      ReaderPnpManager.pnpManager._pnpChangedDelegate -= OnPnpChangedDelegate;
    }

    /// <summary>
    /// Returns at once; the rebuild itself runs on the UI thread. A new thread is started on each
    /// call, and only the latest one is kept in _setupPagesThread.
    /// </summary>
    public void SetupPages( bool selectLastPage )
    {
      App.Log.Debug( $"MainPageCardReader.SetupPages (lastPage={selectLastPage}) - Start" );

      this._setupPagesThread = new Thread(() =>
        {
          this.SetupPagesEx( selectLastPage );
        } );

      this._setupPagesThread.Start();
      App.Log.Debug( "MainPageCardReader.SetupPages () - Stop" );
    }

    public void SetupPagesEx( bool selectLastPage )
    {
      // Invoke blocks the worker thread until the whole rebuild has finished on the UI thread.
      Application.Current.Dispatcher.Invoke( () =>
        {
          App.Log.Debug( "MainPageCardReader.SetupPagesEx () - Start on main thread" );
          this.flipView.Visibility = Visibility.Collapsed;
          this.spLoader.Visibility = Visibility.Visible;
          SetupPageInt( selectLastPage );
          this.flipView.Visibility = Visibility.Visible;
          this.spLoader.Visibility = Visibility.Collapsed;
          App.Log.Debug( "MainPageCardReader.SetupPagesEx () - Stop on main thread" );
        } );
    }

    public void SetupPageInt( bool selectLastPage )
    {
      App.Log.Debug( "MainPageCardReader.SetupPageInt () - Start" );
      // A fresh record per slot. It replaces _lastReaderPageArray at the end, even when an
      // exception stopped the rebuild partway.
      ReaderPageObject[] actReaderPageArray = new ReaderPageObject[BRABENIA.ParameterManager.MaxReaders];

      for ( int idx = 0; idx < actReaderPageArray.Length; idx++ )
      {
        actReaderPageArray[idx] = new ReaderPageObject();
      }

      try
      {
        // Counts the frames added to flipView so far. Each slot adds at most one frame, so the
        // count minus one right after an add is that frame's position among the items.
        int countOfReadersWithValidPage = 0;

        // Every rebuild discards and recreates all frames. Frames stored in _lastReaderPageArray
        // are only tested against null, never reused.
        this.RemoveAllFlipPage();

        for ( uint idx = 0; idx < ReaderPnpManager.MAX_READERS; idx++ )
        {
          try
          {
            ReaderDeviceObj.EReaderConnectionStatus readerConnectionStatus = ReaderPnpManager.pnpManager.GetConnectionStatus( idx, true );

            Frame ctAdd = null;
            App.Log.Debug( $"Processing idx: {idx}" );
            actReaderPageArray[idx]._readerStatus = readerConnectionStatus;

            // Connected, PreConnected, PreInit, Error and any unlisted status each add exactly one
            // frame and count it. NotConnected and Unknown add none, which leaves the slot without
            // a frame.
            switch ( readerConnectionStatus )
            {
              case ReaderDeviceObj.EReaderConnectionStatus.Connected:
                App.Log.Debug( $" - Status Connected" );
                try
                {
                  ctAdd = this.AddReaderConnectedFlipPage( idx );
                }
                catch ( Exception ex )
                {
                  // If the connected page cannot be built, an error page takes its place and is
                  // still counted once.
                  UmdfException.LogException( ex );
                  ctAdd = this.AddReaderErrorFlipPage( idx );
                }
                ++countOfReadersWithValidPage;
                break;

              case ReaderDeviceObj.EReaderConnectionStatus.PreConnected:
              case ReaderDeviceObj.EReaderConnectionStatus.PreInit:
              {
                App.Log.Debug( $" - Status PreConnected" );
                ctAdd = this.AddReaderPreConnectedFlipPage( idx );
                ++countOfReadersWithValidPage;
              }
              break;

              case ReaderDeviceObj.EReaderConnectionStatus.NotConnected:
                App.Log.Debug( $" - Status NotConnected" );
                break;

              case ReaderDeviceObj.EReaderConnectionStatus.Unknown:
                App.Log.Debug( $" - Status Unknown" );
                break;

              case ReaderDeviceObj.EReaderConnectionStatus.Error:
                App.Log.Debug( $" - Status Error" );
                ctAdd = this.AddReaderErrorFlipPage( idx );
                ++countOfReadersWithValidPage;
                break;

              default:
                App.Log.Debug( $" - Status default" );
                ctAdd = this.AddReaderErrorFlipPage( idx );
                ++countOfReadersWithValidPage;
                break;
            }

            actReaderPageArray[idx]._frame = ctAdd;

            if ( ctAdd != null )
            {
              // Example: slot 0 Connected, slot 1 NotConnected and slot 2 Error give a count of 1
              // after slot 0 and 2 after slot 2. So _frameIdx is 0 for slot 0, stays -1 for slot
              // 1, and is 1 for slot 2.
              actReaderPageArray[idx]._frameIdx = countOfReadersWithValidPage - 1;
            }
          }
          catch ( Exception ex )
          {
            UmdfException.LogException( ex );
            actReaderPageArray[idx]._frame = AddReaderErrorFlipPage( idx );
            actReaderPageArray[idx]._frameIdx = countOfReadersWithValidPage++;
          }
        }

        // With no frame at all, a single page without a data context is shown, and the comparison
        // and selection below are skipped.
        if ( countOfReadersWithValidPage == 0 )
        {
          this.AddNoReadersFlipPage();
        }
        else
        {
          for ( int idx = 0; idx < ReaderPnpManager.MAX_READERS; idx++ )
          {
            // Only slots whose status changed get a page status. Unchanged slots keep Unknown and
            // never drive the selection.
            if ( this._lastReaderPageArray[idx]._readerStatus != actReaderPageArray[idx]._readerStatus )
            {
              if ( this._lastReaderPageArray[idx]._frame == null && actReaderPageArray[idx]._frame == null )
                actReaderPageArray[idx]._pageStatus = ReaderPageObject.PageStatus.PageUnchanged;
              if ( this._lastReaderPageArray[idx]._frame == null && actReaderPageArray[idx]._frame != null )
                actReaderPageArray[idx]._pageStatus = ReaderPageObject.PageStatus.NewPage;
              if ( this._lastReaderPageArray[idx]._frame != null && actReaderPageArray[idx]._frame == null )
                actReaderPageArray[idx]._pageStatus = ReaderPageObject.PageStatus.PageRemoved;
              // For example, a slot going from PreConnected to Connected had a frame before and
              // has one now, so it counts as PageChanged.
              if ( this._lastReaderPageArray[idx]._frame != null && actReaderPageArray[idx]._frame != null )
                actReaderPageArray[idx]._pageStatus = ReaderPageObject.PageStatus.PageChanged;
            }
          }

          // The first page stays selected when no slot is new or changed, for example when a
          // reader was only removed.
          int newSelectedIdx = 0;

          // Slots are scanned in order, so the highest slot with a new or changed page wins. If
          // slots 0 and 2 both appear, the _frameIdx of slot 2 is selected.
          for ( int idx = 0; idx < ReaderPnpManager.MAX_READERS; idx++ )
          {
            ReaderPageObject.PageStatus pageStatus = actReaderPageArray[idx]._pageStatus;
            if ( pageStatus == ReaderPageObject.PageStatus.NewPage || pageStatus == ReaderPageObject.PageStatus.PageChanged )
            {
              newSelectedIdx = actReaderPageArray[idx]._frameIdx;
            }
          }
          this.flipView.SelectedIndex = newSelectedIdx;
        }
      }
      catch ( Exception ex )
      {
        UmdfException.LogException( ex );
      }

      this._lastReaderPageArray = actReaderPageArray;
      // Re-reads the manager's ID after building, so a later event carrying the ID this build
      // already reflects is ignored.
      this._knownPnpID = ( int )ReaderPnpManager.pnpManager._lastPnp;
      App.Log.Debug( "MainPageCardReader.SetupPageInt () - Stop" );
    }

    /// <summary>
    /// Each Add method creates a Frame named after the slot, sets the manager's data object for
    /// that port as its DataContext, appends it to flipView and returns it so SetupPageInt can
    /// record it. Only the connected page also receives the slot index.
    /// </summary>
    private Frame AddReaderConnectedFlipPage( uint idx )
    {
      Frame ctAdd = new Frame();
      ctAdd.Name    = $"ct_connected_{idx}";
      ctAdd.DataContext = ReaderPnpManager.pnpManager.GetReaderDataObjByPort( idx );
      ctAdd.Content = new PageReaderConnected( idx );
      this.flipView.Items.Add( ctAdd );
      return ctAdd;
    }

    private Frame AddReaderPreConnectedFlipPage( uint idx )
    {
      Frame ctAdd = new Frame();
      ctAdd.Name    = $"ct_preconnected_{idx}";
      ctAdd.DataContext = ReaderPnpManager.pnpManager.GetReaderDataObjByPort( idx );
      ctAdd.Content = new PageReaderPreConnected();
      this.flipView.Items.Add( ctAdd );
      return ctAdd;
    }

    private Frame AddReaderErrorFlipPage( uint idx )
    {
      Frame ctAdd = new Frame();
      ctAdd.Name    = $"ct_error_{idx}";
      ctAdd.DataContext = ReaderPnpManager.pnpManager.GetReaderDataObjByPort( idx );
      ctAdd.Content = new PageReaderError();
      this.flipView.Items.Add( ctAdd );
      return ctAdd;
    }

    private Frame AddNoReadersFlipPage()
    {
      Frame ctAdd = new Frame();
      ctAdd.Name    = $"ct_no_readers";
      ctAdd.DataContext = null;
      ctAdd.Content = new PageNoReader();
      this.flipView.Items.Add( ctAdd );
      return ctAdd;
    }

    private void RemoveAllFlipPage()
    {
      App.Log.Debug( $"MainPageCardReader.RemoveAllFlipPage () - Start" );
      this.flipView.Items.Clear();
      App.Log.Debug( $"MainPageCardReader.RemoveAllFlipPage () - Stop" );
    }

    /// <summary>
    /// Per-slot record of one rebuild: the status read, the frame added (or null), that frame's
    /// position in flipView, and how the slot differs from the previous rebuild.
    /// </summary>
    public class ReaderPageObject
    {
      public enum PageStatus
      {
        NewPage,
        PageChanged,
        PageUnchanged,
        PageRemoved,
        Unknown,
      }

      public Frame                      _frame         = null;
      public ReaderDeviceObj.EReaderConnectionStatus _readerStatus  = ReaderDeviceObj.EReaderConnectionStatus.Unknown;
      /// <summary>
      /// Stays -1 when no frame was added for this slot.
      /// </summary>
      public int                        _frameIdx      = -1;
      /// <summary>
      /// Stays Unknown when the slot's connection status matches the previous rebuild.
      /// </summary>
      public PageStatus                 _pageStatus    = PageStatus.Unknown;

      public ReaderPageObject()
      {
      }
    }

    private void flipView_SelectionChanged( object sender, SelectionChangedEventArgs e )
    {
    }

    private void flipView_Unloaded( object sender, RoutedEventArgs e )
    {
    }

    private void flipView_TargetUpdated( object sender, System.Windows.Data.DataTransferEventArgs e )
    {
    }

    private void flipView_IsVisibleChanged( object sender, DependencyPropertyChangedEventArgs e )
    {
    }
  }
}
