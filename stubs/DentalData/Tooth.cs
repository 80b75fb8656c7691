// Stand-in for the host program's DentalData.Tooth; it declares what DentalHelperLib uses of it.
using System;
using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;
namespace DentalData
{
    [System.Serializable]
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
        public ReconstructionType ReconstructionType { get; set; } = ReconstructionType.invalid;
        public ImplantType ImplantType { get; set; }
        public bool ImplantTypeHasAbutment { get; set; }
        public bool ImplantTypeIsScrewRetained { get; set; }
        public bool ConnectToDistalNeighbor { get; set; }
        public bool ConnectToMesialNeighbor { get; set; }
        public Vec3 AxisInsertion { get; set; }
        public Vec3 AxisEndoCrownPost { get; set; }
        public ToothPart this[ToothPartType type] => GetPartByType(type);
        public void AddPart(ToothPart part) { if (part == null || Parts.Contains(part)) return; Parts.Add(part); part.Tooth = this; if (!part.Teeth.Contains(this)) part.Teeth.Add(this); if (Jaw != null) { part.Jaw = Jaw; if (!Jaw.AllParts.Contains(part)) Jaw.AllParts.Add(part); } }
        public void RemovePart(ToothPart part) { if (Parts.Remove(part) && part.Tooth == this) part.Tooth = null; part.Teeth.Remove(this); if (Jaw != null && !part.Teeth.Exists(t => t.Jaw == Jaw)) Jaw.AllParts.Remove(part); }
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
        public ImplantConfig ImplantConfig { get; set; }

        public string ToothNumberForDisplay { get; set; }
        public ImplantConfigSetup ImplantConfigSetup { get; set; }
        public bool IsPart(ToothPart part) { return Parts.Contains(part); }
        public ToothPart GetPartByType(ToothPartType type) => Parts.Find(p => p.PartType == type);
        public List<ToothPart> GetPartsOfTypes(ToothPartTypeCollection types) => Parts.FindAll(p => types.Contains(p.PartType));
        public System.Collections.Generic.Dictionary<ConstructionParam, double> ConstructionParameters => ConstructionParams;
        public void CopyConstructionInformationFromTooth(Tooth tooth)
        {
            ConstructionParams.Clear();
            foreach (var p in tooth.ConstructionParams)
                ConstructionParams[p.Key] = p.Value;
        }
        public ToothImplantConfigs ImplantConfigs { get; set; } = new ToothImplantConfigs();
        public ReconstructionType? RemovedReconstructionType { get; set; }
        public DentalData.SurgicalGuide.SurgicalGuideConfiguration SurgicalGuideConfiguration { get; set; }
        public Tooth() { }
        public ToothPart CreateAxisMarker(DentalBaseDotNet.Vec3 axis, ToothPartType type, ref DentalBaseDotNet.Vec3 startPoint, double length, double radius) { return null; }
        public ToothPart GetPartByType(ToothPartTypeCollection types) => Parts.Find(p => types.Contains(p.PartType));
        public Tooth(int toothNumber) { ToothNumber = toothNumber; }
        public int ToothNumberInAntagonistJaw { get; set; }
        public DentalBaseDotNet.Vec3 AxisOcclusal { get; set; }
        public DentalBaseDotNet.Vec3 AxisOcclusalForSegmentation { get; set; }
        public DentalBaseDotNet.Vec3? Center { get; set; }
        public DentalBaseDotNet.Matrix4 CurrentJawTransformation { get; set; } = DentalBaseDotNet.Matrix4.Identity;
        public System.Collections.Generic.List<Tooth> LeftRightNeighbor { get; } = new System.Collections.Generic.List<Tooth>();
        /// <summary>Part types from highest to lowest priority; PartPrioritiesGetHighestPart ranks by it.</summary>
        public ToothPartTypeCollection PartPriorities { get; set; } = new ToothPartTypeCollection();
        public System.Collections.Generic.List<ToothPart> GetAllPartsByType(ToothPartType type)
        {
            return Parts.FindAll(p => p.PartType == type);
        }
        public System.Collections.Generic.List<ToothPart> GetAllPartsByType(System.Collections.Generic.IEnumerable<ToothPartType> types)
        {
            return Parts.FindAll(p => System.Linq.Enumerable.Contains(types, p.PartType));
        }
        public System.Collections.Generic.List<ToothPart> GetAllPartsByTypeOrderedByTypeList(System.Collections.Generic.IEnumerable<ToothPartType> types)
        {
            var r = new System.Collections.Generic.List<ToothPart>();
            foreach (var t in types)
                r.AddRange(GetAllPartsByType(t));
            return r;
        }
        /// <summary>The candidate whose type ranks first in PartPriorities; unlisted types rank last, in the given order.</summary>
        public ToothPart PartPrioritiesGetHighestPart(System.Collections.Generic.IEnumerable<ToothPart> candidates)
        {
            ToothPart best = null;
            int bestRank = int.MaxValue;
            foreach (var p in candidates)
            {
                if (p == null)
                {
                    continue;
                }
                int rank = PartPriorities.IndexOf(p.PartType);
                if (rank < 0)
                {
                    rank = int.MaxValue - 1;
                }
                if (rank < bestRank)
                {
                    best = p;
                    bestRank = rank;
                }
            }
            return best;
        }
        public double GetConstructionParam(ConstructionParam param)
        {
            return GetConstructionParam(param, true);
        }
        public bool HasValidToothNumber => ToothNumber > 0;
        public string DebugInformationDeveloperTag { get; set; }
        public string Material { get; set; }
        public string MaterialName { get; set; }
        public string RenderEffectMaterialName { get; set; }
        public string RenderEffectMaterialNameAbutment { get; set; }
        public Tooth MesialNeighbor { get; set; }
        public Tooth DistalNeighbor { get; set; }
        public double? GetConstructionParamIfSet(ConstructionParam param) { return ConstructionParameters.TryGetValue(param, out var v) ? v : (double?)null; }
        public void SetConstructionParamMinimum(ConstructionParam param, double value) { _paramMinimum[param] = value; }
        public void SetConstructionParamMaximum(ConstructionParam param, double value) { _paramMaximum[param] = value; }
        public void UpdateAxisVisualizationDeferredForceNow() { }
        // Construction parameters of the tooth: what a caller sets is handed back; unset reads as the default or NaN.
        private readonly System.Collections.Generic.Dictionary<ConstructionParam, double> _oldParams = new System.Collections.Generic.Dictionary<ConstructionParam, double>();
        private readonly System.Collections.Generic.Dictionary<ConstructionParam, double> _paramMinimum = new System.Collections.Generic.Dictionary<ConstructionParam, double>();
        private readonly System.Collections.Generic.Dictionary<ConstructionParam, double> _paramMaximum = new System.Collections.Generic.Dictionary<ConstructionParam, double>();
        private readonly System.Collections.Generic.Dictionary<ConstructionParam, double> _paramStepSize = new System.Collections.Generic.Dictionary<ConstructionParam, double>();
        private static double? Lookup(System.Collections.Generic.Dictionary<ConstructionParam, double> d, ConstructionParam param)
        {
            double v;
            return d.TryGetValue(param, out v) ? v : (double?)null;
        }
        public double? LoadOldStoredConstructionParamFromHiddenStorage(ConstructionParam param) => Lookup(_oldParams, param);
        public void StoreOldConstructionParamInHiddenStorage(ConstructionParam param, double value) { _oldParams[param] = value; }
        public double GetConstructionParamMinimum(ConstructionParam param) => GetConstructionParamMinimumOrNaN(param);
        public double GetConstructionParamMaximum(ConstructionParam param) => GetConstructionParamMaximumOrNaN(param);
        public double GetConstructionParamMinimumOrNaN(ConstructionParam param) => Lookup(_paramMinimum, param) ?? double.NaN;
        public double GetConstructionParamMaximumOrNaN(ConstructionParam param) => Lookup(_paramMaximum, param) ?? double.NaN;
        public double GetConstructionParamStepSizeOrNaN(ConstructionParam param) => Lookup(_paramStepSize, param) ?? double.NaN;
        public void SetConstructionParamStepSize(ConstructionParam param, double value) { _paramStepSize[param] = value; }
        private readonly System.Collections.Generic.Dictionary<ConstructionParam, int> _paramBackupCount = new System.Collections.Generic.Dictionary<ConstructionParam, int>();
        public void Debug_UpdateConstructionParamBackupCount(ConstructionParam param, bool added)
        {
            int n;
            _paramBackupCount.TryGetValue(param, out n);
            _paramBackupCount[param] = n + (added ? 1 : -1);
        }
        public bool PreconditionedGingiva { get; set; }
        public ToothPart PartOfHighestLevel { get; set; }
        public ToothPartType ToothPartTypeOfHighestLevel => PartOfHighestLevel != null ? PartOfHighestLevel.PartType : default(ToothPartType);
        public ToothAxisBackupToken ToothAxisBackupGenerateToken() => new ToothAxisBackupToken();
        public void ToothAxisBackupRevertToOldToken(ToothAxisBackupToken token) { }
        public string MaterialNameOverpress { get; set; }
        public string MaterialAbutment { get; set; }
        /// <summary>A null value removes the parameter from the tooth.</summary>
        public void SetConstructionParam(ConstructionParam p, double? value)
        {
            if (value.HasValue)
                ConstructionParams[p] = value.Value;
            else
                ConstructionParams.Remove(p);
        }
        public List<ToothPart> GetPartsOfTypes(params ToothPartType[] types) => GetPartsOfTypes((IEnumerable<ToothPartType>)types);
        public KeyValuePair<string, string>? DentalProjectMarginFile { get; set; }
        public KeyValuePair<string, string>? DentalProjectImplantReferenceFile { get; set; }
        public KeyValuePair<string, string>? DentalProjectImplantPositionFile { get; set; }
        public HashSet<ConstructionParam> UsedConstructionParams { get; } = new HashSet<ConstructionParam>();
        public void SetConstructionParamAsInteger(ConstructionParam param, int value)
        {
            ConstructionParams[param] = value;
            UsedConstructionParams.Add(param);
        }
        // Moves the values of parameters saved under a number that now names another parameter.
        public void OnDeserializeApplyUnknownConstructionParamTypeToNameMap(Dictionary<int, ConstructionParam> replacementRule)
        {
            foreach (var rule in replacementRule)
            {
                var oldKey = (ConstructionParam)rule.Key;
                double value;
                if (ConstructionParams.TryGetValue(oldKey, out value))
                {
                    ConstructionParams.Remove(oldKey);
                    ConstructionParams[rule.Value] = value;
                }
                if (UsedConstructionParams.Remove(oldKey))
                {
                    UsedConstructionParams.Add(rule.Value);
                }
            }
        }
        public bool ContainsPartType(ToothPartType type) => GetPartByType(type) != null;
    }
}
