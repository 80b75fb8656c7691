// Stand-in for the host program's DentalData.OnViewerFreeformMovementEventHandler; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public delegate void OnViewerFreeformMovementEventHandler(DentalBaseDotNet.ViewerObject vobj, DentalBaseDotNet.Matrix4 relativeMatrix, DentalBaseDotNet.ViewerObject vobjThatWasOriginallyMovedByMouseIfDifferent);
}
