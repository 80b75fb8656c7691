// Stand-in for the host program's Solveren.Rpc.Exoortho.V1.InterdentalDistanceType; it declares what DentalHelperLib uses of it.
namespace Solveren.Rpc.Exoortho.V1
{
    public enum InterdentalDistanceType
    {
        DistanceOutsideOfExpectedRange,
        DistanceTooSmall,
        NotSet,
        TryingToAdjustDistance
    }
}
