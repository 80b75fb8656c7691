// Stand-in for the host program's DentalData.Tooth; it declares what DentalHelperLib uses of it.
using System.Collections.Generic;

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
        public void AddPart(ToothPart part) { if (!Parts.Contains(part)) Parts.Add(part); part.Tooth = this; }
        public void RemovePart(ToothPart part) { Parts.Remove(part); }
        public bool IsPart(ToothPart part) => Parts.Contains(part);
        public ToothPart GetPartByType(ToothPartType type) => Parts.Find(p => p.PartType == type);
        public List<ToothPart> GetPartsOfTypes(ToothPartTypeCollection types) => Parts.FindAll(p => types.Contains(p.PartType));
        public ConstructionParamCollection ConstructionParameters { get; set; }
        public void CopyConstructionInformationFromTooth(Tooth tooth) { ConstructionParameters = tooth.ConstructionParameters; }
        public ImplantConfig ImplantConfig { get; set; }
        public ImplantConfigSetup ImplantConfigSetup { get; set; } = new ImplantConfigSetup();
        public ToothImplantConfigs ImplantConfigs { get; set; } = new ToothImplantConfigs();
        public ImplantType ImplantType { get; set; }
        public Jaw Jaw { get; set; }
        public ReconstructionType ReconstructionType { get; set; }
        public ReconstructionType? RemovedReconstructionType { get; set; }
        public DentalData.SurgicalGuide.SurgicalGuideConfiguration SurgicalGuideConfiguration { get; set; }
        public int ToothNumber { get; set; }
        public string ToothNumberForDisplay => ToothNumber.ToString();
        public Tooth() { }
        public ToothPart this[ToothPartType type] => GetPartByType(type);
        public ToothPart CreateAxisMarker(DentalBaseDotNet.Vec3 axis, ToothPartType type, ref DentalBaseDotNet.Vec3 startPoint, double length, double radius) { return null; }
        public ToothPart GetPartByType(ToothPartTypeCollection types) => Parts.Find(p => types.Contains(p.PartType));
        public bool? IsUpper { get; set; }
        public bool? IsLower { get; set; }
        public bool IsMultidie { get; set; }
        public bool Selected { get; set; }
        public System.Collections.Generic.List<ToothPart> Parts { get; set; } = new System.Collections.Generic.List<ToothPart>();
        public System.Collections.Generic.List<ToothPart> GetAllPartsByType(ToothPartTypeCollection types) { return Parts.FindAll(p => types.Contains(p.PartType)); }

        public Tooth(int toothNumber) { ToothNumber = toothNumber; }
    }
}
