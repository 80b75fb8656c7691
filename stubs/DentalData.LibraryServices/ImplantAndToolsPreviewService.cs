// Stand-in for the host program's DentalData.LibraryServices.ImplantAndToolsPreviewService; it declares what DentalHelperLib uses of it.
namespace DentalData.LibraryServices
{
    public class ImplantAndToolsPreviewService
    {
    }
}
