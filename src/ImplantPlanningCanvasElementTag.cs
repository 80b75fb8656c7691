namespace DentalHelperLib;

/// <summary>
/// Describes the tag of a canvas element.
/// </summary>
public enum ImplantPlanningCanvasElementTag
{
    #region Negative and Default Values
    /// <summary>
    /// If an element is not found this return-value is given
    /// </summary>
    Debug = -2,
    /// <summary>
    /// If an error happens (more undefined than error) this value should be used
    /// </summary>
    Error = -1,
    /// <summary>
    /// Default value (nothing) is not a valid tag definition
    /// </summary>
    None = 0,
    #endregion

    #region Indicators which are never 3D
    /// <summary>
    /// Members from here on are numbered implicitly after None, e.g. ImplantDirections is 1 and
    /// CursorIndicator is 2; inserting or reordering a member shifts the value of every member
    /// after it.
    /// </summary>
    ImplantDirections,
    CursorIndicator,
    #region Intersections between different views
    /// <summary>
    /// Each pair of views has exactly one marker, named first view then second and never in the
    /// reverse order, e.g. there is TopSide but no SideTop. Seven views give 6+5+4+3+2+1 = 21
    /// markers, ending with ImplantAxialImplantCross = 23.
    /// </summary>
    ViewIntersectionMarkerTopSide,
    ViewIntersectionMarkerTopFront,
    ViewIntersectionMarkerTopSplineCut,
    ViewIntersectionMarkerTopSplineTangent,
    ViewIntersectionMarkerTopImplantAxial,
    ViewIntersectionMarkerTopImplantCross,

    ViewIntersectionMarkerSideFront,
    ViewIntersectionMarkerSideSplineCut,
    ViewIntersectionMarkerSideSplineTangent,
    ViewIntersectionMarkerSideImplantAxial,
    ViewIntersectionMarkerSideImplantCross,

    ViewIntersectionMarkerFrontSplineCut,
    ViewIntersectionMarkerFrontSplineTangent,
    ViewIntersectionMarkerFrontImplantAxial,
    ViewIntersectionMarkerFrontImplantCross,

    ViewIntersectionMarkerSplineCutSplineTangent,
    ViewIntersectionMarkerSplineCutImplantAxial,
    ViewIntersectionMarkerSplineCutImplantCross,

    ViewIntersectionMarkerSplineTangentImplantAxial,
    ViewIntersectionMarkerSplineTangentImplantCross,

    ViewIntersectionMarkerImplantAxialImplantCross,
    #endregion

    #region Gray-Rectangular frame indicators that are never 3D
    /// <summary>
    /// One frame for each view type except the main viewer; Panorama has a frame but no
    /// intersection marker.
    /// </summary>
    IndicatorFrameTop,
    IndicatorFrameSide,
    IndicatorFrameFront,
    IndicatorFramePanorama,
    IndicatorFrameSplineCut,
    IndicatorFrameSplineTangent,
    IndicatorFrameImplantAxial,
    IndicatorFrameImplantCross,
    #endregion

    JawRidgeDefinitionProcessorCutIndicator,
    ImplantPlanningViewManipulationHints,
    #endregion

    #region Indicators which could be 3D
    ImplantDrillingChannelSilhouette,
    OrientationPreviewFrame,
    PreviewCircle,

    #region Custom
    /// <summary>
    /// Here the ImplantCross marker comes before the ImplantAxial marker, the opposite of the order
    /// in the 2D group above.
    /// </summary>
    IndicatorFrameCustomView,           // Rectangular frame of custom view
    ViewIntersectionMarkerTopCustom,        // Intersections between main view (is always 3D) and custom view (could be 3D or 2D)
    ViewIntersectionMarkerSideCustom,       
    ViewIntersectionMarkerFrontCustom,       
    ViewIntersectionMarkerSplineCutCustom,   
    ViewIntersectionMarkerSplineTangentCustom,   
    ViewIntersectionMarkerImplantCrossCustom,   
    ViewIntersectionMarkerImplantAxialCustom,   
    #endregion
    #region IndicatorFrameImplantCross2
    /// <summary>
    /// Same pairing pattern as Custom, plus a marker between Custom and the second cross section.
    /// </summary>
    IndicatorFrameImplantCross2,           // Rectangular frame of second implant cross section view
    ViewIntersectionMarkerTopImplantCross2,        // Intersections between other views and the second implant cross section view
    ViewIntersectionMarkerSideImplantCross2,       
    ViewIntersectionMarkerFrontImplantCross2,       
    ViewIntersectionMarkerSplineCutImplantCross2,   
    ViewIntersectionMarkerSplineTangentImplantCross2,   
    ViewIntersectionMarkerImplantCrossImplantCross2,   
    ViewIntersectionMarkerImplantAxialImplantCross2,  
    ViewIntersectionMarkerCustomImplantCross2,
    #endregion

    /// <summary>
    /// Membership in the 2D or 3D region depends only on position, and no value marks it.
    /// </summary>
    ReferenceDirection,
    #endregion
}
