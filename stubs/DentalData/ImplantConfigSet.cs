// Stand-in for the host program's DentalData.ImplantConfigSet; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ImplantConfigSet
    {
        public ImplantConfig ImplantConfig { get; set; }
        public ImplantConfigSet(ImplantConfig implantConfig, ToothPart toothPartLoadedFromThisConfig) { ImplantConfig = implantConfig; ToothPartLoadedFromThisConfig = toothPartLoadedFromThisConfig; }
        public ToothPart ToothPartLoadedFromThisConfig { get; set; }
    }
}
