// Stand-in for Peregrine.WPF.View's busy spinner: an indeterminate progress bar.
using System.Windows.Controls;

namespace Peregrine.WPF.View.Controls
{
    public class perBusySpinner : ProgressBar
    {
        public perBusySpinner()
        {
            IsIndeterminate = true;
            Height = 10;
        }
    }
}
