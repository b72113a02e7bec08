/*
 * Shows one message in a window. SetMessage passes the text to HtmlRichTextBoxBehavior.SetText,
 * which fills the htmlLabelMessage box.
 */
using System.Windows.Threading;
using driverPackageControlCenter.Tools.HtmlConverter;

namespace driverPackageControlCenter
{
    public partial class ShowMessageWindow : System.Windows.Window
    {
        //
        public DispatcherTimer _timerSetForeGround = new DispatcherTimer();


        public ShowMessageWindow()
        {
            // This creates htmlLabelMessage, so SetMessage works only after construction.
            InitializeComponent();
        }

        public void SetMessage(string message)
        {
            driverPackageControlCenter.Tools.HtmlConverter.HtmlRichTextBoxBehavior.SetText(htmlLabelMessage, message);
        }
    }
}
