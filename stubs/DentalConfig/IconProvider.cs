// Stand-in for the host program's DentalConfig.IconProvider; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class IconProvider
    {
        /// <summary>The icons the host has loaded, by index; a caller puts them here.</summary>
        public System.Collections.Generic.Dictionary<string, System.Drawing.Bitmap> Bitmaps { get; } = new System.Collections.Generic.Dictionary<string, System.Drawing.Bitmap>();

        public System.Drawing.Bitmap GetBitmap(string index)
        {
            return Bitmaps.TryGetValue(index, out System.Drawing.Bitmap bitmap) ? bitmap : null;
        }
        public System.Drawing.Bitmap AddMarginToIcon(System.Drawing.Bitmap icon, int left, int top, int right, int bottom) { return icon; }
        public System.Drawing.Bitmap ColorizeIcon(System.Drawing.Bitmap icon, System.Drawing.Color color) { return icon; }
        public System.Drawing.Bitmap AddFrameToIcon(System.Drawing.Bitmap icon, int width, System.Drawing.Color color, bool invert) { return icon; }
        public System.Drawing.Bitmap RecolorIcon(System.Drawing.Bitmap icon, System.Drawing.Color color) { return icon; }
        public System.Windows.Media.Imaging.BitmapSource this[string name] { get { return null; } }
        // Callers that pass a WPF DpiScale (menus) get the same icons.
        public System.Drawing.Bitmap GetBitmap(string name, bool forMenu, System.Windows.DpiScale? dpiScale) { return GetBitmap(name); }
        // No icon files here: every icon is missing.
        public System.Collections.Generic.List<System.Windows.Media.ImageSource> GetIconsStartingWith(string name, int width, int height) { return new System.Collections.Generic.List<System.Windows.Media.ImageSource>(); }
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
