// Stand-in for the host program's DentalData.ToothProcessorException; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ToothProcessorException : System.Exception
    {
    }
}
