// Stand-in for the host program's DentalData.DistanceMeasurementInformation; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class DistanceMeasurementInformation : BaseMeasurementInformation
    {
        public DentalBaseDotNet.Vec3 End { get; }
        public double Distance { get; }
        public DistanceMeasurementInformation(BaseMeasurementInformation inner, DentalBaseDotNet.Vec3 end, double distance) : base(inner)
        {
            End = end;
            Distance = distance;
        }
    }
}
