// Stand-in for the host program's DentalData.Translation; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class Translation
    {
        public string this[string key] => key;
        public string StringFormat(string key, object[] args) => string.Format(this[key], args);
        public string StringFormat(string key, params string[] args) => string.Format(this[key], args);
    }
}
