// Stand-in for the host program's DentalData.MeasurementViewInformation: the view a measurement was taken in.
namespace DentalData
{
    public class MeasurementViewInformation
    {
        public int ViewType { get; set; }
    }
}
