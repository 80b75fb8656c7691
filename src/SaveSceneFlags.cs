using System;

namespace DentalHelperLib;

[Flags]
public enum SaveSceneFlags
{
    /// <summary>
    /// Bits combine, e.g. AlwaysOverwriteWithoutBackup | AutoSaveSceneMode is 1 + 4 = 5.
    /// </summary>
    None = 0x00,
    AlwaysOverwriteWithoutBackup = (1 << 0),
    /// <summary>
    /// If the current file already exists on disk, it will be renamed, e.g. SceneSaved_2015-11-14_09-48-18.mysavedpatientscene
    /// </summary>
    AlwaysOverwriteBackupExistingByTimeStamp = (1 << 1),
    AutoSaveSceneMode = (1 << 2),
    NeverShowSaveSceneWarningThatPartsMustBeSavedUsingMergedPartsNotification = (1 << 3),
}
