// Stand-in for the host program's DentalData.AngleMeasurementInformation; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class AngleMeasurementInformation : BaseMeasurementInformation
    {
        public DentalBaseDotNet.Vec3 AngleCenter { get; }
        public double Angle { get; }
        public AngleMeasurementInformation(DistanceMeasurementInformation inner, DentalBaseDotNet.Vec3 angleCenter, double angle) : base(inner)
        {
            AngleCenter = angleCenter;
            Angle = angle;
        }
    }
}
