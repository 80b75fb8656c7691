namespace DentalHelperLib;

/// <summary>
/// Defines which path should be shown.
/// </summary>
public enum JawMovementPathType
{
    /// <summary>
    /// All equals RegisteredPath plus OriginalPath numerically (1 | 2 = 3), but the enum is not
    /// marked Flags.
    /// </summary>
    Undefined = 0,
    /// <summary>
    /// Path will be shown related to the condyle stays
    /// </summary>
    RegisteredPath = 1,
    /// <summary>
    /// Path will be shown related to the condyle moves
    /// </summary>
    OriginalPath = 2,
    /// <summary>
    /// Show both paths
    /// </summary>
    All = 3,
}

/// <summary>
/// Defines in which direction the line model should be projected to
/// </summary>
public enum JawMovementProjectionDirectionType
{
    /// <summary>
    /// Default and Front share the value 1. No member is 0, so
    /// default(JawMovementProjectionDirectionType) is unnamed, and ToString of 1 may return either
    /// name.
    /// </summary>
    Default = (int)Front,       // should not be used

    /// <summary>
    /// Will be projected to the front plane
    /// </summary>
    Front = 1,      // don't renumber; is addressed in implementation by the number

    /// <summary>
    /// Will be projected to the left plane
    /// </summary>
    Left = 2,       // don't renumber; is addressed in implementation by the number

    /// <summary>
    /// Will be projected to the right plane
    /// </summary>
    Right = 3,      // don't renumber; is addressed in implementation by the number

    /// <summary>
    /// Will be projected to the top plane
    /// </summary>
    Top = 4,        // don't renumber; is addressed in implementation by the number 
}
