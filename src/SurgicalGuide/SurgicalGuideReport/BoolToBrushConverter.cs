/*
 * WPF value converter that turns a bool into a brush, with true giving the true brush and any
 * other input giving the false brush. When a resource key string is set, it is looked up in the
 * application resources on every read and takes priority over a directly assigned brush.
 * ConvertBack always throws.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace DentalHelperLib.SurgicalGuide.SurgicalGuideReport
{
    public class BoolToBrushConverter : IValueConverter
    {
        private System.Windows.Media.Brush _trueValue;
        private System.Windows.Media.Brush _falseValue;

        public string TrueValueString { get; set; }

        public string FalseValueString { get; set; }

        public System.Windows.Media.Brush TrueValue 
        {
            get
            {
                // A missing key or a resource that is not a Brush gives null, not the assigned
                // brush.
                if (!string.IsNullOrEmpty(TrueValueString))
                    return System.Windows.Application.Current.TryFindResource(TrueValueString) as System.Windows.Media.Brush;
                else
                    return _trueValue;
            }
            set { _trueValue = value; }
        }

        public System.Windows.Media.Brush FalseValue 
        {
            get
            {
                if (!string.IsNullOrEmpty(FalseValueString))
                    return System.Windows.Application.Current.TryFindResource(FalseValueString) as System.Windows.Media.Brush;
                else
                    return _falseValue;
            }
            set { _falseValue = value; } 
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Null and non-bool values, like false, get the false brush.
            if (value is bool)
            {
                var boolValue = (bool)value;

                if (boolValue == false)
                    return FalseValue;
                else
                    return TrueValue;

            }
            else
                return FalseValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
