/*
 * Builds a flat WinForms button with an icon background, colours it from WPF application brush
 * resources, and re-raises each Click as OnPressed with the data object given at construction.
 */
using System;

namespace DentalHelperLib.FormsControls
{
  public class Button : System.Windows.Forms.Button
  {
    public delegate void OnPressedEvent(Button origin, object data);
    public event OnPressedEvent OnPressed;
    private object _data;

    public Button(string iconName, int width, int height, bool stretch = false, OnPressedEvent onPressed = null, object data = null)
    {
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
        // Stretch is applied only when asked, so the icon fills the given width and height;
        // otherwise the default image layout is kept.
        BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
      }

      BackgroundImage = DentalConfig.ConfigBase.Icon.GetBitmap(iconName);

      FlatStyle = System.Windows.Forms.FlatStyle.Flat;
      FlatAppearance.BorderColor = Tools.ColorFromBrush("ButtonBrush");
      FlatAppearance.MouseOverBackColor = Tools.ColorFromBrush("ButtonBrushMouseOver");
      FlatAppearance.MouseDownBackColor = Tools.ColorFromBrush("ButtonPressedBackground");
      FlatAppearance.BorderSize = 0;
      BackColor = Tools.ColorFromBrush("ButtonBrush");

      this.Click += new EventHandler(Pressed);
    }

    private void Pressed(object obj, EventArgs args)
    {
      // The null check skips raising when no handler was passed or added; handlers get this button
      // as origin and the stored data as payload.
      if (OnPressed != null)
      {
        OnPressed(this, _data);
      }
    }
  }
}
