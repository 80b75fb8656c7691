/*
 * One-way WPF binding converter that turns image bytes into a WPF image through the shared image
 * helper; any value that is not a byte array is passed on as null, and converting back is not
 * supported.
 */
using System;

namespace DentalHelperLib.ImplantPlanning.ImplantPlanningReport.PageContent
{
  public class WpfImageConverter : System.Windows.Data.IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      return DentalConfig.ImageHelper.ConvertToWpfImage(value as byte[]);
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      throw new NotSupportedException();
    }
  }
}
