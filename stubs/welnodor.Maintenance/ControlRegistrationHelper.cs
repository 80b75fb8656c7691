// Stand-in for the host program's welnodor.Maintenance.ControlRegistrationHelper; it declares what DentalHelperLib uses of it.
namespace welnodor.Maintenance
{
    public class ControlRegistrationHelper : IControlRegistrationHelper
    {
        public void Register(object control) { }
        public void Unregister(object control) { }
    }
}
