// Stand-in for the host program's DentalData.Tooth; it declares what DentalHelperLib uses of it.
using System;
using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;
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
        public bool? IsUpper { get; set; }
        public bool? IsLower => IsUpper.HasValue ? !IsUpper.Value : (bool?)null;
        public bool IsMultidie { get; set; }
        public bool Selected { get; set; }
        public Jaw Jaw { get; set; }
        public System.Collections.Generic.List<ToothPart> Parts { get; set; } = new System.Collections.Generic.List<ToothPart>();
        public System.Collections.Generic.List<ToothPart> GetAllPartsByType(ToothPartTypeCollection types) { return Parts.FindAll(p => types.Contains(p.PartType)); }
        public int ToothNumber { get; set; }
        public int ToothNumberOrMultidieID => ToothNumber;
        // Position in the quadrant: 1 (central incisor) .. 8.
        public int PositionInQuadrant => ToothNumber % 10;
        public ReconstructionType ReconstructionType { get; set; }
        public ImplantType ImplantType { get; set; }
        public bool ImplantTypeHasAbutment { get; set; }
        public bool ImplantTypeIsScrewRetained { get; set; }
        public bool ConnectToDistalNeighbor { get; set; }
        public bool ConnectToMesialNeighbor { get; set; }
        public Vec3 AxisInsertion { get; set; }
        public Vec3 AxisEndoCrownPost { get; set; }
        public ToothPart this[ToothPartType type] => Parts.FirstOrDefault(p => p.PartType == type);
        public void AddPart(ToothPart part) { if (part == null || Parts.Contains(part)) return; Parts.Add(part); part.Tooth = this; }
        public void RemovePart(ToothPart part) { if (Parts.Remove(part) && part.Tooth == this) part.Tooth = null; }
        public ToothPart GetPartByType(IEnumerable<ToothPartType> types) => types.Select(t => this[t]).FirstOrDefault(p => p != null);
        public List<ToothPart> GetPartsOfTypes(IEnumerable<ToothPartType> types) => Parts.Where(p => types.Contains(p.PartType)).ToList();
        // Construction parameters: values set on the tooth; an unset one reads as NaN.
        public Dictionary<ConstructionParam, double> ConstructionParams { get; } = new Dictionary<ConstructionParam, double>();
        public void SetConstructionParam(ConstructionParam p, double value) => ConstructionParams[p] = value;
        public double? GetConstructionParamIfSet(ConstructionParam p, bool useDefault) => ConstructionParams.TryGetValue(p, out double v) ? v : (double?)null;
        public double GetConstructionParam(ConstructionParam p, bool useDefault) => GetConstructionParamIfSet(p, useDefault) ?? double.NaN;
        public int GetConstructionParamAsInteger(ConstructionParam p, int defaultValue) => ConstructionParams.TryGetValue(p, out double v) && !double.IsNaN(v) ? (int)Math.Round(v) : defaultValue;
        public T GetConstructionParamAsEnum<T>(ConstructionParam p, T defaultValue) where T : struct, Enum => ConstructionParams.TryGetValue(p, out double v) && !double.IsNaN(v) ? (T)Enum.ToObject(typeof(T), (int)Math.Round(v)) : defaultValue;
        public void SetConstructionParamAsEnum<T>(ConstructionParam p, T value) where T : struct, Enum => ConstructionParams[p] = Convert.ToInt32(value);
        // FDI neighbours: same quadrant one position apart, or the two central incisors of a jaw.
        public bool IsNeighbor(Tooth other, bool unused)
        {
            if (other == null) return false;
            int q1 = ToothNumber / 10, q2 = other.ToothNumber / 10;
            if (q1 == q2) return Math.Abs(PositionInQuadrant - other.PositionInQuadrant) == 1;
            return PositionInQuadrant == 1 && other.PositionInQuadrant == 1 && (q1 + q2 == 3 || q1 + q2 == 7);
        }
        // Jaw navigation of the engine: plain stand-in (no neighbour found).
        public Tooth GetNextInDistalDir(ReconstructionTypeCollection skip) { return null; }
        public Tooth GetNextInMesialDir(ReconstructionTypeCollection skip) { return null; }
        // Part choice of the engine: plain stand-in, no part is chosen.
        public ToothPart PartOfHighestLevelSingleTooth(bool unused) { return null; }
        public Vec3 AxisMesial { get; set; }
        public Vec3? EstimatedAxisMesialFromScanData { get; set; }
        public Vec3? AxisOcclusalForSegmentationFromScanDataOnly { get; set; }
        // Axis estimation of the engine: plain stand-in, no axis (NaN).
        public Vec3 CalculateAxisBuccal(Vec3 axisMesial, Vec3 axisOcclusal) { return Vec3.NaN; }
        // Next FDI number along the arch: 18..11, 21..28 (upper), 38..31, 41..48 (lower); 0 after the last.
        public static int TOOTH_NUMBER_NEXT(int n)
        {
            int q = n / 10, p = n % 10;
            if (q == 1 || q == 3) return p > 1 ? n - 1 : (q + 1) * 10 + 1;
            return p < 8 ? n + 1 : 0;
        }
        // Extended numbering: a position 1..16 along the arch (from 18 or 38), plus 100 for the lower jaw.
        public static int TOOTH_NUMBER_TO_EXTENDED(int n)
        {
            int q = n / 10, p = n % 10;
            int pos = (q == 1 || q == 3) ? 9 - p : 8 + p;
            return (q >= 3 ? 100 : 0) + pos;
        }
        public bool IsPart(ToothPart part) => Parts.Contains(part);
        public ToothPart GetPartByType(ToothPartType type) => Parts.Find(p => p.PartType == type);
        public List<ToothPart> GetPartsOfTypes(ToothPartTypeCollection types) => Parts.FindAll(p => types.Contains(p.PartType));
        public ConstructionParamCollection ConstructionParameters { get; set; }
        public void CopyConstructionInformationFromTooth(Tooth tooth) { ConstructionParameters = tooth.ConstructionParameters; }

        public ImplantConfig ImplantConfig { get; set; }

        public ImplantConfigSetup ImplantConfigSetup { get; set; }
        public ToothImplantConfigs ImplantConfigs { get; set; } = new ToothImplantConfigs();
        public ReconstructionType? RemovedReconstructionType { get; set; }
        public DentalData.SurgicalGuide.SurgicalGuideConfiguration SurgicalGuideConfiguration { get; set; }

        public string ToothNumberForDisplay { get; set; }
        public Tooth() { }
        public ToothPart CreateAxisMarker(DentalBaseDotNet.Vec3 axis, ToothPartType type, ref DentalBaseDotNet.Vec3 startPoint, double length, double radius) { return null; }
        public ToothPart GetPartByType(ToothPartTypeCollection types) => Parts.Find(p => types.Contains(p.PartType));

        public Tooth(int toothNumber) { ToothNumber = toothNumber; }
    }
}
