// Stand-in for the host program's DentalConfig.ProcessFactory; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class ProcessFactory
    {
        public static void Start(string fileName) { }
    }
}
