// Stand-in for the host program's DentalData.ToothSegmentationInformation; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ToothSegmentationInformation
    {
        public DentalBaseDotNet.Vec3 Position { get; set; }
        public int ToothNumber { get; set; }
    }
}
