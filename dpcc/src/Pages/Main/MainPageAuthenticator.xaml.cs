/*
 * Fills the FlipView declared in the markup with three frames, each hosting a
 * PageAuthenticatorReader for one cyberJack reader, so the user swipes between readers; all setup
 * happens once, in the constructor.
 */
using driverPackageControlCenter.Pages.Authenticator;
using System.Windows.Controls;

namespace driverPackageControlCenter.Pages.Main
{
    /// <summary>
    /// Interaktionslogik für MainPageAuthenticator.xaml
    /// </summary>
    public partial class MainPageAuthenticator : Page
    {
        public MainPageAuthenticator()
        {
            // Must run before the Items calls, because it creates the FlipView field from the
            // markup.
            InitializeComponent();

            Frame frame1 = new()
            {
                Name = "ct_no",
                DataContext = 0,
                Content = new PageAuthenticatorReader("cyberJack RFID komfort 1"),
            };
            // Add order sets swipe order, so reader 1 is shown first.
            _ = FlipView.Items.Add(frame1);
            Frame frame2 = new()
            {
                Name = "ct_no",
                DataContext = 0,
                Content = new PageAuthenticatorReader("cyberJack RFID komfort 2"),
            };
            _ = FlipView.Items.Add(frame2);
            Frame frame3 = new()
            {
                Name = "ct_no",
                DataContext = 0,
                Content = new PageAuthenticatorReader("cyberJack RFID komfort 3"),
            };
            _ = FlipView.Items.Add(frame3);
        }
    }
}
