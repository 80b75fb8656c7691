// Stand-in for the host program's DentalBaseDotNet.FeatureLabelBackup; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class FeatureLabelBackup
    {
    }
}
