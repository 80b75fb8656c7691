using System;
using System.Threading.Tasks;

namespace DentalHelperLib
{
    /// <summary>
    /// Base of the controls that drive a processor on screen (prepare, accept, cancel, busy state).
    /// </summary>
    public abstract partial class IProcessorControl
    {
        public abstract void PrepareControlAction();

        public abstract bool Accept();

        public abstract Task<bool> AcceptAsync();

        public abstract bool Reject();

        public abstract Task<bool> RejectAsync();

        public abstract void ReattachExistingProcessor(IProcessor processor);

        public abstract Task ReattachExistingProcessorAsync(IProcessor processor);
    }
}
