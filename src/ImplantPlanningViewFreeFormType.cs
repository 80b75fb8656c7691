namespace DentalHelperLib;

/// <summary>
/// Describes how the 3D view is freeform.
/// </summary>
public enum ImplantPlanningViewFreeFormType
{
    /// <summary>
    /// The main viewer is not freeformed
    /// </summary>
    NoFreeforming,
    /// <summary>
    /// Only rotation around the implant axis is allowed
    /// </summary>
    RotationAroundImplantAxis,
    /// <summary>
    /// rotation around ends, and movements
    /// </summary>
    MovementOrRotationAroundEndsOrCenter,
}
