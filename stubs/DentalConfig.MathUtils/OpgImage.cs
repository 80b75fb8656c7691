// Stand-in for the host program's DentalConfig.MathUtils.OpgImage; it declares what DentalHelperLib uses of it.
namespace DentalConfig.MathUtils
{
    public class OpgImage
    {
        public System.Drawing.Image Image { get; set; }
        public OpgImage() { }
        public OpgImage(System.Drawing.Image image, string caption) { Image = image; Caption = caption; }
        public string Caption { get; set; }
    }
}
