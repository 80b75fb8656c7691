// Stand-in for the host program's DentalConfig.MathUtils.OpgImage; it declares what DentalHelperLib uses of it.
namespace DentalConfig.MathUtils
{
    public class OpgImage
    {
        public System.Drawing.Image Image { get; set; }
    }
}
