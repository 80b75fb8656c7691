// Stand-in for the host program's DentalConfig.Crypto; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class Crypto
    {
        public static class XMLSignatures { public static bool VerifyXml(System.Xml.XmlDocument document, System.Security.Cryptography.RSA key) { return false; } }
    }
}
