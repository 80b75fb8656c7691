// Stand-in for the host program's DentalData.ScaleSettings; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    /// <summary>
    /// A plain holder in this stub: nothing here reads or checks these values.
    /// </summary>
    public class ScaleSettings
    {
        public bool AdaptiveGrid { get; set; }
        public bool AutoLayout { get; set; }
        public bool DrawInForeground { get; set; }
        public bool Enabled { get; set; }
        public float FontSize { get; set; }
        public bool GridEnabled { get; set; }
        public DentalBaseDotNet.Vec3 GridOrigin { get; set; }
        public double HorizontalPixelPerMm { get; set; }
        public double VerticalPixelPerMm { get; set; }
        public double MaxScaleHeight { get; set; }
        public double MaxScaleWidth { get; set; }
        public DentalBaseDotNet.Vec3 ScalePosition { get; set; }
        public bool UseDPIScalingAwareFontSize { get; set; }
        public int CmTickHeightInPixel { get; set; }
        public int HalfCmTickHeightInPixel { get; set; }
        public int MmTickHeightInPixel { get; set; }
        public int ScaleLineThickness { get; set; }
        public int ScaleLineBorderWidth { get; set; }
    }
}
