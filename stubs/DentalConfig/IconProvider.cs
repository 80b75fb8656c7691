// Stand-in for the host program's DentalConfig.IconProvider; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class IconProvider
    {
        public static System.Windows.Media.Imaging.BitmapSource LoadIconByFileName(string fileName, bool freeze)
        {
            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            image.UriSource = new System.Uri(System.IO.Path.GetFullPath(fileName));
            image.EndInit();
            if (freeze)
            {
                image.Freeze();
            }
            return image;
        }
    }
}
