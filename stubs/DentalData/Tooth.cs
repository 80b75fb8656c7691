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
        public bool IsUpper { get; set; }
        public bool IsLower { get; set; }
        public bool IsMultidie { get; set; }
        public bool Selected { get; set; }
        public Jaw Jaw { get; set; }
        public System.Collections.Generic.List<ToothPart> Parts { get; set; } = new System.Collections.Generic.List<ToothPart>();
        public System.Collections.Generic.List<ToothPart> GetAllPartsByType(ToothPartTypeCollection types) { return Parts.FindAll(p => types.Contains(p.PartType)); }

        public int ToothNumber { get; set; }
    }
}
