// Stand-in for the host program's DentalConfig.ConfigBase; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class ConfigBase
    {
        public static IconProvider Icon { get; set; } = new IconProvider();

        public static ColorParams ColorParams { get; set; } = new ColorParams();

        public static DentalData.Translation Translation { get; set; } = new DentalData.Translation();
    }
}
