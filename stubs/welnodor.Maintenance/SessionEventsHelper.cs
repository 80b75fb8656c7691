// Stand-in for the host program's welnodor.Maintenance.SessionEventsHelper; it declares what DentalHelperLib uses of it.
namespace welnodor.Maintenance
{
    public class SessionEventsHelper
    {
        public static void Initialize(object subscriber) { }
        public static bool shouldSubscriberContentBeDestroyed(object subscriber) { return false; }
    }
}
