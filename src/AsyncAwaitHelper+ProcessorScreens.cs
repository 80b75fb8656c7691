using DentalData;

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

        public void UpdateExistingRenderCopies()
        {
            renderCopies?.UpdateExistingRenderCopies(IsRunningGUIState);
        }

        public void UpdateExistingRenderCopy(ToothPart part)
        {
            renderCopies?.UpdateExistingRenderCopy(part, IsRunningGUIState);
        }

        public void DestroyRenderCopyAndDisappearLockForPart(ToothPart part)
        {
            renderCopies?.DestroyRenderCopyAndDisappearLockForPart(part);
        }

        partial void DisposeRenderCopies()
        {
            renderCopies?.Dispose();
            renderCopies = null;
        }
    }
}
