// Stand-in for the host program's DentalData.Services.CloudStorageAccessor; it declares what DentalHelperLib uses of it.
namespace DentalData.Services
{
    public class CloudStorageAccessor
    {
        // Cloud upload: plain stand-in, nothing is requested.
        public static void WriteCloudStorageUploadRequestIfEnabled(DentalData.Jaw jaw, string reason, System.Collections.Generic.IEnumerable<string> fileNames) { }
    }
}
