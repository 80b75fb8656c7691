// Stand-in for the host program's DentalData.ImplantConfigSet; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    [System.Serializable]
    public class ImplantConfigSet
    {
        public ImplantConfig FixationConfig { get; set; }
        public ImplantConfig ImplantConfig { get; set; }
        public ImplantConfigSet(ImplantConfig implantConfig, ToothPart toothPartLoadedFromThisConfig) { ImplantConfig = implantConfig; ToothPartLoadedFromThisConfig = toothPartLoadedFromThisConfig; }
        public ToothPart ToothPartLoadedFromThisConfig { get; set; }
    }
}
