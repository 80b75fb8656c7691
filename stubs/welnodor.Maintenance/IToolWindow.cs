// Stand-in for the host program's welnodor.Maintenance.IToolWindow; it declares what DentalHelperLib uses of it.
namespace welnodor.Maintenance
{
    public interface IToolWindow
    {
    }
}
