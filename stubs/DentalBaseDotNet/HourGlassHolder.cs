// Stand-in for the host program's DentalBaseDotNet.HourGlassHolder; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class HourGlassHolder : System.IDisposable
    {
        public void Dispose()
        {
        }
    }
}
