// Stand-in for the host program's DentalData.ConstructionInfoFileWriter; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ConstructionInfoFileWriter
    {
        public enum InfoType
        {
            BillOfMaterial,
            TripodBuilderInfo
        }
        public static System.Collections.Generic.List<ToothPart> FindPartsThatNeedToBeResavedBeforeConstructionInfoExportIsPossible(Jaw jaw, InfoType infoType, System.Collections.Generic.List<ToothPart> partsToBeSaved, bool includeAlreadySaved) { return new System.Collections.Generic.List<ToothPart>(); }
    }
}
