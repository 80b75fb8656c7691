// Stand-in for the host program's DentalBaseDotNet.ToothSegmentationDotNet; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class ToothSegmentationDotNet
    {
        // Segmentation is engine work: it reports failure.
        public static RetVal InlayToothSegmentation(DentalData.ToothPart scan, DentalData.ToothPart result, int toothNumber, bool flag, Vec3 axis)
        {
            return default(RetVal);
        }
    }
}
