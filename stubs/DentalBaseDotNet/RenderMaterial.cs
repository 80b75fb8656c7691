// Stand-in for the host program's DentalBaseDotNet.RenderMaterial; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class RenderMaterial
    {
        public System.Drawing.Color ColorDiffuse { get; set; }
        public double BackSideColorScaling { get; set; }
        public double ColorShininess { get; set; }
        public System.Drawing.Color ColorAmbient { get; set; }
        public System.Drawing.Color ColorEmissive { get; set; }
        public System.Drawing.Color ColorSpecular { get; set; }
        public static RenderMaterial GetDefaultRenderMaterial(System.Drawing.Color colorDiffuse) { return new RenderMaterial { ColorDiffuse = colorDiffuse }; }
    }
}
