// Stand-in for the host program's DentalConfig.OnMeshChangedEvent; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public delegate void OnMeshChangedEvent(object sender, System.EventArgs e);
}
