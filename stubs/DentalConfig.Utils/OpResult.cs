// Stand-in for the host program's DentalConfig.Utils.OpResult; it declares what DentalHelperLib uses of it.
namespace DentalConfig.Utils
{
    public class OpResult<T>
    {
        public bool Success { get; set; }

        public T Value { get; set; }

        public System.Collections.Generic.List<string> Errors { get; set; } = new System.Collections.Generic.List<string>();

        public System.Exception Exception { get; set; }
    }

    public static class OpResult
    {
        public static OpResult<T> FromSuccess<T>(T value)
        {
            return new OpResult<T> { Success = true, Value = value };
        }

        public static OpResult<T> FromError<T>(string error)
        {
            var result = new OpResult<T>();
            result.Errors.Add(error);
            return result;
        }

        public static OpResult<T> FromError<T>(System.Exception exception)
        {
            var result = new OpResult<T> { Exception = exception };
            result.Errors.Add(exception.Message);
            return result;
        }
    }
}
