// Stand-in for the host program's DentalData.ConstructionParam; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public enum ConstructionParam
    {
        CrownCliffDistance,
        DIMENSIONOFFSET_WITH_MAX_THICKNESS,
        None,
        AdaptedPartMinimumRequiredDistanceOnReductionFace,
        AdaptedPartMinimumRequiredDistanceOnReductionFaceAtRestorativePlacementInOrtho,
        BarDesignMode,
        FiposEngine,
        OrthoMoveableToothAsInteger,
        ThimbleGingivaDesignAllowed,
        VirtualGingivaBottomDesignMode,
        VirtualGingivaConnectToNextWaxupMode,
        VirtualGingivaDesignMode,
        NonTerminalCrownMargin,
        VirtualExtractionOrCopyInWizardMode,
        VirtualExtractionOrCopyInWizardModeMolarAbutment,
        VirtualExtractionOrCopyInWizardModeMolarBodySource
    }
}
