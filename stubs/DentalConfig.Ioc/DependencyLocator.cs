// Stand-in for the host program's DentalConfig.Ioc.DependencyLocator; it declares what DentalHelperLib uses of it.
namespace DentalConfig.Ioc
{
    public class DependencyLocator
    {
        public static T GetDependency<T>() { return default(T); }
    }
}
