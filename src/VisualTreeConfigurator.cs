/*
 * Exposes the DentalConfig visual tree configurator in this namespace, unchanged.
 */
namespace DentalHelperLib
{
    public class VisualTreeConfigurator : DentalConfig.VisualTreeConfigurator
    {
        public VisualTreeConfigurator()
            : base()
        {
        }
    }
}
