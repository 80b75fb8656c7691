// Stand-in for the host program's DentalConfig.OnMeshChangedEvent; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public delegate void OnMeshChangedEvent(DentalBaseDotNet.ViewerObject objThatChanged, bool meshCoordinateSystemTransformationChanged, bool vertexPositionDataChanged, bool triangleIndexDataChanged, int meshChangeIdentifier, ref bool sendLaterAgainPlease);
}
