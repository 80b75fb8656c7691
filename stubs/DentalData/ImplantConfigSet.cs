// Stand-in for the host program's DentalData.ImplantConfigSet; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    [System.Serializable]
    public class ImplantConfigSet
    {
        public ImplantConfig FixationConfig { get; set; }
    }
}
