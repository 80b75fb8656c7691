// Stand-in for the host program's DentalData.LibraryPartInfoNS.PartInfo; it declares what DentalHelperLib uses of it.
namespace DentalData.LibraryPartInfoNS
{
    public class PartInfo
    {
    }
}
