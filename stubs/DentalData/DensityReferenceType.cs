// Stand-in for the host program's DentalData.DensityReferenceType; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public enum DensityReferenceType
    {
        InnerReference,
        InnerThreshold
    }
}
