// Stand-in for the host program's DentalData.ReconstructionTypeCollection; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ReconstructionTypeCollection
    {
    }
}
