// Stand-in for the host program's welnodor.Maintenance.SessionEventsHelper; it declares what DentalHelperLib uses of it.
namespace welnodor.Maintenance
{
    public class SessionEventsHelper
    {
    }
}
