// Stand-in for the host program's DentalConfig.I18nProvider; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class I18nProvider
    {
        /// <summary>The dental notation the host uses (e.g. FDI); a caller sets it.</summary>
        public static string UsedDentalNotation { get; set; }

        public static string GetUsedDentalNotationAsString()
        {
            return UsedDentalNotation;
        }
    }
}
