/*
 * Describes one tooth model library flagged during import: its name, its path relative to the
 * library directory, and the teeth that use it. Display properties label the library as modified
 * or missing by checking for the file on disk, and list the affected teeth.
 */
namespace DentalHelperLib;

public class MissingToothModelLibrary
{
    DentalData.ToothList _teethWithAffectedToothModelLibrary = new();
    string _affectedToothModelLibraryName;
    string _affectedToothModelLibraryRelativeFileName;

    public MissingToothModelLibrary(DentalData.Tooth tooth, string libraryName, string libraryRelativeFileName)
    {
        // The list starts with one tooth; the property below returns this same list, so callers
        // can add further teeth to it.
        _teethWithAffectedToothModelLibrary.Add(tooth);
        _affectedToothModelLibraryName = libraryName;
        _affectedToothModelLibraryRelativeFileName = libraryRelativeFileName;
    }

    public DentalData.ToothList TeethWithAffectedToothModelLibrary { get => _teethWithAffectedToothModelLibrary; }

    public string AffectedToothModelLibraryNameWithSuffix
    {
        get
        {
            // Checked against the disk on every get: if LibDir combined with the relative name
            // exists, the suffix is the "Modified" label, otherwise "Missing", giving for example
            // "Name (Missing)".
            var toothModelLibrarySuffix = Alphaleonis.Win32.Filesystem.File.Exists(Alphaleonis.Win32.Filesystem.Path.Combine(new string[] { DentalData.Config.ApplicationSettings.LibDir, _affectedToothModelLibraryRelativeFileName })) ? DentalConfig.ConfigBase.Translation["ImplantPlanningInformationImportManagerGUI.MissingToothModelLibraries.Suffix.Modified"] : DentalConfig.ConfigBase.Translation["ImplantPlanningInformationImportManagerGUI.MissingToothModelLibraries.Suffix.Missing"];
            return _affectedToothModelLibraryName + " (" + toothModelLibrarySuffix + ")";
        }
    }

    public string AffectedToothModelLibraryName { get => _affectedToothModelLibraryName; }

    /// <summary>
    /// Uses the same ToothNumbersForDisplay(true) formatting as the other import display classes.
    /// </summary>
    public string AffectedToothNumberDisplayName { get => _teethWithAffectedToothModelLibrary.ToothNumbersForDisplay(true); }
}
