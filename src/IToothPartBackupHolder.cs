using DentalData;

namespace DentalHelperLib;

/// <summary>
/// A manager for toothpart backups.
/// </summary>
public interface IToothPartBackupHolder
{
    /// <summary>
    /// Returns a used or unused toothpart's backup.
    /// </summary>
    /// <param name="original">toothpart for that a backup should be returned</param>
    /// <returns>ToothPartBackup instance for the given <paramref name="original"/> toothpart</returns>
    ToothPartBackup Acquire(ToothPart original);

}
