// Stand-in for the host program's DentalData.DensityReferenceChangedEventArgs; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class DensityReferenceChangedEventArgs
    {
        public DensityReferenceType ChangedReference { get; set; }
        public float newValue { get; set; }
    }
}
