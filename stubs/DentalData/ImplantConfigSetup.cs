// Stand-in for the host program's DentalData.ImplantConfigSetup; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    [System.Serializable]
    public class ImplantConfigSetup
    {
        private System.Collections.Generic.Dictionary<ToothPartType, ImplantConfig> _configs = new System.Collections.Generic.Dictionary<ToothPartType, ImplantConfig>();
        public ImplantConfig GetConfig(ToothPartType partType) { ImplantConfig c; return _configs.TryGetValue(partType, out c) ? c : null; }
    }
}
