// Stand-in for the host program's DentalData.ArticulatorChangedEventHandler; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public delegate void ArticulatorChangedEventHandler(object sender, DentalConfig.ArticulatorEventArgs e);
}
