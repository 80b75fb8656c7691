// Stand-in for the host program's DentalData.ImplantPlanning.ToothSetup; it declares what DentalHelperLib uses of it.
namespace DentalData.ImplantPlanning
{
    public class ToothSetup
    {
        public ImplantType ImplantType { get; set; }
        public ReconstructionType ReconstructionType { get; set; }
        public int ToothNumberFDI { get; set; }
    }
}
