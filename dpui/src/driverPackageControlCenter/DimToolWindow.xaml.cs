using System;
//

namespace driverPackageControlCenter
{
    /// <summary>
    /// Interaction logic for DimToolWindow.xaml
    /// Displays the main controls in the upper left corner
    /// </summary>
    public partial class DimToolWindow : System.Windows.Window
    {
        public MainWindow.CloseButtonPressedDelegate _closeButtonPressedDelegate = null;
        public MainWindow.DimSliderChangedDelegate _dimSliderChangedDelegate = null;
        public MainWindow.AudioSupportChangedDelegate _audioSupportChangedDelegate = null;
        //
        public DimToolWindow(uint initalDimValue, bool initalAudioSupport)
        {
            InitializeComponent();
            //
            _speechSupport = initalAudioSupport;
            //
            // Window placement
            this.Top = 10.0;
            this.Left = 10.0;
            //
            //
            // Set init dim value
            SetDimValue(initalDimValue);
            // Move this window to the front
            this.Topmost = true;
            //
            // Tooltips
            this.butCancel.ToolTip = LanguageManager.T("AppUiManager", "ControlPanel.butCancel.Tooltip");
            this.sliderDimDesktop.ToolTip = LanguageManager.T("AppUiManager", "ControlPanel.sliderDimDesktop.Tooltip");
            //
            this.imageButVolumeOn.ToolTip = LanguageManager.T("AppUiManager", "ControlPanel.SpeechSupport.Tooltip.On");
            this.imageButVolumeOff.ToolTip = LanguageManager.T("AppUiManager", "ControlPanel.SpeechSupport.Tooltip.Off");
            // Update image
            _speechSupport = BRABENIA.ParameterManager.SpeechSupport;
            SetVolumeButtonImage();
        }

        //
        // Speech support button
        bool _speechSupport = true;

        //
        // Button 'volume changed' pressed -> backward to parent app
        private void butVolume_onClick(object sender, System.Windows.RoutedEventArgs e)
        {
            _speechSupport = !_speechSupport;
            if (_audioSupportChangedDelegate != null)
            {
                _audioSupportChangedDelegate(_speechSupport);
            }
        }

        // Adjusts image
        private void SetVolumeButtonImage()
        {
            imageButVolumeOn.Visibility = _speechSupport ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            imageButVolumeOff.Visibility = _speechSupport ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        }

        // Close button pressed -> backward to parent app
        private void Windows_onClose(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_closeButtonPressedDelegate != null)
            {
                _closeButtonPressedDelegate();
            }
        }
        // Desktop dim slider value change
        private void sliderDimDesktop_onValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            if (_dimSliderChangedDelegate != null)
            {
                _dimSliderChangedDelegate((uint)sliderDimDesktop.Value);
            }
        }
        //
        private void Window_onActivated(object sender, EventArgs e)
        {
        }
        private void Window_onInitiated(object sender, EventArgs e)
        {
        }
        private void Window_onClosed(object sender, EventArgs e)
        {
        }
        //
        // Set dim value [back from parent]
        public void SetDimValue(uint dimValue)
        {
            labelDimDesktopValue.Content = dimValue.ToString();
            sliderDimDesktop.Value = dimValue;
        }
        // Set audioSupport value [back from parent]
        public void SetAudioSupportValue(bool onOff)
        {
            _speechSupport = onOff;
            // Update image
            SetVolumeButtonImage();
        }
        //
        private void Window_onLocationChanged(object sender, EventArgs e)
        {
            // Check placement and reset if needed
            if (Top != 10.0 || Left != 10.0)
            {
                Top = 10.0;
                Left = 10.0;
            }
        }

    }
}
