// Stand-in for the host program's DentalData.ImplantType; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public enum ImplantType
    {
        ImplantTypeCares,
        ImplantTypeCementedPrimary,
        ImplantTypeCementedTertiary,
        ImplantTypeOPark,
        ImplantTypeOPark2,
        ImplantTypeOverImplant,
        ImplantTypeStarInhibitor,
        ImplantTypeSubstructureScan,
        KeepExisting,
        LocatorImplantSet,
        None,
        Tooth,
        ToothImplant,
        Zero,
        tisslevel
    }
}
