#nullable enable

using System;
using System.Windows.Media.Media3D;

namespace DentalHelperLib
{
    /// <summary>
    /// Base for a page: tracks active state, pending changes, and how to tell the container it
    /// finished.
    /// </summary>
    public abstract class PageViewModel : ViewModel
    {
        private Action<PageViewModel>? _pageFinishedCallback;

        #region Properties        
        protected IProcessorControl? ProcessorControl { get; private set; }
        protected DentalData.Scene? Scene => ProcessorControl?.GetScene();

        public bool IsActive { get; private set; }
        public bool HasPendingChanges { get; protected set; }
        #endregion

        /// <summary>
        /// Casts the associated processor to the provided <typeparamref name="ProcessorType"/> type.
        /// It returns <see langword="null"/> if the cast fails.
        /// </summary>
        /// <typeparam name="ProcessorType">The type to cast the processor to.</typeparam>
        /// <returns></returns>
        protected ProcessorType? ProcessorAs<ProcessorType>()
            where ProcessorType : IProcessor
        {
            // A type test: a processor of another type gives null.
            return ProcessorControl?.Processor is ProcessorType processor ? processor : default;
        }


        /// <summary>
        /// Sets the callback that is called when this view model finished.
        /// </summary>
        /// <param name="pageFinishCallback">The callback to be registered whose parameter is the callee.</param>
        public void SetFinishCallback(Action<PageViewModel> pageFinishCallback)
        {
            _pageFinishedCallback = pageFinishCallback;
        }

        public virtual void Initialize(IProcessorControl processorControl)
        {
            ProcessorControl = processorControl;
        }

        #region Activation/Deactivation
        /// <summary>
        /// Activates the view model if it is not already activated.
        /// <seealso cref="OnActivate"/>
        /// </summary>
        /// <param name="context">The activation context.(may be null)</param>
        /// <returns>Returns <see langword="true"/> if activation was successful.</returns>
        public bool Activate(object? context)
        {
            bool result = false;
            if(!IsActive)
            { 
                if (result = OnActivate(context))
                {
                    IsActive = true;
                }
            }
            return result;
        }

        /// <summary>
        /// Deactivates the view model if currently activated.
        /// <seealso cref="OnDeactivate"/>
        /// </summary>
        /// <returns></returns>
        public bool Deactivate()
        {
            bool result = false;
            if (IsActive)
            {
                if(result = OnDeactivate())
                {
                    IsActive = false;
                }
            }
            return result;
        }
        #endregion

        /// <summary>
        /// Signals the container that this page finished.
        /// </summary>
        protected void SubmitPageFinished()
        {
            _pageFinishedCallback?.Invoke(this);
        }

        /// <summary>
        /// Called upon activation.
        /// </summary>
        /// <param name="context">The context that was sent to this view model upon activation.</param>
        /// <returns></returns>
        public abstract bool OnActivate(object? context);

        /// <summary>
        /// Called upon deactivation.
        /// Return <see langword="true"/> to indicate that the view model can be deactivated.
        /// </summary>
        /// <returns></returns>
        public abstract bool OnDeactivate();
    }
}
