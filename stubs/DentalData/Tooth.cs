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
        public Jaw Jaw { get; set; }
        public int ToothNumber { get; set; }
        public bool? IsUpper { get; set; }
        public bool? IsLower { get; set; }
        public bool IsMultidie { get; set; }
        public bool HasValidToothNumber => ToothNumber > 0;
        public System.Collections.Generic.List<ToothPart> Parts { get; } = new System.Collections.Generic.List<ToothPart>();
        public ReconstructionType ReconstructionType { get; set; }
        public ImplantType ImplantType { get; set; }
        public ToothPart this[ToothPartType type] => Parts.Find(p => p.PartType == type);
        public System.Collections.Generic.List<ToothPart> GetAllPartsByType(System.Collections.Generic.IEnumerable<ToothPartType> types)
        {
            return Parts.FindAll(p => System.Linq.Enumerable.Contains(types, p.PartType));
        }
        /// <summary>Maps a tooth number to a sortable number; here the number itself.</summary>
        public static int TOOTH_NUMBER_TO_EXTENDED(int toothNumber) => toothNumber;
        public void UpdateAxisVisualizationDeferredForceNow() { }
        // Construction parameters of the tooth: what a caller sets is handed back; unset reads as the default or NaN.
        private readonly System.Collections.Generic.Dictionary<ConstructionParam, double> _params = new System.Collections.Generic.Dictionary<ConstructionParam, double>();
        private readonly System.Collections.Generic.Dictionary<ConstructionParam, double> _oldParams = new System.Collections.Generic.Dictionary<ConstructionParam, double>();
        private readonly System.Collections.Generic.Dictionary<ConstructionParam, double> _paramMinimum = new System.Collections.Generic.Dictionary<ConstructionParam, double>();
        private readonly System.Collections.Generic.Dictionary<ConstructionParam, double> _paramMaximum = new System.Collections.Generic.Dictionary<ConstructionParam, double>();
        private readonly System.Collections.Generic.Dictionary<ConstructionParam, double> _paramStepSize = new System.Collections.Generic.Dictionary<ConstructionParam, double>();
        private static double? Lookup(System.Collections.Generic.Dictionary<ConstructionParam, double> d, ConstructionParam param)
        {
            double v;
            return d.TryGetValue(param, out v) ? v : (double?)null;
        }
        public double? GetConstructionParamIfSet(ConstructionParam param, bool useOldStoredConstructionParam = false) => Lookup(useOldStoredConstructionParam ? _oldParams : _params, param);
        public double GetConstructionParam(ConstructionParam param, bool useOldStoredConstructionParam = false)
        {
            double d;
            return GetConstructionParamIfSet(param, useOldStoredConstructionParam) ?? (Config.DefaultParameters.TryGetValue(param, out d) ? d : double.NaN);
        }
        public void SetConstructionParam(ConstructionParam param, double? value)
        {
            if (value.HasValue)
                _params[param] = value.Value;
            else
                _params.Remove(param);
        }
        public double? LoadOldStoredConstructionParamFromHiddenStorage(ConstructionParam param) => Lookup(_oldParams, param);
        public void StoreOldConstructionParamInHiddenStorage(ConstructionParam param, double value) { _oldParams[param] = value; }
        public double GetConstructionParamMinimum(ConstructionParam param) => GetConstructionParamMinimumOrNaN(param);
        public double GetConstructionParamMaximum(ConstructionParam param) => GetConstructionParamMaximumOrNaN(param);
        public double GetConstructionParamMinimumOrNaN(ConstructionParam param) => Lookup(_paramMinimum, param) ?? double.NaN;
        public double GetConstructionParamMaximumOrNaN(ConstructionParam param) => Lookup(_paramMaximum, param) ?? double.NaN;
        public double GetConstructionParamStepSizeOrNaN(ConstructionParam param) => Lookup(_paramStepSize, param) ?? double.NaN;
        public void SetConstructionParamMinimum(ConstructionParam param, double value) { _paramMinimum[param] = value; }
        public void SetConstructionParamMaximum(ConstructionParam param, double value) { _paramMaximum[param] = value; }
        public void SetConstructionParamStepSize(ConstructionParam param, double value) { _paramStepSize[param] = value; }
        public System.Collections.Generic.Dictionary<ConstructionParam, double> ConstructionParameters => _params;
        private readonly System.Collections.Generic.Dictionary<ConstructionParam, int> _paramBackupCount = new System.Collections.Generic.Dictionary<ConstructionParam, int>();
        public void Debug_UpdateConstructionParamBackupCount(ConstructionParam param, bool added)
        {
            int n;
            _paramBackupCount.TryGetValue(param, out n);
            _paramBackupCount[param] = n + (added ? 1 : -1);
        }
        public bool PreconditionedGingiva { get; set; }
        public ReconstructionType? RemovedReconstructionType { get; set; }
        public DentalBaseDotNet.Vec3 AxisMesial { get; set; }
        public DentalBaseDotNet.Vec3 AxisOcclusal { get; set; }
        public ToothPart PartOfHighestLevel { get; set; }
        public ToothPartType ToothPartTypeOfHighestLevel => PartOfHighestLevel != null ? PartOfHighestLevel.PartType : default(ToothPartType);
        public ToothAxisBackupToken ToothAxisBackupGenerateToken() => new ToothAxisBackupToken();
        public void ToothAxisBackupRevertToOldToken(ToothAxisBackupToken token) { }
        public bool IsPart(ToothPart part) => Parts.Contains(part);
        public void AddPart(ToothPart part)
        {
            if (!Parts.Contains(part))
                Parts.Add(part);
            part.Tooth = this;
        }
        public void RemovePart(ToothPart part)
        {
            Parts.Remove(part);
            if (part.Tooth == this)
                part.Tooth = null;
        }
        public string MaterialName { get; set; }
        public string MaterialNameOverpress { get; set; }
        public string MaterialAbutment { get; set; }
    }
}
