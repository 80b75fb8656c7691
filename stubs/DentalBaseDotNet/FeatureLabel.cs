// Stand-in for the host program's DentalBaseDotNet.FeatureLabel; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    [System.Flags]
    public enum FeatureLabel : long
    {
        None = 0,
        AuxiliaryOutlineXMinAndXMax = 1L << 0,
        CutAwayComplete = 1L << 1,
        CutAwayOppositeComplete = 1L << 2,
        FrameworkCutAwayComplete = 1L << 3,
        LABEL_DIRTY = 1L << 4,
        Label25 = 1L << 5,
        MergedCutAwayComplete = 1L << 6,
        NOSEGMENT = 1L << 7,
    }
}
