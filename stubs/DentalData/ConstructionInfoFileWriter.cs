// Stand-in for the host program's DentalData.ConstructionInfoFileWriter; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ConstructionInfoFileWriter
    {
        public enum InfoType
        {
            BillOfMaterial,
            TripodBuilderInfo,
            ConstructionInfo,
            ModelInfo,
            ScanInfo,
            SurgicalGuideInfo
        }
        public static System.Collections.Generic.List<ToothPart> FindPartsThatNeedToBeResavedBeforeConstructionInfoExportIsPossible(Jaw jaw, InfoType infoType, System.Collections.Generic.List<ToothPart> partsToBeSaved, bool includeAlreadySaved) { return new System.Collections.Generic.List<ToothPart>(); }
        // The host builds and writes the XML from the jaw: plain stand-in, nothing is written.
        public static bool ExportConstructionInfo(Jaw jaw, InfoType type, string fileName) { return false; }
        // The host builds and writes the XML from the jaw: plain stand-in, nothing is written.
        public static bool ExportConstructionInfo(Jaw jaw, InfoType type, string fileName, DentalBaseDotNet.AsyncOperationWatchDog watchDog) { return false; }
        // The host reads the file into the tree's own ConstructionInfoFileXML.ConstuctionInfo, which this assembly cannot name: nothing is read.
        public static dynamic ImportConstructionInfo(Jaw jaw, string fileName, bool silent) { return null; }
        // The file extension is the host's; the stand-in has none.
        public static string GetFileExtensionByInfoType(InfoType infoType) { return string.Empty; }
    }
}
