namespace DentalHelperLib;

/// <summary>
/// Defines the different implant planning view arrangements (eg. multi-pane vs. single pane view)
/// </summary>
public enum ImplantPlanningViewArrangement
{
    /// <summary>
    /// Values are explicit, so changing one changes what stored or cast numbers map to.
    /// </summary>
    Singular = 0,
    Focused = 1,
    Partitioned = 2,
    PanoramaBelow = 3,
    SplitWithSecond3DView = 4,
    SecondDICOMView = 5,
    SplitBetweenMainViewerAndSecondDICOM = 6,
    SecondDICOMViewFocused = 7,
    /// <summary>
    /// No arrangement chosen yet.
    /// </summary>
    Undefined = -1,
}
