// Stand-in for the host program's extension methods on Exception (DentalConfig.Utils); it declares what DentalHelperLib uses of them.
namespace DentalConfig.Utils
{
    public static class ExceptionExtensions
    {
        public static string GetExceptionMessageIncludingInnerExceptions(this System.Exception exception)
        {
            return ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(exception);
        }
    }
}
