// Stand-in for the host program's DentalConfig.VisualTreeConfigurator; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class VisualTreeConfigurator
    {
        public static void Walk(System.Windows.DependencyObject root) { }
        public static void DoWPFRedrawEvents(System.Windows.Threading.DispatcherPriority priority, bool force) { }

    }
}
