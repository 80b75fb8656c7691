// Stand-in for the host program's DentalConfig.MathUtils.DicomWindow; it declares what DentalHelperLib uses of it.
namespace DentalConfig.MathUtils
{
    public class DicomWindow
    {
        public double Min { get; set; }
        public double Max { get; set; }
        public double Width => Max - Min;
    }
}
