// Stand-in for the host program's DentalConfig.OnViewerInitializationState; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class OnViewerInitializationState
    {
    }
}
