// Stand-in for the host program's DentalConfig.IconProvider; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class IconProvider
    {
        /// <summary>The host's icons by key; none are loaded here.</summary>
        public System.Windows.Media.Imaging.BitmapSource this[string key] => null;
    }
}
