// Stand-in for the host program's DentalData.ToothChangedEventHandler; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public delegate void ToothChangedEventHandler(object sender, ChangedEventArgs e);
}
