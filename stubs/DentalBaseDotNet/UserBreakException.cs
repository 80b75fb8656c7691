// Stand-in for the host program's DentalBaseDotNet.UserBreakException; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class UserBreakException : System.Exception
    {
    }
}
