// Stand-in for the host program's DentalData.ImplantDependentMeasurementViewInformation; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ImplantDependentMeasurementViewInformation : MeasurementViewInformation
    {
        public int ToothNumber { get; set; }
    }
}
