// Stand-in for the host program's DentalData.SurgicalGuideDesignInformation; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class SurgicalGuideDesignInformation
    {
    }
}
