// Stand-in for the host program's DentalData.Tooth; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    // A data holder: a tooth's number, reconstruction type, parts and construction parameters.
    [System.Serializable]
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
        public Jaw Jaw { get; set; }
        public ReconstructionType ReconstructionType { get; set; } = ReconstructionType.invalid;
        private System.Collections.Generic.List<ToothPart> _parts = new System.Collections.Generic.List<ToothPart>();
        public System.Collections.Generic.List<ToothPart> Parts => _parts;
        public void AddPart(ToothPart part)
        {
            if (!_parts.Contains(part))
            {
                _parts.Add(part);
            }
            if (!part.Teeth.Contains(this))
            {
                part.Teeth.Add(this);
            }
        }
        public void RemovePart(ToothPart part)
        {
            _parts.Remove(part);
            part.Teeth.Remove(this);
        }
        public ToothPart this[ToothPartType type] => _parts.Find(p => p.PartType == type);
        public System.Collections.Generic.List<ToothPart> GetPartsOfTypes(params ToothPartType[] types)
        {
            return _parts.FindAll(p => System.Array.IndexOf(types, p.PartType) >= 0);
        }
        public ImplantConfigSetup ImplantConfigSetup { get; set; }
        public ImplantConfig ImplantConfig { get; set; }
        public ImplantConfigSet ImplantConfigs { get; set; }
        public System.Collections.Generic.KeyValuePair<string, string>? DentalProjectMarginFile { get; set; }
        public System.Collections.Generic.KeyValuePair<string, string>? DentalProjectImplantReferenceFile { get; set; }
        public System.Collections.Generic.KeyValuePair<string, string>? DentalProjectImplantPositionFile { get; set; }
        private System.Collections.Generic.Dictionary<ConstructionParam, double> _constructionParameters = new System.Collections.Generic.Dictionary<ConstructionParam, double>();
        public System.Collections.Generic.Dictionary<ConstructionParam, double> ConstructionParameters => _constructionParameters;
        private System.Collections.Generic.HashSet<ConstructionParam> _usedConstructionParams = new System.Collections.Generic.HashSet<ConstructionParam>();
        public System.Collections.Generic.HashSet<ConstructionParam> UsedConstructionParams => _usedConstructionParams;
        public void SetConstructionParamAsInteger(ConstructionParam param, int value)
        {
            _constructionParameters[param] = value;
            _usedConstructionParams.Add(param);
        }
        public T GetConstructionParamAsEnum<T>(ConstructionParam param, T defaultValue) where T : struct, System.Enum
        {
            double value;
            if (!_constructionParameters.TryGetValue(param, out value))
            {
                return defaultValue;
            }
            return (T)System.Enum.ToObject(typeof(T), (int)value);
        }
        // Moves the values of parameters saved under a number that now names another parameter.
        public void OnDeserializeApplyUnknownConstructionParamTypeToNameMap(System.Collections.Generic.Dictionary<int, ConstructionParam> replacementRule)
        {
            foreach (var rule in replacementRule)
            {
                var oldKey = (ConstructionParam)rule.Key;
                double value;
                if (_constructionParameters.TryGetValue(oldKey, out value))
                {
                    _constructionParameters.Remove(oldKey);
                    _constructionParameters[rule.Value] = value;
                }
                if (_usedConstructionParams.Remove(oldKey))
                {
                    _usedConstructionParams.Add(rule.Value);
                }
            }
        }
    }
}
