/*
 * One-way binding converter that turns image bytes into a WPF image through the configured image
 * helper; ConvertBack throws, so bindings must not write back.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace DentalHelperLib.ImplantPlanning.ImplantPlanningReport.PageContent;

public class WpfImageConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Values that are not byte arrays reach the helper as null.
        return DentalConfig.ImageHelper.ConvertToWpfImage(value as byte[]);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
