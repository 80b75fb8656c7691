// Stand-in for the host program's DentalData.LibraryPartInfoNS.PartInfo; it declares what DentalHelperLib uses of it.
namespace DentalData.LibraryPartInfoNS
{
    public class PartInfo
    {
        public string PartName { get; set; }

        public bool PartNameSpecified { get; set; }

        public string PartNumber { get; set; }

        public string PartComment { get; set; }

        public bool PartCommentSpecified { get; set; }

        public string Manufacturer { get; set; }
    }
}
