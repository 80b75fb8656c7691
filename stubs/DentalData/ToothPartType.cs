// Stand-in for the host program's DentalData.ToothPartType; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public enum ToothPartType
    {
        BarTopRestorationSteBlock,
        BarTopRestorationWaxUpGeneratedManijulation,
        CompleteImplants,
        Gingiva,
        Healthy,
        ImplantAbutment,
        ImplantAnalog,
        ImplantAnchorPin,
        ImplantMountTool,
        ImplantReferenceObjectForRegistration,
        ImplantScanBody,
        ImplantScrew,
        ImplantTiBase,
        MaterialGap,
        ScanAbutmentScanPreciseImplantReference,
        ScanPrepPreciseFirst,
        ScanPrepPreciseSecond,
        ThimbleCrown,
        ThimbleGingiva,
    }
}
