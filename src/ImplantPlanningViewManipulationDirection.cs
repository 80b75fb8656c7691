namespace DentalHelperLib;

/// <summary>
/// Describes the direction in which a side view can be moved
/// </summary>
public enum ImplantPlanningViewManipulationDirection
{
    /// <summary>
    /// Movement is not supported in this view
    /// </summary>
    Unsupported,
    /// <summary>
    /// Movement direction is up - down
    /// </summary>
    UpDown,
    /// <summary>
    /// Movement direction is down - up
    /// </summary>
    DownUp,
    /// <summary>
    /// Movement direction is left - right
    /// </summary>
    LeftRight,
    /// <summary>
    /// Movement direction is right - left
    /// </summary>
    RightLeft
}
