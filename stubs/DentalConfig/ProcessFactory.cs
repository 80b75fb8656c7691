// Stand-in for the host program's DentalConfig.ProcessFactory; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class ProcessFactory
    {
        /// <summary>Host: opens a file with its program; the stand-in opens nothing.</summary>
        public static System.Diagnostics.Process Start(string fileName)
        {
            return null;
        }
    }
}
