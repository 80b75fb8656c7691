/*
 * Builds a checkbox drawn as a flat icon button, coloured from WPF application brush resources,
 * whose border and hover colours follow its checked state. The constructor wires two handlers. A
 * mouse press on an unchecked button switches the border to the normal border brush as press
 * feedback. Every check-state change restyles the border and hover colours and then raises
 * OnChange with this control and the data object given at construction.
 */
using System;

namespace DentalHelperLib.FormsControls
{
  public class ToggleButton : System.Windows.Forms.CheckBox
  {
    public delegate void OnChangeEvent(ToggleButton origin, object data);
    public event OnChangeEvent OnChange;
    private object _data;

    public ToggleButton(string iconName, int width, int height, bool stretch = false, OnChangeEvent onChange = null, object data = null)
    {
      _data = data;

      if (onChange != null)
      {
        OnChange += onChange;
      }

      // Button appearance makes the checkbox render as a push button that stays down while
      // checked, showing the CheckedBackColor set below.
      Appearance = System.Windows.Forms.Appearance.Button;
      UseVisualStyleBackColor = true;

      Width = width;
      Height = height;
      if (stretch)
      {
        BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
      }

      BackgroundImage = DentalConfig.ConfigBase.Icon.GetBitmap(iconName);

      FlatStyle = System.Windows.Forms.FlatStyle.Flat;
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
      System.Windows.Forms.ToolTip toolTip1 = new System.Windows.Forms.ToolTip();

      // Force the ToolTip text to be displayed whether or not the form is active.
      toolTip1.ShowAlways = true;

      toolTip1.SetToolTip(this, toolTipText);
    }

    /// <summary>
    /// Only unchecked buttons get the press border; a checked button already has it from
    /// StateChanged.
    /// </summary>
    private void ButtonDown(object obj, EventArgs args)
    {
      if(CheckState == System.Windows.Forms.CheckState.Unchecked)
      {
        FlatAppearance.BorderColor = Tools.ColorFromBrush("ButtonNormalBorder");
      }
    }

    /// <summary>
    /// Colours are updated before OnChange is raised, so handlers see the new state's styling;
    /// while checked, hovering keeps the checked background instead of the normal hover colour.
    /// </summary>
    private void StateChanged(object obj, EventArgs args)
    {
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
}
