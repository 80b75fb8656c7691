// Stand-in for the host program's DentalData.UserInputFloat; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class UserInputFloat
    {
    }
}
