/*
 * Shows a borderless, topmost black window across the virtual desktop, with its opacity setting
 * how far the screen is dimmed. An optional panel holds a close button, a slider from 0 to 10 and
 * a value label. The window does not act on its own controls: it reports them through the two
 * public delegates, which its owner assigns, and the dimming changes only when the owner calls
 * SetDimValue.
 */
using System;
using System.Windows;
using BRABENIA;

namespace driverPackageControlCenter
{
    public partial class DimMainWindow : Window
    {
        public MainWindow.CloseButtonPressedDelegate  _closeButtonPressedDelegate;
        public MainWindow.DimSliderChangedDelegate    _dimSliderChangedDelegate;



        public DimMainWindow (
            uint initalDimValue,
            bool     showControlPanel,
            bool     initalAudioSupport)
        {
            InitializeComponent();

            int screenWidth     = (int) (SystemParameters.VirtualScreenWidth);
            int screenHeight    = (int) (SystemParameters.VirtualScreenHeight);

            // The extra 100 and 200 pixels make the overlay run past the right and bottom of the
            // virtual screen; Left follows the virtual screen, but Top is fixed at 0.
            Width               = (screenWidth + 100);
            Height              = (screenHeight + 200);
            Top                 = 0;
            Left                = SystemParameters.VirtualScreenLeft;


            spDimControlPanel.Visibility    = (showControlPanel == true) ? Visibility.Visible : Visibility.Hidden;


            // initial language support           
            butCancel.ToolTip                   = LanguageManager.T(App.LM_SECTION, "ControlPanel.butCancel.Tooltip", LanguageManager.MissingTagResponse.Text);
            sliderDimDesktop.ToolTip            = LanguageManager.T(App.LM_SECTION, "ControlPanel.sliderDimDesktop.Tooltip", LanguageManager.MissingTagResponse.Text);


            // set inital dimValue
            SetDimValue(initalDimValue);
        }


        //--------------------------------------------------------------------
        #region 'events'

        private void Windows_onClose(object sender, RoutedEventArgs e)
        {
            _closeButtonPressedDelegate?.Invoke();
        }

        private void sliderDimDesktop_onValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The slider snaps to whole ticks from 0 to 10, so the cast to uint loses nothing.
            _dimSliderChangedDelegate?.Invoke((uint) sliderDimDesktop.Value);
        }

        public void SetDimValue(uint dimValue)
        {
            // Example: 7 gives opacity 0.7 and 0 leaves the black background fully transparent;
            // setting the slider afterwards raises ValueChanged only if the value differs, and
            // that calls the owner's delegate again.
            Background.Opacity          = dimValue / 10.0;

            labelDimDesktopValue.Content    = dimValue.ToString();
            sliderDimDesktop.Value          = dimValue;
        }


        // Standard window events

        private void Window_onActivated(object sender, EventArgs e)
        {

        }

        private void Window_onInitiated(object sender, EventArgs e)
        {

        }

        private void Window_onClosed(object sender, EventArgs e)
        {

        }
        #endregion
    }
}    
