/*
 * Declares the contract for a processor's view model, which raises property change notifications
 * and is disposable. It groups access to the processor, scene and jaw, and accept, reject, prepare
 * and reattach operations in both synchronous and Task forms, with flags telling which async forms
 * exist. It also covers termination state, scene autosave, wizard navigation, construction
 * parameters and interaction statistics. Code inside the assembly uses the internal derived
 * interface to set members that are read-only on the public surface.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using DentalBaseDotNet;
using DentalData;

namespace DentalHelperLib;

public interface IProcessorViewModel : IDisposable, INotifyPropertyChanged
{
    object LaunchedFromThisControl { get; set; }
    bool AutoDisposeProcessorOnControlDispose { get; set; }
    bool BaseWasDisposed { get; }
    bool CleanupDidRunSoNeverReuseThisProcessorControl { get; set; }
    string ProcessorControlTypeStatisticsString { get; }
    string Title { get; }

    public object DentalCADWindowObject { get;  }
    public IProcessor Processor { get; set; }
    public bool IsMVVMProcessor { get;  }
    Jaw GetJaw();
    Scene GetScene();
    ProcessorFactory ProcessorFactory { get; }

    /// <summary>
    /// Only the first argument is required. By default no watchdog is passed,
    /// alsoDeleteAddedPartsOnUndo is true, and no restricting type list is given.
    /// </summary>
    public BackupUpcomingChangesSynchronizer BackupUpcomingChangesSynchronizer(bool onlyFirstPartToModifyForEachTooth,
        AsyncOperationWatchDog undoOnDisposeIfThisWatchDogWasCanceled = null, bool alsoDeleteAddedPartsOnUndo = true,
        List<ToothPartType> alsoDeleteAddedPartsOnUndo_restrictToTypes = null);

    /// <summary>
    /// Read-only flags reporting which async and reattach variants the implementation provides.
    /// </summary>
    bool ImplementsAnyAsync { get; }
    bool ImplementsAcceptAsync { get; }
    bool ImplementsRejectAsync { get; }
    bool ImplementsPrepareAsync { get; }
    bool ImplementsReattach { get; }
    bool ImplementsReattachAsync { get; }
    bool DoesNotNeedReattachAsync { get; set; }
    bool PrepareControlActionRanToCompletion { get; set; }

    bool AcceptEnabled { get; set; }
    bool RejectEnabled { get; set; }
    
    /// <summary>
    /// Nullable, so besides true and false it can hold null, as can AskUserOnAcceptOrReject below.
    /// </summary>
    bool? DefautAcceptOrRejectActionOnClose { get; set; }
    bool AutoNextAfterPrepare { get; set; }
    bool AutoBackAfterReattach { get; set; }
    bool? AskUserOnAcceptOrReject { get; set; }

    event EventHandler<ProcessorStatusChangedEventArgs> OnStatusChanged;
    void RaiseOnStatusChanged();

    bool Accept();
    Task<bool> AcceptAsync();
    bool AskForReject();
    bool AskForAccept();
    bool ShowAskForRejectQuestionNow();

    bool Terminated { get; set; }
    bool TerminationPending { get; set; }
    bool? TerminationBecauseUserClickedAcceptOrNext { get; set; }

    void PrepareControlAction();
    Task PrepareControlActionAsync();

    void ReattachExistingProcessor(IProcessor processor);
    Task ReattachExistingProcessorAsync(IProcessor processor);

    bool Reject();
    Task<bool> RejectAsync();
    Task<bool> InvokeRejectAsync();

    Task AwaitRejectAsync();

    bool RejectAsyncIsRunning { get; }

    bool AllowSaveSceneInCurrentState { get; }
    bool DisableSaveScenePrompt { get; }
    bool DisableSaveScenePromptWasEnabledInPreviousWizardStep { get; set; }
    bool? SaveSceneShallRememberWhenThisControlWasOpen { get; set; }
    IProcessorAutoSaveSceneService SaveSceneService { get; }
    /// <summary>
    /// Returns a nullable bool. The async form below adds useAwait, which defaults to true, and an
    /// optional postfix, which defaults to null for none.
    /// </summary>
    bool? AutoSaveSceneToProjectDirForProcessor(bool overwriteUsingProcessorTypeTags = false);

    Task<bool?> AutoSaveSceneToProjectDirForProcessorAsync(bool overwriteUsingProcessorTypeTags = false,
        bool useAwait = true, string AutoSaveScenePostfixOrNullForNone = null);
    
    bool? DoesControlWriteDataToHardDiscOnAccept(bool askUserQuestion);

    bool AsyncAwaitHelperIsAlreadyInitializedAndRunning { get; }
    AsyncAwaitHelper AsyncAwaitHelper { get; set; }

    string WizardNextLabelIsCustomizedWithKey { get; set; }
    bool IsInsideWizard { get; set; }
    bool WasForcedIntoWizard { get; set; }
    bool WizardCantGoBack { get; set; }
    public WeakReferenceT<IProcessor> WizardPreviouslyExecutedProcessorReference { get; set; }
    public IProcessor WizardPreviouslyExecutedProcessor { get;  }
    public Type NextProcessorOverride { get; set; }
    public bool? IsAutoRunRunningRightNow { get; set; }
    bool AbortWizardAfterThisProcessor { get; set; }
    bool CloseSoftwareAfterThisProcessor { get; set; }
    bool WizardJustStarted { get; set; }

    IConstructionParamService ConstructionParamService { get;  }
    ConstructionParam DerivedProcessorConstructionParamName(ConstructionParam c);

    /// <summary>
    /// partType is nullable, and the extra part argument is optional and defaults to null.
    /// </summary>
    void MouseInteractionStatisticsStart(string keyword, ToothPartType? partType,
        ToothPart alsoStatisticsIntoThisPartMetaData = null);

    void MouseInteractionStatisticsFinish();

    IProcessorViewStatistics ProcessorViewStatistics { get; }
    IProcessorViewStatistics ProcessorViewStatisticsLoadNow();
}

/// <summary>
/// Redeclares two members with new and adds setters. An implementing class must satisfy both the
/// public getter and this settable form, and only code in this assembly can see this interface.
/// </summary>
internal interface IProcessorViewModelInternal : IProcessorViewModel
{
    new object DentalCADWindowObject { get; set; }
    new ProcessorFactory ProcessorFactory { get; set; }
}
