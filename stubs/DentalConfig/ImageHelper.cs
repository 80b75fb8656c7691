// Stand-in for the host program's DentalConfig.ImageHelper; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class ImageHelper
    {
        public static void SaveAsPNG(System.Drawing.Image image, string fileName) { image.Save(fileName, System.Drawing.Imaging.ImageFormat.Png); }
    }
}
