// Stand-in for the host program's DentalData.ChangedEventArgs; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ChangedEventArgs : System.EventArgs
    {
        public ToothPart Part { get; set; }
        public bool? WasAdded { get; set; }
        public ToothChangedReason Reasons { get; set; }
        public System.Collections.Generic.List<Tooth> EventRaisedForTheseTeeth { get; set; }
    }
}
