/*
 * Windows Forms button and toggle-button controls that take their colors from WPF brush resources
 * of the running application and their face image from the configured icon set. Each control keeps
 * an optional data object from the caller. It passes that object, together with itself, to its own
 * event on a click or on a change of check state. Each control can carry one tooltip, which each
 * AddToolTip call replaces and which is hidden when the mouse leaves. Tools turns a named brush
 * resource into the System.Drawing color used for the flat-style appearance settings.
 */
using System;
using System.Windows.Forms;
using WpfColor = System.Windows.Media.Color;
using System.Windows;
using Image = System.Drawing.Image;

namespace DentalHelperLib.FormsControls;
public class Button : System.Windows.Forms.Button
{
    public delegate void OnPressedEvent(Button origin, object data);
    public event OnPressedEvent OnPressed;
    private object _data;
    private ToolTip ToolTip;

    public Button(string iconName, int width, int height, bool stretch = false, OnPressedEvent onPressed = null, object data = null)
    {
        // Passed unchanged to every OnPressed call, so one handler can serve several buttons and
        // tell them apart.
        _data = data;
        if (onPressed != null)
        {
            OnPressed += onPressed;
        }
        Width = width;
        Height = height;
        UseVisualStyleBackColor = true;
        if (stretch)
        {
            BackgroundImageLayout = ImageLayout.Stretch;
        }
        BackgroundImage = DentalConfig.ConfigBase.Icon.GetBitmap(iconName);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderColor = Tools.ColorFromBrush("ButtonBrush");
        FlatAppearance.MouseOverBackColor = Tools.ColorFromBrush("ButtonBrushMouseOver");
        FlatAppearance.MouseDownBackColor = Tools.ColorFromBrush("ButtonPressedBackground");
        FlatAppearance.BorderSize = 0;
        BackColor = Tools.ColorFromBrush("ButtonBrush");
        // The base Click event is routed into OnPressed, which supplies this button and the stored
        // data.
        Click += Pressed;
    }

    public void AddToolTip(string toolTipText)
    {
        // Disposing the earlier tooltip makes repeated calls replace the text instead of stacking
        // several ToolTip components on this control.
        ToolTip?.Dispose();
        ToolTip = new ToolTip();
        ToolTip.ShowAlways = true;
        ToolTip.SetToolTip(this, toolTipText);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        // ShowAlways keeps the tooltip visible, so it is hidden explicitly when the pointer
        // leaves; with no tooltip nothing extra happens.
        if (ToolTip is not null)
        {
            ToolTip.Hide(this);
        }
        base.OnMouseLeave(e);
    }

    private void Pressed(object obj, EventArgs args)
    {
        if (OnPressed != null)
        {
            OnPressed(this, _data);
        }
    }
}

public class ToggleButton : System.Windows.Forms.CheckBox
{
    public delegate void OnChangeEvent(ToggleButton origin, object data);
    public event OnChangeEvent OnChange;
    private object _data;
    private ToolTip ToolTip;

    public ToggleButton(string iconName, int width, int height, bool stretch = false, System.Drawing.Color? color = null, OnChangeEvent onChange = null, object data = null)
    {
        _data = data;
        if (onChange != null)
        {
            OnChange += onChange;
        }
        // Button appearance makes the CheckBox render as a latching button, whose checked look
        // comes from CheckedBackColor.
        Appearance = Appearance.Button;
        UseVisualStyleBackColor = true;
        Width = width;
        Height = height;
        if (stretch)
        {
            BackgroundImageLayout = ImageLayout.Stretch;
        }
        var finalIcon = DentalConfig.ConfigBase.Icon.GetBitmap(iconName);
        // A given color recolors the loaded icon; without one the icon is used as loaded.
        if (color != null)
        {
            finalIcon = DentalConfig.ConfigBase.Icon.ColorizeIcon(finalIcon!, color.Value);
        }
        BackgroundImage = finalIcon;
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderColor = Tools.ColorFromBrush("ButtonBrush");
        FlatAppearance.CheckedBackColor = Tools.ColorFromBrush("ToggleButtonCheckedBackgroundBrush");
        FlatAppearance.MouseOverBackColor = Tools.ColorFromBrush("ButtonBrushMouseOver");
        FlatAppearance.MouseDownBackColor = Tools.ColorFromBrush("ToggleButtonPressedBorderBrush");
        FlatAppearance.BorderSize = 2;
        BackColor = Tools.ColorFromBrush("ButtonBrush");
        MouseDown += ButtonDown;
        CheckStateChanged += StateChanged;
    }

    public void AddToolTip(string toolTipText)
    {
        ToolTip?.Dispose();
        ToolTip = new System.Windows.Forms.ToolTip();
        ToolTip.ShowAlways = true;
        ToolTip.SetToolTip(this, toolTipText);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        if (ToolTip is not null)
        {
            ToolTip.Hide(this);
        }
        base.OnMouseLeave(e);
    }

    private void ButtonDown(object obj, EventArgs args)
    {
        // Only an unchecked button changes its border on mouse down, as press feedback; a checked
        // one already shows that border.
        if (CheckState == CheckState.Unchecked)
        {
            FlatAppearance.BorderColor = Tools.ColorFromBrush("ButtonNormalBorder");
        }
    }

    private void StateChanged(object obj, EventArgs args)
    {
        // When checked, the button keeps the normal border and uses the checked background on
        // hover; when unchecked, it restores the default border and hover colors. OnChange is
        // raised after these colors are set, so handlers see the new look.
        if (Checked)
        {
            FlatAppearance.BorderColor = Tools.ColorFromBrush("ButtonNormalBorder");
            FlatAppearance.MouseOverBackColor = Tools.ColorFromBrush("ToggleButtonCheckedBackgroundBrush");
        }
        else
        {
            FlatAppearance.BorderColor = Tools.ColorFromBrush("ButtonBrush");
            FlatAppearance.MouseOverBackColor = Tools.ColorFromBrush("ButtonBrushMouseOver");
        }
        if (OnChange != null)
        {
            OnChange(this, _data);
        }
    }
}

internal class Tools
{
    public static System.Drawing.Color ColorFromBrush(string brushName)
    {
        var brushResource = System.Windows.Application.Current.TryFindResource(brushName);
        // The resource must resolve to a SolidColorBrush in the current WPF application; the alpha
        // channel is dropped, so the color returned is always opaque.
        var color = ((System.Windows.Media.SolidColorBrush)brushResource).Color;
        return System.Drawing.Color.FromArgb(color.R, color.G, color.B);
    }
}
