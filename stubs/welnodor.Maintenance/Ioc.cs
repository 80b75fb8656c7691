// Stand-in for the host program's welnodor.Maintenance.Ioc; it declares what DentalHelperLib uses of it.
namespace welnodor.Maintenance
{
    public class Ioc
    {
        public class DependencyLocator : DentalConfig.Ioc.DependencyLocator
        {
        }
    }
}
