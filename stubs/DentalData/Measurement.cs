// Stand-in for the host program's DentalData.Measurement; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class Measurement
    {
        public bool IsValid { get; set; }
        public MeasurementViewInformation MeasurementViewInformation { get; set; }
    }
}
