// Stand-in for the host program's welnodor.Maintenance.HotkeyDefinition; it declares what DentalHelperLib uses of it.
namespace welnodor.Maintenance
{
    public class HotkeyDefinition
    {
        public System.Windows.Input.Key Key { get; set; }
        public System.Windows.Input.ICommand HotkeyCommand { get; set; }
        public bool TryToHandle(System.Windows.Input.Key key) { return false; }
    }
}
