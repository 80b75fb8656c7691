// Stand-in for the host program's DentalData.ReconstructionType; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public enum ReconstructionType
    {
        invalid,
        FrameworkWithFacing,
        None,
    }
}
