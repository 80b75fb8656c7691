// Stand-in for the host program's DentalConfig.ImageHelper; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class ImageHelper
    {
        public static byte[] ImageToByteArray(System.Drawing.Image image) { if (image == null) return null; using (var ms = new System.IO.MemoryStream()) { image.Save(ms, System.Drawing.Imaging.ImageFormat.Png); return ms.ToArray(); } }
        // Engine work (finding the coloured frame): the image is handed back uncropped.
        public static System.Drawing.Image CropColorBorderInImage(System.Drawing.Image image, int borderWidth) { return image; }
        public static System.Windows.Media.Imaging.BitmapImage ConvertToWpfImage(byte[] imageData)
        {
            if (imageData == null)
                return null;
            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            image.StreamSource = new System.IO.MemoryStream(imageData);
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            image.EndInit();
            return image;
        }

        public static System.Windows.Media.Imaging.BitmapImage ConvertToWpfImage(System.Drawing.Image image)
        {
            if (image == null)
                return null;
            using (var stream = new System.IO.MemoryStream())
            {
                image.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                return (System.Windows.Media.Imaging.BitmapImage)ConvertToWpfImage(stream.ToArray());
            }
        }
        public static void SaveAsPNG(System.Drawing.Image image, string fileName) { image.Save(fileName, System.Drawing.Imaging.ImageFormat.Png); }
        public static System.Drawing.Image CropColorBorderInImage(System.Drawing.Image image, int startX, int startY) { return image; }
    }
}
