// Stand-in for the host program's DentalData.ChangedEventArgs; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ChangedEventArgs
    {
        public ToothPart Part { get; set; }
        public bool? WasAdded { get; set; }
    }
}
