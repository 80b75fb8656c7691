// Stand-in for the host program's DentalData.ImplantPlanning.AnchorPin; it declares what DentalHelperLib uses of it.
namespace DentalData.ImplantPlanning
{
    [System.Serializable]
    public class AnchorPin : DentalData.ToothPart
    {
        public DentalData.Tooth ArtificialTooth { get; set; }
    }
}
