namespace DentalHelperLib
{
    public interface IProcessorNonInteractive : IProcessorWithWatchDog
    {
        /// <summary>
        /// Prepare and finalize run in a single call with no user step between them.
        /// </summary>
        void DoNonInteractivePrepareAndFinalizeAction();
    }

    /// <summary>
    /// Keyword for the prompt that asks the user before the non-interactive run starts.
    /// </summary>
    public interface IProcessorNonInteractiveAskToDoIt
    {
        string IProcessorNonInteractiveAskToDoItKeyword { get; }
    }

    /// <summary>
    /// Non interactive processors block the main UI thread which needs to be synchronous
    /// For example, if OpenGL would need to be called from this non-busy async-await code
    /// Movion the calculation to a non-blocking thread. 
    /// </summary>
    public interface IProcessorNonInteractiveWithNonAsyncCode : IProcessorNonInteractive, IProcessorWithWatchDog
    {
        /// <summary>
        /// return true if no exception
        /// </summary>
        /// <returns></returns>
        bool PrepareBeforeAsync();

        /// <summary>
        /// return true if no exception
        /// </summary>
        /// <returns></returns>
        bool FinalizeAfterAsync();
    }
}
