// Stand-in for the host program's DentalData.ScaleSettings; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ScaleSettings
    {
        public int FontSize { get; set; }
        public bool UseDPIScalingAwareFontSize { get; set; }
        public bool Enabled { get; set; }
        public int CmTickHeightInPixel { get; set; }
        public int HalfCmTickHeightInPixel { get; set; }
        public int MmTickHeightInPixel { get; set; }
        public int ScaleLineThickness { get; set; }
        public int ScaleLineBorderWidth { get; set; }
        public bool AdaptiveGrid { get; set; }
    }
}
