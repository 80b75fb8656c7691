// Stand-in for the host program's DentalData.SurfaceType; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public enum SurfaceType
    {
        Connector,
        CutAway,
        CutAwayMargin,
        CutAwayMergedBottom,
        CutAwayMergedTop,
        CutAwayOpposite,
        PonticBase,
        PonticBaseGingiva,
        ShellInnerSurface,
        ShellOuterSurface
    }
}
