// Stand-in for the host program's DentalData.HotkeysGroupBox; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class HotkeysGroupBox : System.Windows.Controls.UserControl, System.IDisposable
    {
        public HotkeysGroupBox(System.Collections.Generic.List<welnodor.Maintenance.Hotkey> hotKeys) { }
        public bool IsMovable { get; set; }
        public void AddCustomContent(System.Windows.FrameworkElement content, string title) { }
        public void Dispose() { }
    }
}
