/*
 * Converts a named WPF SolidColorBrush resource of the running application into a WinForms colour,
 * keeping only its RGB channels.
 */
namespace DentalHelperLib.FormsControls
{
  class Tools
  {
    public static System.Drawing.Color ColorFromBrush(string brushName)
    {
      System.Windows.Media.SolidColorBrush brush = (System.Windows.Media.SolidColorBrush)System.Windows.Application.Current.TryFindResource(brushName);
      return System.Drawing.Color.FromArgb(brush.Color.R, brush.Color.G, brush.Color.B);
    }
  }
}
