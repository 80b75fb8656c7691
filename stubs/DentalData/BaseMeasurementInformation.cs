// Stand-in for the host program's DentalData.BaseMeasurementInformation; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class BaseMeasurementInformation
    {
        public DentalBaseDotNet.Vec3 Start { get; }
        public BaseMeasurementInformation Inner { get; }
        public BaseMeasurementInformation(DentalBaseDotNet.Vec3 start)
        {
            Start = start;
        }
        protected BaseMeasurementInformation(BaseMeasurementInformation inner)
        {
            Inner = inner;
            Start = inner.Start;
        }
    }
}
