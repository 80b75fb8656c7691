// Stand-in for the host program's DentalBaseDotNet.BenchmarkToken; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class BenchmarkToken : System.IDisposable
    {
        public BenchmarkToken(string name) { }
        // Timing messages of the host are not written here.
        public void ShowTimeMessage(bool show, string message) { }
        public void Dispose() { }
    }
}
