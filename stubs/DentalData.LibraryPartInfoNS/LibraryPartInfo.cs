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
    }
}
