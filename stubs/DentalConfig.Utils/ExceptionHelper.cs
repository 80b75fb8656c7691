// Stand-in for the host program's DentalConfig.Utils.ExceptionHelper; it declares what DentalHelperLib uses of it.
namespace DentalConfig.Utils
{
    public class ExceptionHelper
    {
        public static string GetExceptionMessageIncludingInnerExceptions(System.Exception exception)
        {
            var sb = new System.Text.StringBuilder();
            for (var e = exception; e != null; e = e.InnerException)
            {
                if (sb.Length > 0)
                {
                    sb.Append(" -> ");
                }
                sb.Append(e.Message);
            }
            return sb.ToString();
        }
    }
}
