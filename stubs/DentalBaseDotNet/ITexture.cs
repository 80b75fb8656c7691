// Stand-in for the host program's DentalBaseDotNet.ITexture; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public interface ITexture
    {
        int Dimension { get; }
        int Width { get; }
        int Height { get; }
        System.Drawing.Bitmap SaveToBitmap();
        string OriginalFileExtension { get; }
        System.ReadOnlyMemory<byte> OriginalDataBlob { get; }
    }
}
