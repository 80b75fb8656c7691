// Stand-in for the host program's welnodor.Maintenance.IControlRegistrationHelper; it declares what DentalHelperLib uses of it.
namespace welnodor.Maintenance
{
    public interface IControlRegistrationHelper
    {
        void Register(object control);
        void Unregister(object control);
    }
}
