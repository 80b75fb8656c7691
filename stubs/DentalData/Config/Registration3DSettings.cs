// Stand-in for the host program's DentalData.Config.Registration3DSettings; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public partial class Config
    {
        public class Registration3DSettings
        {
        }
    }
}
