// Stand-in for the host program's DentalData.JawMovementLock; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class JawMovementLock : System.IDisposable
    {
        public void Dispose()
        {
        }
    }
}
