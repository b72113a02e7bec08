// Stand-in for Gu.Wpf.FlipView: a selector that shows its selected item, with buttons to flip to the previous or next one.
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace Gu.Wpf.FlipView
{
    /// <summary>
    /// Templates itself in code with previous and next buttons beside the selected item; flips stop
    /// at either end, and the first item is selected once items arrive.
    /// </summary>
    public class FlipView : Selector
    {
        public FlipView()
        {
            var dock = new FrameworkElementFactory(typeof(DockPanel));
            dock.AppendChild(FlipButton("<", -1, Dock.Left));
            dock.AppendChild(FlipButton(">", 1, Dock.Right));
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetBinding(ContentPresenter.ContentProperty, new Binding("SelectedItem") { RelativeSource = RelativeSource.TemplatedParent });
            dock.AppendChild(content);
            Template = new ControlTemplate(typeof(FlipView)) { VisualTree = dock };
        }

        FrameworkElementFactory FlipButton(string text, int step, Dock side)
        {
            var button = new FrameworkElementFactory(typeof(Button));
            button.SetValue(ContentControl.ContentProperty, text);
            button.SetValue(DockPanel.DockProperty, side);
            button.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            button.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((s, e) => Flip(step)));
            return button;
        }

        void Flip(int step)
        {
            int index = SelectedIndex + step;
            if (index >= 0 && index < Items.Count)
                SelectedIndex = index;
        }

        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);
            if (SelectedIndex < 0 && Items.Count > 0)
                SelectedIndex = 0;
        }
    }
}
