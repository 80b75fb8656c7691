// Stand-in for the host program's EnumerableExtensions.FileIntegrityCheck; it declares what DentalHelperLib uses of it.
namespace EnumerableExtensions
{
    public class FileIntegrityCheck
    {
    }
}
