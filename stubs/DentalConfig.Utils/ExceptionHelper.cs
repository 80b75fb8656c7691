// Stand-in for the host program's DentalConfig.Utils.ExceptionHelper; it declares what DentalHelperLib uses of it.
namespace DentalConfig.Utils
{
    public class ExceptionHelper
    {
        public static string GetExceptionMessageIncludingInnerExceptions(System.Exception exception)
        {
            var messages = new System.Collections.Generic.List<string>();
            for (var e = exception; e != null; e = e.InnerException)
            {
                messages.Add(e.Message);
            }
            return string.Join(" -> ", messages);
        }
    }
}
