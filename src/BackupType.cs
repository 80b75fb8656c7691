/*
 * Bit flags selecting which settings to back up; All is 63, the sum of every flag.
 */
namespace DentalHelperLib
{
    public enum BackupType : int
    {
        FreeformingAllowed = 1,
        Opacity = 2,
        Visible = 4,
        IsMouseCollider = 8,
        FreeformSettings = 16,
        FreeformButtons = 32,
        All = 63,
    }
}
