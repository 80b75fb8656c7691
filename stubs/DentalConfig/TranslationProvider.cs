// Stand-in for the host program's translation table behind ConfigBase.Translation; it hands back what a caller put in, and the key itself where nothing was put.
namespace DentalConfig
{
    public class TranslationProvider : ITranslationProvider
    {
        private readonly System.Collections.Generic.Dictionary<string, string> _entries = new System.Collections.Generic.Dictionary<string, string>();
        public string this[string key]
        {
            get { string value; return key != null && _entries.TryGetValue(key, out value) ? value : key; }
            set { _entries[key] = value; }
        }
        public bool TryTranslate(string key, ref string translation)
        {
            string value;
            if (key == null || !_entries.TryGetValue(key, out value)) return false;
            translation = value;
            return true;
        }
        public string StringFormat(string key, params object[] args) { return string.Format(this[key], args); }
        public string GetBestTranslationOrLast(string[] keys)
        {
            foreach (var key in keys) { string value; if (key != null && _entries.TryGetValue(key, out value)) return value; }
            return keys.Length > 0 ? keys[keys.Length - 1] : null;
        }
    }
}
