// Stand-in for the host program's DentalData.LibraryPartInfoNS.LibraryPartInfo; it declares what DentalHelperLib uses of it.
namespace DentalData.LibraryPartInfoNS
{
    public class LibraryPartInfo
    {
        public LibraryPartInfo() { }
        /// <summary>A copy of the given info.</summary>
        public LibraryPartInfo(LibraryPartInfo other) { }
        public object Clone() => MemberwiseClone();
        public static string FileExtension { get; set; } = ".partInfo";
        public bool HashOnLoadMatchesFileOnDisk(string fileName) { return false; }
        /// <summary>Part texts per language, as loaded from the part info file.</summary>
        public System.Collections.Generic.List<PartInfoPerLanguage> Parts { get; set; }
        /// <summary>Part texts keyed by language id; an unknown language gives null.</summary>
        public class PartInfoPerLanguage : System.Collections.Generic.Dictionary<string, PartInfo>
        {
            public new PartInfo this[string languageId]
            {
                get { return TryGetValue(languageId, out var partInfo) ? partInfo : null; }
                set { base[languageId] = value; }
            }
        }
    }
}
