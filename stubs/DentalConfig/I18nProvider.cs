// Stand-in for the host program's DentalConfig.I18nProvider; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class I18nProvider
    {
    }
}
