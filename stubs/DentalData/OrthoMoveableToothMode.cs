// Stand-in for the host program's DentalData.OrthoMoveableToothMode; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public enum OrthoMoveableToothMode
    {
        AllFrameUnclear,
        NotApplicableButProtected,
        NotSet,
        PosterioDistalMoveDisabled,
        PosterioMoveDisabled,
        PosterioMoveSlightlyDistal,
        PosterioMoveSlightlyMesial
    }
}
