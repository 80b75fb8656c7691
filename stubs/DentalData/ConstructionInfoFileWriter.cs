// Stand-in for the host program's DentalData.ConstructionInfoFileWriter; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ConstructionInfoFileWriter
    {
        public enum InfoType
        {
            ConstructionInfo,
            ModelInfo,
            ScanInfo,
        }
        // The host builds and writes the XML from the jaw: plain stand-in, nothing is written.
        public static bool ExportConstructionInfo(Jaw jaw, InfoType type, string fileName) { return false; }
    }
}
