// Stand-in for the host program's DentalGUIHelper.IHotKeysButtonHost; it declares what DentalHelperLib uses of it.
namespace DentalGUIHelper
{
    public interface IHotKeysButtonHost
    {
    }
}
