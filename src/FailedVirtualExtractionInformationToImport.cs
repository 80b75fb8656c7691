/*
 * Holds the teeth, tooth part type and file name of a virtual extraction that failed, and turns
 * each into display text: tooth numbers formatted by the tooth list, and the part type translated
 * by its enum name.
 */
namespace DentalHelperLib;

public class FailedVirtualExtractionInformationToImport
{
    private DentalData.ToothList _affectedTeeth = new();
    private DentalData.ToothPartType _affectedToothPartType;
    private string _affectedFileName = string.Empty;

    public FailedVirtualExtractionInformationToImport(System.Collections.Generic.List<DentalData.Tooth> teeth, DentalData.ToothPartType partType, string fileName)
    {
        _affectedTeeth.AddRange(teeth);

        _affectedToothPartType = partType;
        _affectedFileName = fileName;
    }

    public string AffectedTeethForDisplay { get => _affectedTeeth.ToothNumbersForDisplay(true); }

    public string AffectedToothPartTypeForDisplay { get => DentalConfig.ConfigBase.Translation[_affectedToothPartType.ToString()]; }

    /// <summary>
    /// Only the last path segment is shown, so a full path such as a folder plus "case.stl"
    /// displays as "case.stl".
    /// </summary>
    public string AffectedFileNameForDisplay { get => Alphaleonis.Win32.Filesystem.Path.GetFileName(_affectedFileName); }

}
