// Stand-in for the host program's DentalData.ToothPartChangedEventHandler; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public delegate void ToothPartChangedEventHandler(object sender, ChangedEventArgs e);
}
