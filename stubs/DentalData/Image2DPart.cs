// Stand-in for the host program's DentalData.Image2DPart; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class Image2DPart
    {
        public Image2DPart(Scene scene, System.Drawing.Bitmap image, bool ownsImage, string name)
        {
            Image = image;
        }

        public System.Drawing.Bitmap Image { get; }

        public DentalBaseDotNet.OBox3 BoundingBox { get; set; }

        public DentalBaseDotNet.Matrix4 MatrixToWorld { get; set; }

        public string NameShort { get; set; }
    }
}
