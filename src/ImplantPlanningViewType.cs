namespace DentalHelperLib;

/// <summary>
/// Describes the view of the ImplantPlanningView including the main viewer.
/// </summary>
public enum ImplantPlanningViewType
{
    /// <summary>
    /// The ImplantPlanningView itself
    /// </summary>
    MainViewer = -1,
    /// <summary>
    /// Panorama curve view in DICOM data
    /// </summary>
    Panorama = 0,
    /// <summary>
    /// Top view or transversal view
    /// </summary>
    Top = 1,
    /// <summary>
    /// Side view or sagittal view
    /// </summary>
    Side = 2,
    /// <summary>
    /// Front view or cross-sectional view
    /// </summary>
    Front = 3,
    /// <summary>
    /// Spline cut (certain intends who mesial or distal) view 
    /// </summary>
    SplineCut = 4,
    /// <summary>
    /// Spline tangent (orthogonal cut) view
    /// </summary>
    SplineTangent = 5,
    /// <summary>
    /// A cross sectional view that cuts through the implant cylinder long axial view
    /// </summary>
    ImplantCrossSection = 6,
    /// <summary>
    /// A sagittal view that cuts through the implant cylinder long axial view
    /// </summary>
    ImplantAxial = 7,
    /// <summary>
    /// Special intersection views that are user defined
    /// </summary>
    Custom = 8,
    /// <summary>
    /// Describes another view that is a cross section of the implant axis view, but in another plane
    /// </summary>
    ImplantCrossSection2 = 9,
}
