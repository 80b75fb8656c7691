// Stand-in for the host program's DentalData.AnchorPinDependentMeasurementViewInformation; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class AnchorPinDependentMeasurementViewInformation : MeasurementViewInformation
    {
        public string PinIndex { get; set; }
    }
}
