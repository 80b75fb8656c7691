using System;
using System.Threading;

namespace DentalHelperLib
{
    /// <summary>
    /// Small disposables that tie actions to a using block.
    /// </summary>
    public static class GenericDisposableHelper
    {
        /// <summary>
        /// Runs the first action at creation and the second one on Dispose (once), so that the end
        /// action also runs when the block throws.
        /// </summary>
        public sealed class ActionAlwaysEndWith : IDisposable
        {
            private Action _end;

            public ActionAlwaysEndWith(Action start, Action end)
            {
                _end = end;
                start?.Invoke();
            }

            public void Dispose()
            {
                Interlocked.Exchange(ref _end, null)?.Invoke();
            }
        }
    }
}
