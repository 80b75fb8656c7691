// Stand-in for the host program's DentalConfig.ConfigBase; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class ConfigBase
    {
        public class TranslationTable
        {
            // The host reads its language files; here the entries are what a caller sets, and a key without entry is its own text.
            public System.Collections.Generic.Dictionary<string, string> Entries { get; } = new System.Collections.Generic.Dictionary<string, string>();
            public string this[string key] => Entries.TryGetValue(key, out var text) ? text : key;
            public bool TryTranslate(string key, ref string text) { if (Entries.TryGetValue(key, out var t)) { text = t; return true; } return false; }
        }
        public static TranslationTable Translation { get; } = new TranslationTable();
        public class IconTable
        {
            public System.Collections.Generic.List<System.Windows.Media.ImageSource> GetIconsStartingWith(string name, int width, int height) { return new System.Collections.Generic.List<System.Windows.Media.ImageSource>(); }
        }
        public static IconTable Icon { get; } = new IconTable();
        public static System.Xml.Serialization.XmlSerializer GetXmlSerializer(System.Type type) { return new System.Xml.Serialization.XmlSerializer(type); }
    }
}
