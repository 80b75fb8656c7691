// Stand-in for the host program's DentalBaseDotNet.FeatureLabel; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    [System.Flags]
    public enum FeatureLabel : ulong
    {
        None = 0,
        AuxiliaryOutlineXMinAndXMax = 1UL << 0,
        CutAwayComplete = 1UL << 1,
        CutAwayOppositeComplete = 1UL << 2,
        FrameworkCutAwayComplete = 1UL << 3,
        LABEL_DIRTY = 1UL << 4,
        Label25 = 1UL << 5,
        MergedCutAwayComplete = 1UL << 6,
        NOSEGMENT = 1UL << 7,
    }
}
