// Stand-in for the host program's DentalData.RoundWindow; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class RoundWindow : System.IDisposable
    {
        public RoundWindow(System.Windows.Window window) { }
        public string RoundWindowFileName { get; set; }
        public void Dispose() { }
    }
}
