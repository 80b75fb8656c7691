// Stand-in for the host program's DentalGUIHelper.UIHelper; it declares what DentalHelperLib uses of it.
namespace DentalGUIHelper
{
    public class UIHelper
    {
        public static System.Collections.Generic.List<T> FindElementsOfClassTypeInVisualTreeAsT<T>(System.Windows.DependencyObject root) where T : System.Windows.DependencyObject { return new System.Collections.Generic.List<T>(); }
        public static bool HasDependencyPropertyBinding(System.Windows.DependencyObject target, System.Windows.DependencyProperty property)
        {
            return target != null && System.Windows.Data.BindingOperations.IsDataBound(target, property);
        }
    }
}
