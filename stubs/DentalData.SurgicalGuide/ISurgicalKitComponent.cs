// Stand-in for the host program's DentalData.SurgicalGuide.ISurgicalKitComponent; it declares what DentalHelperLib uses of it.
namespace DentalData.SurgicalGuide
{
    public interface ISurgicalKitComponent
    {
    }
}
