// Stand-in for the host program's DentalGUIHelper.IHotKeysButtonHost; it declares what DentalHelperLib uses of it.
namespace DentalGUIHelper
{
    public interface IHotKeysButtonHost
    {
        System.Collections.Generic.List<welnodor.Maintenance.Hotkey> HotKeys { get; }
        object HotKeysButtonCustomContent { get; }
        string HotKeysButtonCustomContentTitle { get; }
        bool HotKeysPopupMovable { get; }
    }
}
