// Stand-in for the host program's DentalData.Config.Processor; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public partial class Config
    {
        public class Processor
        {
        }
    }
}
