// Stand-in for the host program's DentalConfig.MatrixFrame; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class MatrixFrame
    {
    }
}
