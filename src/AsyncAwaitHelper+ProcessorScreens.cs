namespace DentalHelperLib
{
    /// <summary>
    /// The members of AsyncAwaitHelper that name processor types (settings of the running
    /// processor, render copies of its parts); they build once IProcessor and TemporaryRenderCopies
    /// do.
    /// </summary>
    public partial class AsyncAwaitHelper
    {
        public IProcessor.ProcessorAsyncSettings AsyncSettings { get; set; }

        public TemporaryRenderCopies renderCopies { get; set; }
    }
}
