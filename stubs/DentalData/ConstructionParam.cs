// Stand-in for the host program's DentalData.ConstructionParam; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public enum ConstructionParam
    {
        VirtualExtractionOrCopyInWizardMode,
        VirtualExtractionOrCopyInWizardModeMolarAbutment,
        VirtualExtractionOrCopyInWizardModeMolarBodySource,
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
    }
}
