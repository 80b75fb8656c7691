// Stand-in for the host program's DentalData.ApplicationSettingsProviderCAD; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ApplicationSettingsProviderCAD
    {
    }
}
