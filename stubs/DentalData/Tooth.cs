// Stand-in for the host program's DentalData.Tooth; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class Tooth
    {
        public class SecureMultithreadedNeighborToothAccessLock : System.IDisposable
        {
            public SecureMultithreadedNeighborToothAccessLock(Tooth tooth) { }
            public void Dispose() { }
        }
        public struct ToothAxisBackupToken { }

        public int ToothNumber { get; set; }
    }
}
