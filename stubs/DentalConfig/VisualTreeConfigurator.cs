// Stand-in for the host program's DentalConfig.VisualTreeConfigurator; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class VisualTreeConfigurator
    {
        /// <summary>Host: applies the theme's settings to a control tree; nothing to apply here.</summary>
        public static void Walk(System.Windows.DependencyObject root)
        {
        }

        /// <summary>Host: lets pending WPF rendering run; nothing pending here.</summary>
        public static void DoWPFRedrawEvents(System.Windows.Threading.DispatcherPriority priority, bool waitForRender)
        {
        }
    }
}
