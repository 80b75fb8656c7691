// Stand-in for the host program's DentalData.TextureMaterialMode; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public enum TextureMaterialMode
    {
        Blend,
        REPLACE_ALL_2,
        VisualizeDistanceToAntagonistsMode
    }
}
