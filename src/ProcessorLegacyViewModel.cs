/*
 * Adapts an IProcessorControl to the ProcessorViewModelBaseNonGeneric contract by forwarding every
 * overridden property, action and save-scene hook to the wrapped control. The view model holds no
 * state besides that control reference, so reads and writes of Processor and the other settings go
 * straight through. Sync and async variants of accept, reject, prepare and reattach map one-to-one
 * to the control's members.
 */
using DentalConfig;
using DentalData;
using DentalServices;
using System;
using System.Threading.Tasks;

namespace DentalHelperLib;
internal class ProcessorLegacyViewModel : ProcessorViewModelBaseNonGeneric
{
	/// <summary>
	/// Assigned only in the constructor; a null argument is stored as is, so any later member
	/// access would throw NullReferenceException.
	/// </summary>
	private IProcessorControl _legacyControl;

	public ProcessorLegacyViewModel(IProcessorControl legacyControl)
	{
		_legacyControl = legacyControl;
	}

	/// <summary>
	/// Hands out the wrapped control rather than this wrapper, so whatever inspects this object
	/// sees the control's own members.
	/// </summary>
	protected override object ObjectForReflection => _legacyControl;

	public override IProcessor Processor { get => _legacyControl.Processor; set => _legacyControl.Processor = value; }
	public override string Title => _legacyControl.Title;
	public override string AutoSaveScenePostFix => _legacyControl.AutoSaveScenePostFix;
	public override bool AutoSaveSceneAllowed => _legacyControl.AutoSaveSceneAllowed;
	/// <summary>
	/// The protected setter calls the control's DisableSaveScenePromptInternalSet method instead of
	/// assigning a property.
	/// </summary>
	public override bool DisableSaveScenePrompt { get => _legacyControl.DisableSaveScenePrompt; protected set => _legacyControl.DisableSaveScenePromptInternalSet(value); }
	public override bool AllowSaveSceneInCurrentState => _legacyControl.AllowSaveSceneInCurrentState;
	public override bool? SaveSceneShallRememberWhenThisControlWasOpen { get => _legacyControl.SaveSceneShallRememberWhenThisControlWasOpen; set => _legacyControl.SaveSceneShallRememberWhenThisControlWasOpen = value; }
	public override bool ImplementsAnyAsync => _legacyControl.ImplementsAnyAsync;

	public override bool Accept() => _legacyControl.Accept();
	/// <summary>
	/// Awaits the control's task and passes its result through unchanged.
	/// </summary>
	public override async Task<bool> AcceptAsync() => await _legacyControl.AcceptAsync();
	public override bool? DoesControlWriteDataToHardDiscOnAccept(bool askUserQuestion) => _legacyControl.DoesControlWriteDataToHardDiscOnAccept(askUserQuestion);
	public override Jaw GetJaw() => _legacyControl.GetJaw();
	public override Scene GetScene() => _legacyControl.GetScene();
	public override void PrepareControlAction() => _legacyControl.PrepareControlAction();
	public override async Task PrepareControlActionAsync() => await _legacyControl.PrepareControlActionAsync();
	public override void ReattachExistingProcessor(IProcessor processor) => _legacyControl.ReattachExistingProcessor(processor);
	public override async Task ReattachExistingProcessorAsync(IProcessor processor) => await _legacyControl.ReattachExistingProcessorAsync(processor);
	public override bool Reject() => _legacyControl.Reject();
	public override async Task<bool> RejectAsync() => await _legacyControl.RejectAsync();
	protected override void OnSaveSceneEnd(object sender, EventArgs e) => _legacyControl.OnSaveSceneEndInternal(sender, e);
	protected override void OnSaveSceneStart(object sender, EventArgs e) => _legacyControl.OnSaveSceneStartInternal(sender, e);
	/// <summary>
	/// The cancel reason travels by ref, so text written by the control reaches this method's
	/// caller.
	/// </summary>
	protected override bool OnSaveSceneInvocation(ref string optionalCancelReason) => _legacyControl.OnSaveSceneInvocationInternal(ref optionalCancelReason);
}
