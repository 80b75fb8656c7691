// Stand-in for the host program's DentalData.Image2DPart; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    // A data holder: a 2D image part with its parent image and clipped images.
    [System.Serializable]
    public class Image2DPart : ToothPart
    {
        public Image2DPart() { }
        public Image2DPart(Scene scene, Image2DPart source) : base(scene)
        {
            ParentImage = source.ParentImage;
            ClippedParts = source.ClippedParts == null ? null : new System.Collections.Generic.List<Image2DPart>(source.ClippedParts);
        }
        public Image2DPart ParentImage { get; set; }
        public System.Collections.Generic.List<Image2DPart> ClippedParts { get; set; }
        public bool ResetViewDirectionOnDoubleclick { get; private set; }
        public void EnableResetViewDirectionOnDoubleclick() { ResetViewDirectionOnDoubleclick = true; }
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
