// Stand-in for the host program's DentalBaseDotNet.BackgroundGradient; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    /// <summary>
    /// The full constructor sets m_Enabled; the empty one leaves every value at its default.
    /// </summary>
    public class BackgroundGradient
    {
        public BackgroundGradient() { }
        public BackgroundGradient(System.Drawing.Color colorStart, System.Drawing.Color colorEnd, double angle, double startOffset, double endOffset) { ColorStart = colorStart; ColorEnd = colorEnd; this.angle = angle; this.startOffset = startOffset; this.endOffset = endOffset; m_Enabled = true; }
        public System.Drawing.Color ColorStart { get; set; }
        public System.Drawing.Color ColorEnd { get; set; }
        public double angle { get; set; }
        public double startOffset { get; set; }
        public double endOffset { get; set; }
        public bool m_Enabled { get; set; }
    }
}
