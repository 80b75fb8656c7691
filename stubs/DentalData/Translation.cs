// Stand-in for the host program's DentalData.Translation; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class Translation : DentalConfig.ITranslationProvider
    {
        /// <summary>Translations a caller sets; an unknown key is handed back as it is.</summary>
        public System.Collections.Generic.Dictionary<string, string> Texts { get; } = new System.Collections.Generic.Dictionary<string, string>();
        public string this[string key]
        {
            get
            {
                string s;
                return key != null && Texts.TryGetValue(key, out s) ? s : key;
            }
        }
        public bool TryTranslate(string key, out string translation)
        {
            translation = null;
            return key != null && Texts.TryGetValue(key, out translation);
        }
        bool DentalConfig.ITranslationProvider.TryTranslate(string key, ref string translation)
        {
            string s;
            if (!TryTranslate(key, out s))
                return false;
            translation = s;
            return true;
        }
    }
}
