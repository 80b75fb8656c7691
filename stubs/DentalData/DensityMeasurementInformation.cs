// Stand-in for the host program's DentalData.DensityMeasurementInformation; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class DensityMeasurementInformation : BaseMeasurementInformation
    {
        public float AverageDensity { get; }
        public double DensityMeasurementDiameter { get; }
        public DensityMeasurementInformation(BaseMeasurementInformation inner, float averageDensity, double diameter) : base(inner)
        {
            AverageDensity = averageDensity;
            DensityMeasurementDiameter = diameter;
        }
    }
}
