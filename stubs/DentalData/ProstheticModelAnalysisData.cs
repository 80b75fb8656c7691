// Stand-in for the host program's DentalData.ProstheticModelAnalysisData; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ProstheticModelAnalysisData
    {
    }
}
