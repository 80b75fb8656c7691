// Stand-in for the host program's DentalConfig.IconProvider; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class IconProvider
    {
        // Icons are the host's resources: none here.
        public System.Drawing.Bitmap GetBitmap(string name)
        {
            return null;
        }
    }
}
