// Stand-in for the host program's DentalBaseDotNet.ITexture; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public interface ITexture
    {
        int Dimension { get; }
    }
}
