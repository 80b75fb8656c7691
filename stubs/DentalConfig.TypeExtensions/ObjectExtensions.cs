// Stand-in for the host program's cast helper in DentalConfig.TypeExtensions (object.As<T>()); it declares what DentalHelperLib uses of it.
namespace DentalConfig.TypeExtensions
{
    public static class ObjectExtensions
    {
        public static T As<T>(this object value) where T : class { return value as T; }
    }
}
