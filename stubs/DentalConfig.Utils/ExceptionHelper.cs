// Stand-in for the host program's DentalConfig.Utils.ExceptionHelper; it declares what DentalHelperLib uses of it.
namespace DentalConfig.Utils
{
    public static class ExceptionHelper
    {
        public static string GetExceptionMessageIncludingInnerExceptions(this System.Exception e) { var parts = new System.Collections.Generic.List<string>(); for (var x = e; x != null; x = x.InnerException) parts.Add(x.Message); return string.Join(" -> ", parts); }
    }
}
