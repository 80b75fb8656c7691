// Stand-in for the host program's DentalData.ReconstructionType; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public enum ReconstructionType
    {
        ADJUSTABLE_VENEER,
        MissingTooth,
        AntagonistBiteSplint,
        CROWN,
        INLAY,
        ONLAY,
        SPLITCROWN,
        SUPERCROWN,
    }
}
