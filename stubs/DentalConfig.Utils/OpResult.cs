// Stand-in for the host program's DentalConfig.Utils.OpResult: the outcome of an operation, success or the errors that stopped it.
namespace DentalConfig.Utils
{
    public class OpResult<T> : OpResult
    {
        public T Value { get; set; }
    }

    public class OpResult
    {
        public bool Success { get; set; }

        public System.Collections.Generic.List<System.Exception> Errors { get; set; } = new System.Collections.Generic.List<System.Exception>();

        public static OpResult<T> FromSuccess<T>(T value)
        {
            return new OpResult<T> { Success = true, Value = value };
        }

        public static OpResult<T> FromError<T>(string error)
        {
            var result = new OpResult<T>();
            result.Errors.Add(new System.Exception(error));
            return result;
        }

        public static OpResult<T> FromError<T>(System.Exception exception)
        {
            var result = new OpResult<T>();
            result.Errors.Add(exception);
            return result;
        }
    }
}
