// Stand-in for the host program's DentalBaseDotNet.TreatmentPlanOptions; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class TreatmentPlanOptions
    {
    }
}
