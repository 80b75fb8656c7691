// Stand-in for the host program's DentalHelper.Lib.ExoViewerProperties; it declares what DentalHelperLib uses of it.
namespace DentalHelper.Lib
{
    public class ExoViewerProperties
    {
    }
}
