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

        /// <summary>The WPF icons the host has loaded, by index; a caller puts them here.</summary>
        public System.Collections.Generic.Dictionary<string, System.Windows.Media.Imaging.BitmapSource> Images { get; } = new System.Collections.Generic.Dictionary<string, System.Windows.Media.Imaging.BitmapSource>();

        public System.Windows.Media.Imaging.BitmapSource this[string index]
        {
            get { return Images.TryGetValue(index, out System.Windows.Media.Imaging.BitmapSource image) ? image : null; }
        }
    }
}
