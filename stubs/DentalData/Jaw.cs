// Stand-in for the host program's DentalData.Jaw; it declares what DentalHelperLib uses of it.
using System.Collections.Generic;

namespace DentalData
{
    public class Jaw
    {
        public class SmileDesignSettings
        {
            public class MouthShadingSettings { }
        }
        public List<Tooth> Teeth { get; set; } = new List<Tooth>();
        public List<Tooth> UpperTeeth => Teeth.FindAll(t => t.IsUpper == true);
        public List<Tooth> LowerTeeth => Teeth.FindAll(t => t.IsLower == true);
        public List<ToothPart> AllParts { get { var parts = new List<ToothPart>(); foreach (var t in Teeth) parts.AddRange(t.Parts); return parts; } }
        public List<ToothPart> AllPartsOfType(ToothPartType type) => AllParts.FindAll(p => p.PartType == type);
        public List<ToothPart> AllPartsOfType(ToothPartTypeCollection types) => AllParts.FindAll(p => types.Contains(p.PartType));
        public List<ToothPart> AllPartsOfTypes(ToothPartTypeCollection types) => AllPartsOfType(types);
        public List<ToothPart> AllPartsOfTypes(ToothPartTypeCollection types, bool upperJaw) => AllPartsOfType(types).FindAll(p => upperJaw ? p.IsUpper == true : p.IsLower == true);
        public List<ToothPart> AllPartsOfType(ToothPartType type, bool upperJaw) => AllPartsOfType(type).FindAll(p => upperJaw ? p.IsUpper == true : p.IsLower == true);
        public void AddTooth(Tooth tooth) { Teeth.Add(tooth); tooth.Jaw = this; }
        public void RemoveTooth(Tooth tooth) { Teeth.Remove(tooth); }
        public List<Tooth> RemovedToothStorage { get; } = new List<Tooth>();
        public void RemovedToothStorageAdd(Tooth tooth, bool keepParts) { RemovedToothStorage.Add(tooth); }
        public List<DicomScan> DicomHeadScans { get; set; } = new List<DicomScan>();
        public bool HasImportedImplantPlanningInformationWithPreciseRegistration { get; set; }
        public bool? HasImportedImplantPlanningInformationWithPreciseRegistrationInScanCoordinates { get; set; }
        public DentalConfig.ImplantPlanningData ImplantPlanningData { get; set; }
        public object ImportedImplantPlanningInformationObject { get; set; }
        public List<DentalConfig.DentalMarkupObject> MarkupObjects { get; set; } = new List<DentalConfig.DentalMarkupObject>();
        public Dictionary<ToothPartType, List<Tooth>> MissingMeshsUpperjaw { get; set; } = new Dictionary<ToothPartType, List<Tooth>>();
        public Dictionary<ToothPartType, List<Tooth>> MissingMeshsLowerjaw { get; set; } = new Dictionary<ToothPartType, List<Tooth>>();
        public void RemoveMissingMesh(ToothPart part) { foreach (var tooth in part.Teeth) RemoveMissingMesh(part.PartType, tooth); }
        public void RemoveMissingMesh(ToothPartType type, Tooth tooth) { if (MissingMeshsUpperjaw.TryGetValue(type, out var upper)) upper.Remove(tooth); if (MissingMeshsLowerjaw.TryGetValue(type, out var lower)) lower.Remove(tooth); }
        public string ProjectDir { get; set; }
        public string ProjectName { get; set; }
        public SurgicalGuideData SurgicalGuideData { get; set; }
        public DentalBaseDotNet.Matrix4 TiltProjectMatrix { get; set; } = DentalBaseDotNet.Matrix4.Identity;
        public Jaw(Scene scene) { }
        public Jaw() { }
        public void SetJawAsAntagonist(JawType jawType) { }
        public Tooth GetOrCreateByNumber(int toothNumber) { var tooth = Teeth.Find(t => t.ToothNumber == toothNumber); if (tooth == null) AddTooth(tooth = new Tooth(toothNumber)); return tooth; }
        public bool IsProjectFileLoaded { get; set; }
    }
}
