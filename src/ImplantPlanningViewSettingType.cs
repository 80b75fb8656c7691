namespace DentalHelperLib;

/// <summary>
/// Defines the setting types of the implant planning view
/// </summary>
public enum ImplantPlanningViewSettingType
{
    /// <summary>
    /// No explicit values: DisableContextMenu is 0 and Undefined is 1, so
    /// default(ImplantPlanningViewSettingType) is DisableContextMenu, not Undefined.
    /// </summary>
    DisableContextMenu,
    Undefined,

    // "view settings"
    ShowViewIntersectionMarkersSecondary,
    VisualizationMode,
    ShowCutTexture,
    ShowIndicatorFrame,
    ApplyCutPlane,
    InvertCutPlane,
    ActivateOrientationPreview,
    ShowGrid,
    HideAllIndicatorFrames,

    // actions
    OpenSpaceRuler,
    ResetImplantCrosssectionalViews,

    ShowInvasivePartAs3DSurface,
    AutomaticPanoramicCurveDetection,
    Flip,

    AlignToReferenceDirectionObject
}
