// Stand-in for the host program's DentalConfig.IHotkeyHandler; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public interface IHotkeyHandler
    {
    }
}
