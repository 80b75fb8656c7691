// Stand-in for the host program's DentalConfig.MatrixFrame; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class MatrixFrame
    {
        public MatrixFrame(DentalBaseDotNet.Matrix4 matrix) { Matrix = matrix; }
        public DentalBaseDotNet.Matrix4 Matrix { get; }
    }
}
