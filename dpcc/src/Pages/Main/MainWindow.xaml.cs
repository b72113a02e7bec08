/*
 * The Control Center's main window: one tab per main page, each page hosted in a frame. The tab
 * captions come from the language data, the Apps tab shows only while ShowApps is on, and the
 * window reopens where it was closed as long as the virtual screen has the same size. Closing it
 * ends the program.
 */
using BRABENIA;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace driverPackageControlCenter
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public const string LM_SECTION = "MainWindow";

        /// <summary>
        /// The open main window; dialogs take it as their owner.
        /// </summary>
        public static MainWindow Instance { get; private set; }

        public MainWindow()
        {
            Instance = this;
            InitializeComponent();

            if ((ParameterManager.DpccLastWidth > 0) && (ParameterManager.DpccLastHeight > 0))
            {
                Width = ParameterManager.DpccLastWidth;
                Height = ParameterManager.DpccLastHeight;
            }
            // A stored position is only used on a virtual screen of the size it was stored on, so
            // a window is not placed on a monitor that is gone.
            if ((ParameterManager.DpccLastVirtScreenX == (int)SystemParameters.VirtualScreenWidth) &&
                (ParameterManager.DpccLastVirtScreenY == (int)SystemParameters.VirtualScreenHeight))
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = ParameterManager.DpccLastStartPosX;
                Top = ParameterManager.DpccLastStartPosY;
            }

            tabApps.Visibility = ParameterManager.ShowApps ? Visibility.Visible : Visibility.Collapsed;

            SetupLanguage();
        }

        public void SetupLanguage()
        {
            Title = LanguageManager.T("Common", "DmName");
            LanguageManager.SetupControls(tabControlMain, LM_SECTION);
        }

        private void Window_onClosing(object sender, CancelEventArgs e)
        {
            // RestoreBounds holds the normal size and position also while maximized.
            ParameterManager.DpccLastStartPosX = RestoreBounds.Left;
            ParameterManager.DpccLastStartPosY = RestoreBounds.Top;
            ParameterManager.DpccLastWidth = RestoreBounds.Width;
            ParameterManager.DpccLastHeight = RestoreBounds.Height;
            ParameterManager.DpccLastVirtScreenX = SystemParameters.VirtualScreenWidth;
            ParameterManager.DpccLastVirtScreenY = SystemParameters.VirtualScreenHeight;
            // The reader, ATR and licence threads run on, so closing the window ends the program.
            Environment.Exit(0);
        }

        private void tabControlMain_onSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The help page reads the FAQ address as it is built, so it is hosted only once its tab
            // is first shown, by when the version file has usually arrived.
            if (tabHelp.IsSelected && frameHelp.Source == null)
                frameHelp.Source = new Uri("/Pages/Main/MainPageHelp.xaml", UriKind.Relative);
        }
    }
}
