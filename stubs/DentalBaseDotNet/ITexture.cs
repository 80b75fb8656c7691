// Stand-in for the host program's DentalBaseDotNet.ITexture; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    /// <summary>
    /// The factory methods return textures with only Dimension and Width set, ignoring the scene,
    /// colours, clamping and range; SaveToBitmap gives null, and Dispose does nothing.
    /// </summary>
    public class ITexture : System.IDisposable
    {
        public string Name { get; set; }
        public int Dimension { get; set; }
        public int Width { get; set; }
        public ABox3 CustomUserArea { get; set; }
        public ABox3 CustomUserArea2 { get; set; }
        public bool HackCustomUserAreaClamping { get; set; }
        // A texture handle without pixels: filling it is engine work.
        public static ITexture CreateFalseColorTexture1D(DentalData.Scene scene, bool inverted, System.Drawing.Color below, System.Drawing.Color above, int width, bool withoutClamping, double min = 0, double max = 0)
        {
            return new ITexture { Dimension = 1, Width = width };
        }
        public static ITexture CreateFalseColorWithoutGreenTexture1D(DentalData.Scene scene, bool inverted, System.Drawing.Color below, System.Drawing.Color above, int width, bool withoutClamping)
        {
            return new ITexture { Dimension = 1, Width = width };
        }
        public static ITexture CreateTwoColorTexture1D(DentalData.Scene scene, System.Drawing.Color first, System.Drawing.Color second)
        {
            return new ITexture { Dimension = 1, Width = 2 };
        }
        public void Dispose()
        {
        }
        public int Height { get; set; }
        // No texture data here: nothing to save.
        public System.Drawing.Bitmap SaveToBitmap() { return null; }
        public string OriginalFileExtension { get; set; }
        public System.ReadOnlyMemory<byte> OriginalDataBlob { get; set; }
    }
}
