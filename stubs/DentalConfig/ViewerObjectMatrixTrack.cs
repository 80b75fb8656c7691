// Stand-in for the host program's DentalConfig.ViewerObjectMatrixTrack; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class ViewerObjectMatrixTrack : Track
    {
        public ViewerObjectMatrixTrack(DentalBaseDotNet.ViewerObject viewerObject) { }
    }
}
