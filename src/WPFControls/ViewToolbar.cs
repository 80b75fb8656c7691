/*
 * Builds a horizontal strip of icon buttons that floats over a host Grid, with sizes scaled to the
 * screen's DPI. The constructor reads the parent viewer's DPI scale and places a transparent
 * StackPanel in column 1, row 0 of the grid. The two button helpers each create a styled button
 * from an icon lookup and application resources, then pass it to Add. Add widens the panel so it
 * fits the new control.
 */
using DentalConfig;
using DentalData;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DentalHelperLib.WPFControls
{
    public class ViewToolbar
    {
        private StackPanel           _panel;
        public double                ScaleX;
        public double                ScaleY;

        /// <summary>
        /// The cast truncates, so a DPI scale of 1.5 gives 48 pixels and a scale of 1.25 gives 40.
        /// </summary>
        public virtual int           DefaultControlSizeX => (int)(ScaleX * 32);
        public virtual int           DefaultControlSizeY => (int)(ScaleY * 32);
        public virtual int           DefaultBorderSizeX => 2;
        public virtual int           DefaultBorderSizeY => 2;

        public ViewToolbar(WPFViewer parent, Grid panel)
        {
            // The scale is read only here, so later DPI changes do not resize the toolbar.
            var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(parent);
            var x = dpi.DpiScaleX;
            var y = dpi.DpiScaleY;
            ScaleX = x;
            ScaleY = y;
            _panel = new StackPanel();
            _panel.Background = Brushes.Transparent;
            _panel.SetValue(Grid.ColumnProperty, 1);
            _panel.SetValue(Grid.RowProperty, 0);
            _panel.Orientation = System.Windows.Controls.Orientation.Horizontal;
            _panel.Width = double.NaN;
            _panel.Height = double.NaN;
            panel.Children.Add(_panel);
            // The large z-index draws the toolbar above the other children that share its grid
            // cell.
            _panel.SetValue(Panel.ZIndexProperty, 1000000);

            // The height fits one control plus the border, and the width starts at the border
            // alone and grows in Add.
            _panel.Height = DefaultControlSizeY + DefaultBorderSizeY;
            _panel.Width = DefaultBorderSizeX;
        }

        public void Add(Control control)
        {
            double previousWidth = DefaultBorderSizeX;
            if (_panel.Children.Count > 0)
            {
                // This is the last child's right edge plus the border. For example, a border of 2,
                // a child at X 2 and a width of 48 give 52, and adding a 48-wide control makes the
                // panel 100 wide.
                previousWidth = previousWidth + _panel.Children[_panel.Children.Count - 1].RenderSize.Width +
                    _panel.Children[_panel.Children.Count - 1].TranslatePoint(new Point(), _panel).X;
            }
            _panel.Children.Add(control);
            _panel.Width = previousWidth + control.Width;
            // This forces a layout pass so the next Add reads the current size and position.
            _panel.UpdateLayout();
        }

        public Button AddImageButton(string iconName, object data = null)
        {
            var button = new Button();
            var image = new Image();
            image.Source = ConfigBase.Icon[iconName];
            button.Content = image;
            button.Width = DefaultControlSizeX;
            button.Height = DefaultControlSizeY;
            // FindResource throws if the key is not in the application's resources.
            Style style = (Style)System.Windows.Application.Current.FindResource("MaterialDesignRaisedButton");
            button.Style = style;
            Brush buttonBrush = (Brush)System.Windows.Application.Current.FindResource("PrimaryHueMidLightBrush");
            button.Background = buttonBrush;
            button.BorderBrush = Brushes.Black;
            Add(button);
            return button;
        }

        /// <summary>
        /// This helper matches AddImageButton except for the toggle type and an explicit 1-pixel
        /// border.
        /// </summary>
        public System.Windows.Controls.Primitives.ToggleButton AddImageToggleButton(string iconName, object data = null)
        {
            var button = new System.Windows.Controls.Primitives.ToggleButton();
            var image = new Image(); 
            image.Source = ConfigBase.Icon[iconName];
            button.Content = image;
            button.Width = DefaultControlSizeX;
            button.Height = DefaultControlSizeY;
            Style style = (Style)System.Windows.Application.Current.FindResource("MaterialDesignRaisedButton");
            button.Style = style;
            Brush buttonBrush = (Brush)System.Windows.Application.Current.FindResource("PrimaryHueMidLightBrush");
            button.Background = buttonBrush;
            button.BorderBrush = Brushes.Black;
            button.BorderThickness = new Thickness(1);
            button.UpdateLayout();
            Add(button);
            return button;
        }
    }
}
