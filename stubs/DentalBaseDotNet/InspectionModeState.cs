// Stand-in for the host program's DentalBaseDotNet.InspectionModeState; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public enum InspectionModeState
    {
        Exclusive,
        InspectingLastSelectedCrossView,
        NotInspecting,
        Off,
        PermanentInspectionModeWithoutEssentialLicense,
        PermanentlyDisabled,
        disable,
        enableByConditions
    }
}
