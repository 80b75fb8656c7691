// Stand-in for the host program's DentalData.Services.CloudStorageAccessor; it declares what DentalHelperLib uses of it.
namespace DentalData.Services
{
    public class CloudStorageAccessor
    {
    }
}
