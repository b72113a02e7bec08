/*
 * Drives a panel whose header says whether updates exist and whose up to seventeen rows, indexed 0
 * to 16, are laid out in markup. SetAvailable sets the header state. ShowLine fills one row by
 * building a TableLineObj, which finds that row's borders, labels and button by their indexed
 * names under borderMain. A row is collapsed when its first line is null. Each row's data object
 * is kept as its button's DataContext, and the shared click handler passes that object to the
 * delegate field.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using driverPackageControlCenter.Tools;
using System.Xml.Serialization;
using driverPackageControlCenter.UserControlls.test;
using System.Windows.Markup;

namespace driverPackageControlCenter.UserControlls.test
{
    /// <summary>
    /// Interaction logic for UserControlTest1.xaml
    /// </summary>
    public partial class UserControlTest1 : UserControl, IComponentConnector
    {
        /// <summary>
        /// Section name passed to LanguageManager.T for every localized text in this control.
        /// </summary>
        private const string LAN_SECTION = "CtrlUpdateList";

        // delegate Action to define control closed callback
        public delegate void OnUpdateButtonClicked(object obj);
        /// <summary>
        /// Assigned by the owner and invoked from butUpdate_onClick with the clicked row's data;
        /// when it is null, clicks do nothing.
        /// </summary>
        public OnUpdateButtonClicked _delegateButtonUpdateClicked;

        /// <summary>
        /// Only SetAvailable writes this header flag; each row keeps its own flag in TableLineObj.
        /// </summary>
        public bool _updatesAvailable = false;
        
        public UserControlTest1()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Exactly one of the two header borders ends up visible, and both header labels are
        /// re-localized on every call.
        /// </summary>
        public void SetAvailable(bool updatesAvailable)
        {
            _updatesAvailable = updatesAvailable;
            
            borderUpdateAvailable.Visibility = _updatesAvailable ? Visibility.Visible : Visibility.Collapsed;
            borderNoUpdateAvailable.Visibility = _updatesAvailable ? Visibility.Collapsed : Visibility.Visible;
            labelUpdatesAvailable.Content = LanguageManager.T(LAN_SECTION, "Text.LabelUpdatesAvailable", LanguageManager.MissingTagResponse.Text);
            labelNoUpdatesAvailable.Content = LanguageManager.T(LAN_SECTION, "Text.LabelNoUpdatesAvailable", LanguageManager.MissingTagResponse.Text);
        }
        /// <summary>
        /// Holds one row's controls; ShowLine creates a new instance and looks the controls up
        /// again on every call, so nothing is cached.
        /// </summary>
        public class TableLineObj
        {
            public bool _updateAvailable = false;
            public Border _border0;
            public Border _border1;
            public Button _button;
            public Label _labelNoUpdateAvailable;
            public Label _label1;
            public Label _label2;


            // Check if all elements are created
            public bool Check()
            {
                return (
                    _border0 != null &&
                    _border1 != null &&
                    _button != null &&
                    _labelNoUpdateAvailable != null &&
                    _label1 != null &&
                    _label2 != null);
            }
            /// <summary>
            /// When visible, the button's visibility is set twice: first shown, then overridden by
            /// the row flag, so exactly one of the button and the no-update label shows.
            /// </summary>
            public void SetVisible(bool visible)
            {
                _border0.Visibility       = visible ? Visibility.Visible : Visibility.Collapsed;
                _border1.Visibility       = visible ? Visibility.Visible : Visibility.Collapsed;
                _button.Visibility        = visible ? Visibility.Visible : Visibility.Collapsed;                
                _label1.Visibility        = visible ? Visibility.Visible : Visibility.Collapsed;
                _label2.Visibility        = visible ? Visibility.Visible : Visibility.Collapsed;
                _labelNoUpdateAvailable.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
                if (visible)
                {
                    _button.Visibility = _updateAvailable ? Visibility.Visible : Visibility.Collapsed;
                    _labelNoUpdateAvailable.Visibility = _updateAvailable ? Visibility.Collapsed : Visibility.Visible;
                }
            }
            /// <summary>
            /// Control names are built from idx. For idx 3 it looks for border_3_0, border_3_1,
            /// button_3, labNoUpdate_3, lab_3_0 and lab_3_1, and it returns false if any lookup
            /// yields null.
            /// </summary>
            public bool Setup(DependencyObject dependencyObject, bool updateAvailable, int idx)
            {
                _updateAvailable = updateAvailable;
                _border0 = UIChildFinder.FindChild(dependencyObject, string.Format("border_{0}_0", idx), typeof(Border)) as Border;
                _border1 = UIChildFinder.FindChild(dependencyObject, string.Format("border_{0}_1", idx), typeof(Border)) as Border; 
                _button = UIChildFinder.FindChild(dependencyObject, string.Format("button_{0}", idx), typeof(Button)) as Button; 
                _labelNoUpdateAvailable = UIChildFinder.FindChild(dependencyObject, string.Format("labNoUpdate_{0}", idx), typeof(Label)) as Label;
                _label1 = UIChildFinder.FindChild(dependencyObject, string.Format("lab_{0}_0", idx), typeof(Label)) as Label; 
                _label2 = UIChildFinder.FindChild(dependencyObject, string.Format("lab_{0}_1", idx), typeof(Label)) as Label;
                return Check();
            }

        }
        
        //show line 
        public void ShowLine(int idx, bool updateAvailable, string line1=null, string line2=null, object data=null)
        {
            var tableLine = new TableLineObj();
            
            if (tableLine.Setup(borderMain, updateAvailable,  idx))
            { 
                ;
            }
            else
            {
                // Some of the row's controls are missing, so only those found are hidden.
                foreach (UIElement element in new UIElement[] { tableLine._border0, tableLine._border1, tableLine._button, tableLine._label1, tableLine._label2 })
                {
                    if (element != null)
                    {
                        element.Visibility = Visibility.Collapsed;
                    }
                }
                return;
            }
            // A null first line marks the row as unused. An empty string does not take this
            // branch.
            if (line1 == null)
            {
                tableLine.SetVisible(false);
                return;

            }
            tableLine.SetVisible(true);

            // Storing the data on the button lets the single shared click handler tell which row
            // was clicked.
            tableLine._button.DataContext = data;
            tableLine._label1.Content = line1;
            // A null line2 passes this check and clears the content. Only an empty string takes
            // the else branch.
            if (line2 != "")
            {
                tableLine._label2.Content = line2;
            }
            else
            {
                // Hidden keeps the label's layout space, unlike the Collapsed state used for
                // unused rows. A later SetVisible(true) on this row makes the label visible again.
                tableLine._label2.Visibility = Visibility.Hidden;
            }

            tableLine._button.Content = LanguageManager.T(LAN_SECTION, "Text.ButtonUpdate", LanguageManager.MissingTagResponse.Text);
        }
        // on update button clicked
        private void butUpdate_onClick(object sender, RoutedEventArgs e)
        {
            // Every row's button uses this handler, and the sender's DataContext is the data that
            // ShowLine stored for that row.
            _delegateButtonUpdateClicked?.Invoke(((Button)sender).DataContext);
        }

    }

}
