// Stand-in for the host program's DentalBaseDotNet.BenchmarkToken; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class BenchmarkToken : System.IDisposable
    {
        public BenchmarkToken(string name) { }
        public void Dispose() { }
    }
}
