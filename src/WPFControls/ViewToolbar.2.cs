using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using DentalConfig;

namespace DentalHelperLib.WPFControls;

/// <summary>
/// Adds a horizontal strip of image buttons to a grid. Each Add call appends one button to the
/// right of the last.
/// </summary>
public class ViewToolbar
{
    private StackPanel _panel;
    public virtual int DefaultControlSizeX => 32;
    public virtual int DefaultControlSizeY => 32;
    public virtual int DefaultBorderSizeX => 2;
    public virtual int DefaultBorderSizeY => 2;

    public ViewToolbar(Grid panel)
    {
        // Initialize toolbar panel
        _panel = new StackPanel();
        // A transparent brush is still hit-tested, so clicks in gaps between buttons stop at the
        // strip instead of reaching content beneath.
        _panel.Background = Brushes.Transparent;
        // Grid clamps out-of-range indices, so a grid with only one column puts the strip in
        // column 0.
        Grid.SetColumn(_panel, 1);
        Grid.SetRow(_panel, 0);
        _panel.Orientation = Orientation.Horizontal;
        // NaN means auto size, so the strip grows with its buttons.
        _panel.Width = double.NaN;
        _panel.Height = double.NaN;
            
        panel.Children.Add(_panel);

        //Set Z-index so the toolbar is always on top
        Panel.SetZIndex(_panel, 1000000);
    }

    /// <summary>
    /// Creates a button with an image based on the icon's name
    /// </summary>
    /// <param name="iconName">Name of the Icon</param>
    public Button AddImageButton(string iconName)
    {
        //CREATE BUTTON WITH ICON
        Button button = new();

        //Icon Content
        Image image = new();
        image.Source = ConfigBase.Icon[iconName];
        button.Content = image;
        button.Width = DefaultControlSizeX;
        button.Height = DefaultControlSizeY;

        //Set Style
        Style? style = (Style)Application.Current.FindResource("MaterialDesignRaisedButton");
        button.Style = style;
        Brush buttonBrush = (Brush)Application.Current.FindResource("PrimaryHueMidLightBrush");
        // Local values beat style setters, so this colour replaces the style's background.
        button.Background = buttonBrush;
        button.BorderBrush = Brushes.Black;

        //Add to the Stackpanel
        _panel.Children.Add(button);

        return button;
    }

    /// <summary>
    /// Creates a toggle button with an image based on the icon's name
    /// </summary>
    /// <param name="iconName">Name of the Icon</param>
    public ToggleButton AddImageToggleButton(string iconName)
    {
        //CREATE BUTTON WITH ICON
        ToggleButton button = new();

        //Icon Content
        Image image = new();
        image.Source = ConfigBase.Icon[iconName];
        button.Content = image;
        button.Width = DefaultControlSizeX;
        button.Height = DefaultControlSizeY;

        //Set Style
        Style? style = (Style)Application.Current.FindResource("MaterialDesignRaisedButton");
        button.Style = style;
        Brush buttonBrush = (Brush)Application.Current.FindResource("PrimaryHueMidLightBrush");
        button.Background = buttonBrush;
        button.BorderBrush = Brushes.Black;
        button.BorderThickness = new Thickness(1);
        button.UpdateLayout();

        //Add to the Stackpanel
        _panel.Children.Add(button);

        return button;
    }
}
