// Stand-in for the host program's DentalData.DicomVisualizationRestrictions; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public enum DicomVisualizationRestrictions
    {
        NoRestrictions
    }
}
