// Stand-in for the host program's DentalData.ExoceptionHandler; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ExoceptionHandler
    {
        // No dialog here: plain stand-in, nothing is shown.
        public static void ShowErrorMessage(System.Exception exception, object owner) { }
    }
}
