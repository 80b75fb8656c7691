using System;
using System.Threading.Tasks;

namespace DentalHelperLib
{
    /// <summary>
    /// Base of the controls that drive a processor on screen (prepare, accept, cancel, busy state).
    /// </summary>
    public abstract partial class IProcessorControl : System.Windows.Controls.UserControl
    {
        public abstract void PrepareControlAction();

        public abstract bool Accept();

        public abstract Task<bool> AcceptAsync();

        public abstract bool Reject();

        public abstract Task<bool> RejectAsync();

        public abstract void ReattachExistingProcessor(IProcessor processor);

        public abstract Task ReattachExistingProcessorAsync(IProcessor processor);

        public abstract IProcessor Processor { get; set; }

        public abstract string Title { get; }

        public abstract bool IsInsideWizard { get; set; }

        public abstract bool Terminated { get; set; }

        public abstract string AutoSaveScenePostFix { get; }

        public abstract bool AutoSaveSceneAllowed { get; }

        public abstract bool DisableSaveScenePrompt { get; }

        public abstract void DisableSaveScenePromptInternalSet(bool value);

        public abstract bool AllowSaveSceneInCurrentState { get; }

        public abstract bool? SaveSceneShallRememberWhenThisControlWasOpen { get; set; }

        public abstract bool ImplementsAnyAsync { get; }

        public abstract bool? DoesControlWriteDataToHardDiscOnAccept(bool askUserQuestion);

        public abstract DentalData.Jaw GetJaw();

        public abstract DentalData.Scene GetScene();

        public abstract Task PrepareControlActionAsync();

        public abstract void OnSaveSceneStartInternal(object sender, EventArgs e);

        public abstract void OnSaveSceneEndInternal(object sender, EventArgs e);

        public abstract bool OnSaveSceneInvocationInternal(ref string optionalCancelReason);
    }
}
