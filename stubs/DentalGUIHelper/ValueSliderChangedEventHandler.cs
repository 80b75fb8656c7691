// Stand-in for the host program's DentalGUIHelper.ValueSliderChangedEventHandler; it declares what DentalHelperLib uses of it.
namespace DentalGUIHelper
{
    public delegate void ValueSliderChangedEventHandler(object sender, System.Windows.RoutedPropertyChangedEventArgs<double?> e);
}
