// Stand-in for the host program's DentalData.UserInputFloat; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class UserInputFloat
    {
        // The value with the given number of decimals in the current culture.
        public static string ToString(double value, int decimals, bool invariantCulture) { return value.ToString("F" + decimals, invariantCulture ? System.Globalization.CultureInfo.InvariantCulture : System.Globalization.CultureInfo.CurrentCulture); }
    }
}
