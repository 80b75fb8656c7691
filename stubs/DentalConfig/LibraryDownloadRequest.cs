// Stand-in for the host program's DentalConfig.LibraryDownloadRequest; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class LibraryDownloadRequest
    {
    }
}
