namespace DentalHelperLib;

/// <summary>
/// Describes the type of nerve, such as a left mandibular nerve.
/// </summary>
public enum NerveType
{
    /// <summary>
    /// Nerve type that describes the left mandibular nerve structure
    /// </summary>
    LeftMandibularNerve,
    /// <summary>
    /// Nerve type that describes the right mandibular nerve structure
    /// </summary>
    RightMandibularNerve,
}
