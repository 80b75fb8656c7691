// Stand-in for the host program's DentalBaseDotNet.ThimbleCrownDesignMode; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public enum ThimbleCrownDesignMode
    {
        CreateBasedOnLibrarySettings
    }
}
