// Stand-in for the host program's EnumerableExtensions.AssemblySignature; it declares what DentalHelperLib uses of it.
namespace EnumerableExtensions
{
    public class AssemblySignature
    {
    }
}
