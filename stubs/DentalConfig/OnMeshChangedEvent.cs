// Stand-in for the host program's DentalConfig.OnMeshChangedEvent; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public delegate void OnMeshChangedEvent(DentalBaseDotNet.ViewerObject objThatChanged, bool MeshCoordinateSystemTransformationChanged, bool VertexPositionDataChanged, bool TriangleIndexDataChanged, int MeshChangeIdentifier, ref bool sendLaterAgainPlease);
}
