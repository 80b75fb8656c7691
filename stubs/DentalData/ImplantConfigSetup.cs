// Stand-in for the host program's DentalData.ImplantConfigSetup; it declares what DentalHelperLib uses of it.
namespace DentalData
{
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
    }
}
