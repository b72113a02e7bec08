/*
 * Code-behind for the card reader start-up page. The constructor shows only the busy section, then
 * starts a twelve-second DispatcherTimer whose single tick reveals the remove-card section through
 * SetMode. It also applies this page's language section to the grid and disables the help button
 * when the update server's control value turns support off.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using driverPackageControlCenter.Pages.CardReader;
using driverPackageControlCenter.Tools;

namespace driverPackageControlCenter.Pages.CardReader {
    /// <summary>
    /// Interaction logic for PageReaderPreConnected.xaml
    /// </summary>
    public partial class PageReaderPreConnected : Page {

        // ##########################################################################
        // ### 
        // ### Internal members
        // ### 
        // ##########################################################################

        public enum Mode {
            Initializing,
            RemoveCard,
            /// <summary>
            /// Any mode other than the two handled ones leaves both panels as they are.
            /// </summary>
            Unknown
        }
        
        /// <summary>
        /// DispatcherTimer ticks on the UI thread, so the tick handler can change panel visibility
        /// directly.
        /// </summary>
        private DispatcherTimer _removeCardTimer = new DispatcherTimer();
        
        /// <summary>
        /// Section key handed to LanguageManager.SetupControls for this page's controls.
        /// </summary>
        public const string LM_SECTION = "PageReaderPreConnected";

        // ##########################################################################
        // ### 
        // ### Public members
        // ### 
        // ##########################################################################

        public PageReaderPreConnected() {
            InitializeComponent();

            // Set before the timer starts so the remove-card panel is collapsed from the first
            // render.
            SetMode(Mode.Initializing);

            _removeCardTimer.Tick += dispatcherTimer_Tick;
            _removeCardTimer.Interval = new TimeSpan(0, 0, 12);
            _removeCardTimer.Start();
          
            LanguageManager.SetupControls(mainGrid, LM_SECTION);

            if (App.UpdateServerManager.GetControlValue("system.support.disable")) {
                butSupport.IsEnabled = false;
            }
        }

        public void SetMode(Mode mode) {
            switch (mode) {
                case Mode.Initializing:
                    spCheckCard.Visibility = Visibility.Collapsed;
                    spStarting.Visibility = Visibility.Visible;
                    break;
                case Mode.RemoveCard:
                    spCheckCard.Visibility = Visibility.Visible;
                    // spStarting stays visible, so the spinner keeps running above the remove-card
                    // message.
                    spStarting.Visibility = Visibility.Visible;
                    break;
                default:
                    break;
            }
        }

        // ##########################################################################
        // ### 
        // ### Private stuff
        // ### 
        // ##########################################################################

        private void dispatcherTimer_Tick(object sender, EventArgs e) {
            // Stopping on the first tick makes the timer fire once; otherwise SetMode would run
            // again every twelve seconds.
            _removeCardTimer.Stop();

            SetMode(Mode.RemoveCard);
        }

        private void buttonNoReaderHelp_onClick(object sender, RoutedEventArgs e) {
            ToolHelper.StartSupportTool();
        }
    }
}
