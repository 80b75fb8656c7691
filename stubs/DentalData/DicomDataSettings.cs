// Stand-in for the host program's DentalData.DicomDataSettings; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class DicomDataSettings
    {
        public delegate void ReferenceChangedEventHandler(object sender, DensityReferenceChangedEventArgs args);
        public event ReferenceChangedEventHandler DensityReferenceChanged;
        public double CurrentXRayThreshold { get; set; }
        public float? ReferenceForBone { get; set; }
        public double? ReferenceForThreshold { get; set; }
    }
}
