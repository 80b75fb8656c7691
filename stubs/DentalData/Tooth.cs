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
        public Tooth() { }
        public Tooth(int toothNumber) { ToothNumber = toothNumber; }
        public int ToothNumber { get; set; }
        public bool HasValidToothNumber => ToothNumber > 0;
        public Jaw Jaw { get; set; }
        public string DebugInformationDeveloperTag { get; set; }
        public string Material { get; set; }
        public string MaterialName { get; set; }
        public ReconstructionType ReconstructionType { get; set; }
        public string RenderEffectMaterialName { get; set; }
        public string RenderEffectMaterialNameAbutment { get; set; }
        public Tooth MesialNeighbor { get; set; }
        public Tooth DistalNeighbor { get; set; }
        public System.Collections.Generic.List<ToothPart> Parts { get; } = new System.Collections.Generic.List<ToothPart>();
        public ToothPart this[ToothPartType type] => Parts.Find(p => p.PartType == type);
        public void AddPart(ToothPart part) { if (!Parts.Contains(part)) Parts.Add(part); part.Tooth = this; if (!part.Teeth.Contains(this)) part.Teeth.Add(this); part.Jaw = Jaw; }
        public bool IsPart(ToothPart part) { return Parts.Contains(part); }
        public ToothPart GetPartByType(System.Collections.Generic.IEnumerable<ToothPartType> types) { foreach (var t in types) { var p = this[t]; if (p != null) return p; } return null; }
        public void CopyConstructionInformationFromTooth(Tooth other) { foreach (var kv in other.ConstructionParameters) ConstructionParameters[kv.Key] = kv.Value; }
        public System.Collections.Generic.Dictionary<ConstructionParam, double> ConstructionParameters { get; } = new System.Collections.Generic.Dictionary<ConstructionParam, double>();
        public System.Collections.Generic.Dictionary<ConstructionParam, double> ConstructionParamMinimums { get; } = new System.Collections.Generic.Dictionary<ConstructionParam, double>();
        public System.Collections.Generic.Dictionary<ConstructionParam, double> ConstructionParamMaximums { get; } = new System.Collections.Generic.Dictionary<ConstructionParam, double>();
        public double? GetConstructionParamIfSet(ConstructionParam param) { return ConstructionParameters.TryGetValue(param, out var v) ? v : (double?)null; }
        public void SetConstructionParam(ConstructionParam param, double value) { ConstructionParameters[param] = value; }
        public void SetConstructionParamMinimum(ConstructionParam param, double value) { ConstructionParamMinimums[param] = value; }
        public void SetConstructionParamMaximum(ConstructionParam param, double value) { ConstructionParamMaximums[param] = value; }
        public ImplantConfigSet ImplantConfigs { get; set; }
        public System.Collections.Generic.List<ToothPart> GetPartsOfTypes(System.Collections.Generic.IEnumerable<ToothPartType> types) { var s = new System.Collections.Generic.List<ToothPartType>(types); return Parts.FindAll(p => s.Contains(p.PartType)); }
        public void RemovePart(ToothPart part) { Parts.Remove(part); part.Teeth.Remove(this); if (part.Tooth == this) part.Tooth = null; }
    }
}
