// Stand-in for the host program's DentalConfig.Utils.ExceptionHelper; it declares what DentalHelperLib uses of it.
namespace DentalConfig.Utils
{
    public static class ExceptionHelper
    {
        public static string GetExceptionMessageIncludingInnerExceptions(this System.Exception exception)
        {
            var text = new System.Text.StringBuilder();
            for (var e = exception; e != null; e = e.InnerException)
            {
                if (text.Length > 0) text.Append(" -> ");
                text.Append(e.Message);
            }
            return text.ToString();
        }
    }
}
