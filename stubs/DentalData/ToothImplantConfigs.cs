// Stand-in for the host program's implant configurations of a DentalData.Tooth (Tooth.ImplantConfigs); it declares what DentalHelperLib uses of it.
namespace DentalData
{
    [System.Serializable]
    public class ToothImplantConfigs
    {
        public ImplantConfig ImplantForImplantPlanningConfig { get; set; }
        public ImplantConfig StockAbutmentConfig { get; set; }
        public ImplantConfig AbutmentInterfaceConfig { get; set; }
        public ImplantConfig FixationConfig { get; set; }
    }
}
