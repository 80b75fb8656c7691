// Stand-in for the host program's DentalData.Translation; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class Translation
    {
        // No translation tables are loaded: a key translates to itself.
        public string this[string key] => key;
        public string StringFormat(string key, params object[] args) { return string.Format(System.Globalization.CultureInfo.InvariantCulture, this[key], args); }
    }
}
