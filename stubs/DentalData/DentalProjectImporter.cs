// Stand-in for the host program's DentalData.DentalProjectImporter; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class DentalProjectImporter
    {
        public static bool TryParseColorFromMaterialAndStripFromMaterial(ref string material, ref string color) { return false; }
    }
}
