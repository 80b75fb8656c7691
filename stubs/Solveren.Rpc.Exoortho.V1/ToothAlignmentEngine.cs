// Stand-in for the host program's Solveren.Rpc.Exoortho.V1.ToothAlignmentEngine; it declares what DentalHelperLib uses of it.
namespace Solveren.Rpc.Exoortho.V1
{
    public enum ToothAlignmentEngine
    {
        FiPos_Premium,
        FiPos_Standard,
        NotSet
    }
}
