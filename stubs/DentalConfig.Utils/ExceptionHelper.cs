// Stand-in for the host program's DentalConfig.Utils.ExceptionHelper; it declares what DentalHelperLib uses of it.
namespace DentalConfig.Utils
{
    public class ExceptionHelper
    {
    }
}
