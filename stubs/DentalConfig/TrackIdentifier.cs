// Stand-in for the host program's DentalConfig.TrackIdentifier; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class TrackIdentifier
    {
    }
}
