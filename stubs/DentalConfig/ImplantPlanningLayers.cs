// Stand-in for the host program's DentalConfig.ImplantPlanningLayers; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public enum ImplantPlanningLayers
    {
        ImplantDirections,
        ManipulationHint,
        PanoramaDebugLayer
    }
}
