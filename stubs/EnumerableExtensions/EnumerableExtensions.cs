// Stand-in for the host program's EnumerableExtensions.EnumerableExtensions; it declares what DentalHelperLib uses of it.
namespace EnumerableExtensions
{
    public class EnumerableExtensions
    {
    }
}
