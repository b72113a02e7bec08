/*
 * Code-behind for a page with one rich-text box above four label-and-button rows; all four buttons
 * route to butUpdate_onClick.
 */
using System.Windows;
using System.Windows.Controls;

namespace driverPackageControlCenter.Pages.CardReader
{
    /// <summary>
    /// Interaktionslogik für PageReaderExtensions.xaml
    /// </summary>
    public partial class PageReaderExtensions : Page
    {
        public PageReaderExtensions()
        {
            InitializeComponent();
        }

        private void butUpdate_onClick(object sender, RoutedEventArgs e)
        {

        }
    }
}
