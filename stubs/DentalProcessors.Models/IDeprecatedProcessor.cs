// Stand-in for the host program's DentalProcessors.Models.IDeprecatedProcessor; it declares what DentalHelperLib uses of it.
namespace DentalProcessors.Models
{
    public interface IDeprecatedProcessor
    {
    }
}
