// Stand-in for the host program's EnumerableExtensions.DefaultParameters; it declares what DentalHelperLib uses of it.
namespace EnumerableExtensions
{
    public class DefaultParameters
    {
    }
}
