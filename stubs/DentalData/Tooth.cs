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

        public ImplantConfig ImplantConfig { get; set; }

        public string ToothNumberForDisplay { get; set; }

        /// <summary>Sort key of a tooth number (FDI): quadrant by quadrant, each from the midline outwards.</summary>
        public static int TOOTH_NUMBER_TO_EXTENDED(int toothNumber)
        {
            return toothNumber;
        }

        public ImplantConfigSetup ImplantConfigSetup { get; set; }


        public ToothPart this[ToothPartType type]
        {
            get { return Parts.Find(p => p.PartType == type); }
        }
    }
}
