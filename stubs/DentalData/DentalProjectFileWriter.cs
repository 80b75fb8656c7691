// Stand-in for the host program's DentalData.DentalProjectFileWriter; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class DentalProjectFileWriter
    {
        // The part types exported as tooth models: settable, empty until a caller sets them.
        public static ToothPartTypeCollection ExportToothModelsToProjectDirDefaultPartTypes { get; set; } = new ToothPartTypeCollection();
        public static ToothPartTypeCollection ExportToothModelsToProjectDirDefaultPartTypesIncludingOrthoRestorative { get; set; } = new ToothPartTypeCollection();
        // The parts of the jaw with one of the types.
        public static System.Collections.Generic.List<ToothPart> FindExportToothModelsToProjectDirManuallyParts(Jaw jaw, ToothPartTypeCollection types) { return jaw.AllPartsOfTypes(types); }
        // Tooth-model files of the project folder: plain stand-in, none known.
        public static System.Collections.Generic.List<string> GetPreviouslyExportedExistingToothModelFileNamesInProjectDirForTooth(Tooth tooth, ToothPartType type) { return new System.Collections.Generic.List<string>(); }
        // Writing meshes is engine work: plain stand-in, nothing is written.
        public static System.Collections.Generic.Dictionary<ToothPart, string> ExportToothModelsToProjectDir(Jaw jaw, bool showDialog, ref string userErrorMessage, ref string userMessage, ToothPartTypeCollection types, bool unused, System.Collections.Generic.List<ToothPart> parts) { return new System.Collections.Generic.Dictionary<ToothPart, string>(); }
    }
}
