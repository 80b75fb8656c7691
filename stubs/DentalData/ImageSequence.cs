// Stand-in for the host program's DentalData.ImageSequence; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ImageSequence
    {
        public static void SetName(System.Windows.DependencyObject element, string name) { }
    }
}
