// Stand-in for the host program's DentalData.DentalProjectImporter; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class DentalProjectImporter
    {
        // Loads an XML file that belongs to a dental project. This is a closed system: a plain
        // (unencrypted) XML file is refused; an encrypted one goes to the given decryption.
        public static object LoadDentalProjectRelatedXmlFile(string fileName, System.Type type, System.Func<string, System.Type, object> loadEncryptedXml)
        {
            string text = System.IO.File.ReadAllText(fileName);
            if (text.TrimStart('\uFEFF', ' ', '\t', '\r', '\n').StartsWith("<"))
            {
                throw new LoadDentalProjectRelatedXmlFileNotEncryptedException();
            }
            return loadEncryptedXml(fileName, type);
        }
        // The host's decryption: plain stand-in that decrypts nothing.
        public static object DoLoadEncryptedXml(string fileName, System.Type type) { return null; }
        public static bool TryParseColorFromMaterialAndStripFromMaterial(ref string material, ref string color) { return false; }
        // The stand-in project reader loads no models, so there is none to hand back.
        public static ToothPart GetToothModelOrPonticModelThatWasLoadedAutomaticallyByDentalProjectFileReader(Tooth tooth) { return null; }
    }
}
