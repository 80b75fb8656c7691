// Stand-in for the host program's DentalData.Translation; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class Translation
    {
        // No translation tables here: a key reads as itself.
        public string this[string key] => key;
        public string StringFormat(string key, params object[] args) => args == null || args.Length == 0 ? key : key + ": " + string.Join(", ", args);
    }
}
