// Stand-in for the host program's DentalBaseDotNet.FeatureLabel; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    /// <summary>
    /// Flags in a long; the second group reuses the first group's bits, so BUCCAL equals
    /// AuxiliaryOutlineXMinAndXMax.
    /// </summary>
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
        BUCCAL = 1L << 0,
        CEJ = 1L << 1,
        CLUTTER = 1L << 2,
        CUSP_TIP = 1L << 3,
        DISTAL = 1L << 4,
        GINGIVA = 1L << 5,
        INCISAL_REGION = 1L << 6,
        INVALID_PLACE = 1L << 7,
        LINGUAL = 1L << 8,
        MESIAL = 1L << 9,
        OCCLUSAL = 1L << 10,
        PROPAGATED_NO = 1L << 11,
        ROOT = 1L << 12,
        TEETH_GINGIVA = 1L << 13,
        UNDEFINED = 1L << 14
    }
}
