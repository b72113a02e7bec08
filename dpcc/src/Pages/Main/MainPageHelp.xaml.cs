/*
 * Shows the FAQ page from the update server in an embedded browser, preferring WebView2 and
 * falling back to the WPF WebBrowser control when WebView2 cannot start or a parameter forces the
 * fallback. The constructor starts the asynchronous browser setup, which sets _httpBrowser and
 * then navigates. The start and completion events of both controls feed SetNavigationStatus, which
 * alone decides whether the error label, the loading panel, the failure panel or the chosen
 * browser is visible. Navigations whose address lacks a fixed site text, or contains
 * open_in_browser, are cancelled and opened in the system browser instead.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using driverPackageControlCenter.Core;
using driverPackageControlCenter.Dialogs;
using System.Runtime.CompilerServices;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
namespace driverPackageControlCenter.Pages.Main
{
  /// <summary>
  /// Interaktionslogik für MainPageHelp.xaml
  /// </summary>
  public partial class MainPageHelp : Page
  {
    private const string LM_SECTION = "PageFAQ";

    /// <summary>
    /// The browser control that InitBrowserControl settled on. NavigateTo uses it, and the loaded
    /// state shows only this control.
    /// </summary>
    public BRABENIA.ParameterManager.EBrowserControl _httpBrowser;

    /// <summary>
    /// Holds the last value passed to SetNavigationStatus.
    /// </summary>
    public NavigationStatus _navigationStatus = NavigationStatus.Unknown;
    public MainPageHelp()
    {
      InitializeComponent();
      LanguageManager.SetupControls( mainGrid, LM_SECTION );
      // The method is async void, so the constructor returns before WebView2 is ready, and the FAQ
      // navigation happens later in its continuation.
      InitBrowserControl();
    }

    public async void InitBrowserControl()
    {
      try
      {
        if ( BRABENIA.ParameterManager.ForceLegacyHtmlView )
        {
          // The exception only routes control to the catch, so forcing the legacy view and a
          // failed WebView2 start end the same way.
          throw new Exception( "Use Native HtmlView" );
        }

        string userDataFolder = BRABENIA.ParameterManager.WebView2DataDir;
        App.Log.Warning( "userDataFolder=" + userDataFolder );
        // A null browser folder makes WebView2 use the installed runtime, with the user data
        // folder taken from the parameters.
        var webView2Environment = await CoreWebView2Environment.CreateAsync( null, userDataFolder, driverPackageControlCenter.Tools.ToolHelper.GetWebView2Options() );
        await webView2.EnsureCoreWebView2Async( webView2Environment );
        // Set only after EnsureCoreWebView2Async completes, so CoreWebView2 is available whenever
        // NavigateTo takes the WebView2 branch.
        this._httpBrowser = BRABENIA.ParameterManager.EBrowserControl.WebView2;
      }
      catch ( Exception )
      {
        this._httpBrowser = BRABENIA.ParameterManager.EBrowserControl.Legacy;
      }

      // An empty FAQ URL skips navigation and shows the failure panel directly.
      if ( App.UpdateServerManager.GetUrl( UmdfUpdateServerManager.AppUrl.Faq ) == "" )
      {
        SetNavigationStatus( NavigationStatus.FailedLoading );
      }
      else
      {
        NavigateTo( App.UpdateServerManager.GetUrl( UmdfUpdateServerManager.AppUrl.Faq ) );
      }
    }

    /// <summary>
    /// Each state makes exactly one element visible. Unknown and any unlisted value show the error
    /// label.
    /// </summary>
    public void SetNavigationStatus( NavigationStatus navigationStatus )
    {
      this._navigationStatus = navigationStatus;
      switch ( navigationStatus )
      {
        case NavigationStatus.Loading:
          this.labError.Visibility         = Visibility.Collapsed;
          this.spLoading.Visibility        = Visibility.Visible;
          this.dpLoadingFailed.Visibility  = Visibility.Collapsed;
          this.webView2.Visibility         = Visibility.Collapsed;
          this.webViewLegacy.Visibility    = Visibility.Collapsed;
          break;
        case NavigationStatus.SucessfullyLoaded:
          this.labError.Visibility         = Visibility.Collapsed;
          this.spLoading.Visibility        = Visibility.Collapsed;
          this.dpLoadingFailed.Visibility  = Visibility.Collapsed;
          this.webView2.Visibility         = this._httpBrowser == BRABENIA.ParameterManager.EBrowserControl.WebView2 ? Visibility.Visible : Visibility.Collapsed;
          this.webViewLegacy.Visibility    = this._httpBrowser == BRABENIA.ParameterManager.EBrowserControl.Legacy ? Visibility.Visible : Visibility.Collapsed;
          break;
        case NavigationStatus.FailedLoading:
          this.labError.Visibility         = Visibility.Collapsed;
          this.spLoading.Visibility        = Visibility.Collapsed;
          this.dpLoadingFailed.Visibility  = Visibility.Visible;
          this.webView2.Visibility         = Visibility.Collapsed;
          this.webViewLegacy.Visibility    = Visibility.Collapsed;
          break;
        case NavigationStatus.Unknown:
        default:
          this.labError.Visibility         = Visibility.Visible;
          this.spLoading.Visibility        = Visibility.Collapsed;
          this.dpLoadingFailed.Visibility  = Visibility.Collapsed;
          this.webView2.Visibility         = Visibility.Collapsed;
          this.webViewLegacy.Visibility    = Visibility.Collapsed;
          break;
      }
    }

    private void NavigateTo( string url )
    {
      // Loading hides both browsers first; the branch below then makes the chosen one visible
      // again while it loads.
      SetNavigationStatus( NavigationStatus.Loading );
      switch ( _httpBrowser )
      {
        case BRABENIA.ParameterManager.EBrowserControl.WebView2:
          this.webView2.Source      = new Uri( url );
          // Turns off the default right-click menu on the WebView2 page.
          this.webView2.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
          this.webView2.Visibility  = Visibility.Visible;
          this.webViewLegacy.Visibility = Visibility.Collapsed;
          break;
        case BRABENIA.ParameterManager.EBrowserControl.Legacy:
          this.webView2.Visibility  = Visibility.Collapsed;
          this.webViewLegacy.Visibility = Visibility.Visible;
          this.webViewLegacy.Navigate( url );
          break;
      }
    }



  private void webView2_onNavigationStarting( object sender, CoreWebView2NavigationStartingEventArgs e )
    {
      // Example: a link without the site text, or any link containing open_in_browser, opens in
      // the system browser while the embedded view stays on its page. Any other link shows the
      // loading panel until it completes.
      if ( !e.Uri.Contains( "daltavik-evrivik" ) || e.Uri.Contains( "open_in_browser" ) )
      {
        driverPackageControlCenter.Tools.ToolHelper.OpenBrowser( e.Uri.ToString() );
        e.Cancel = true;
      }
      else
      {
        SetNavigationStatus( NavigationStatus.Loading );
      }
    }

    private void webViewLegacy_onNavigationStarting( object sender, NavigatingCancelEventArgs e )
    {
      if ( !e.Uri.ToString().Contains( "daltavik-evrivik" ) || e.Uri.ToString().Contains( "open_in_browser" ) )
      {
        driverPackageControlCenter.Tools.ToolHelper.OpenBrowser( e.Uri.ToString() );
        e.Cancel = true;
      }
      else
      {
        SetNavigationStatus( NavigationStatus.Loading );
      }
    }

    private void webView2_onNavigationCompleted( object sender, CoreWebView2NavigationCompletedEventArgs e )
    {
      if ( e.IsSuccess )
      {
        SetNavigationStatus( NavigationStatus.SucessfullyLoaded );
      }
      else
      {
        // A cancelled navigation, such as one stopped in the starting handler, leaves the current
        // status and page as they are.
        if ( e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled )
        {
          SetNavigationStatus( NavigationStatus.FailedLoading );
        }
      }
    }

    private void webViewLegacy_onNavigationCompleted( object sender, NavigationEventArgs e )
    {
      // Script errors are suppressed only after a load without response errors. A load with
      // response errors shows the failure panel.
      if ( !driverPackageControlCenter.Tools.ToolHelper.IsLegacyWebViewResponseErrors( ( WebBrowser )sender ) )
      {
        driverPackageControlCenter.Tools.ToolHelper.DisableLegacyWebViewScriptErrors( this.webViewLegacy );
        SetNavigationStatus( NavigationStatus.SucessfullyLoaded );
      }
      else
      {
        SetNavigationStatus( NavigationStatus.FailedLoading );
      }
    }

    public enum NavigationStatus
    {
      Loading,
      SucessfullyLoaded,
      FailedLoading,
      Unknown,
    }
  }
}
