// Stand-in for the host program's DentalData.ModelImplantBoundaries; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ModelImplantBoundaries
    {
    }
}
