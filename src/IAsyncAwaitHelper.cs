using System.Threading.Tasks;

namespace DentalHelperLib;

/// <summary>
/// Methods from GUIHelperLib.AsyncAwaitHelper that are used in processors.
/// </summary>
/// <remarks>Keep this simple, do not make it too clunky! There are other internal functions available for the implementing App.</remarks>
public interface IAsyncAwaitHelper
    {
    DentalBaseDotNet.AsyncOperationWatchDog WatchDog { get; }
    /// <summary>
    /// Runs the given delegate and returns a task that completes with its result.
    /// </summary>
    Task<T> callFuncAsync<T>(System.Func<T> value);
    Task callFuncAsync(System.Action func);
    }
