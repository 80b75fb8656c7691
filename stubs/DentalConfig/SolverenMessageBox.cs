// Stand-in for the host program's DentalConfig.SolverenMessageBox; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class SolverenMessageBox
    {
        public static void Show(string message)
        {
            System.Diagnostics.Trace.WriteLine(message);
        }
    }
}
