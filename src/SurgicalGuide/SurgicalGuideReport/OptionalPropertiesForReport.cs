/*
 * Flags that record which optional report content applies, such as signed libraries, drill colors
 * and handles, a drill protocol, and settings changed after import.
 */
namespace DentalHelperLib.SurgicalGuide.SurgicalGuideReport
{
  public class OptionalPropertiesForReport
  {
    public bool HasSignedLibraries;
    public bool HasFreelyPositionedSleeves;
    public bool SurgicalGuideSleeveConfigurationWasChangedAfterImport;
    public bool HasDrillColors;
    public bool HasDrillHandles;
    public bool HasDrillHandleIcons;
    public bool SurgicalGuideKitConfigurationWasChangedAfterImport;
    public bool SurgicalGuideDrillProtocolWasChangedAfterImport;
    public bool HasDrillProtocol;
  }
}
