// Stand-in for the host program's DentalData.InterdentalDistance; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class InterdentalDistance
    {
        public int ToothFdi1 { get; set; }
        public int ToothFdi2 { get; set; }
        public float Distance { get; set; }
        public Solveren.Rpc.Exoortho.V1.InterdentalDistanceType DistanceType { get; set; }
        public InterdentalDistance(int toothFdi1, int toothFdi2, float distance, Solveren.Rpc.Exoortho.V1.InterdentalDistanceType distanceType) { ToothFdi1 = toothFdi1; ToothFdi2 = toothFdi2; Distance = distance; DistanceType = distanceType; }
    }
}
