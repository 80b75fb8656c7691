// Stand-in for the host program's DentalData.ImplantConfigSetup; it declares what DentalHelperLib uses of it.
using System.Collections.Generic;
namespace DentalData
{
    [System.Serializable]
    public class ImplantConfigSetup
    {
        public ImplantConfigSet ImplantSet { get; set; }

        public ImplantConfigSet AnchorPinSet { get; set; }

        /// <summary>The configurations of the tooth's parts by part type; a caller puts them here.</summary>
        public System.Collections.Generic.Dictionary<ToothPartType, ImplantConfig> Configs { get; } = new System.Collections.Generic.Dictionary<ToothPartType, ImplantConfig>();

        public ImplantConfig GetConfig(ToothPartType type)
        {
            return Configs.TryGetValue(type, out ImplantConfig config) ? config : null;
        }
        private readonly ImplantConfigSetList _currentImplantConfigSetup = new ImplantConfigSetList();
        public ImplantConfigSetList CurrentImplantConfigSetup => _currentImplantConfigSetup;
        public class ImplantConfigSetList : List<ImplantConfigSet> { public new IEnumerable<ImplantConfigSet> Reverse() { for (int i = Count - 1; i >= 0; i--) yield return this[i]; } }
        public ImplantConfigSet TopMost => CurrentImplantConfigSetup.Count > 0 ? CurrentImplantConfigSetup[CurrentImplantConfigSetup.Count - 1] : null;
        public bool IsAbutmentSupportPartOfSetup => _currentImplantConfigSetup.Exists(c => c.ToothPartLoadedFromThisConfig != null && (c.ToothPartLoadedFromThisConfig.PartType == ToothPartType.AbutmentSupport || c.ToothPartLoadedFromThisConfig.PartType == ToothPartType.StockAbutmentSupport));
        public List<ImplantConfigSet> AddConfigToCorrectPositionAndReturnIncompatibleConfigs(ImplantConfigSet configSet) { _currentImplantConfigSetup.Add(configSet); return new List<ImplantConfigSet>(); }
        public List<ImplantConfigSet> RemoveConfigAndReturnIncompatibleConfigs(ImplantConfigSet configSet) { _currentImplantConfigSetup.Remove(configSet); return new List<ImplantConfigSet>(); }
        public List<ImplantConfigSet> ReplaceConfigAndReturnIncompatibleConfigs(ImplantConfigSet configSet) { _currentImplantConfigSetup.RemoveAll(c => c.ToothPartLoadedFromThisConfig != null && configSet.ToothPartLoadedFromThisConfig != null && c.ToothPartLoadedFromThisConfig.PartType == configSet.ToothPartLoadedFromThisConfig.PartType); _currentImplantConfigSetup.Add(configSet); return new List<ImplantConfigSet>(); }
    }
}
