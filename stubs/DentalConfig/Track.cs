// Stand-in for the host program's DentalConfig.Track; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class Track
    {
    }
}
