// Stand-in for the host program's DentalData.Translation; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class Translation
    {
        /// <summary>The host's translated texts by key; a caller puts them here.</summary>
        public System.Collections.Generic.Dictionary<string, string> Texts { get; } = new System.Collections.Generic.Dictionary<string, string>();

        /// <summary>The text for a key, or the key itself when none is loaded.</summary>
        public string this[string key]
        {
            get { return Texts.TryGetValue(key, out string text) ? text : key; }
        }

        public string StringFormat(string key, params object[] args)
        {
            return string.Format(this[key], args);
        }
    }
}
