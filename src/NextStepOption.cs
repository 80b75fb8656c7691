namespace DentalHelperLib;

public enum NextStepOption
{
    /// <summary>
    /// NotSet is 0 and is the default. Values are implicit, so new options go at the end to keep
    /// existing numbers unchanged.
    /// </summary>
    NotSet,
    Production,
    Done,
    Freeform,
    ExpertMode,
    ModelBuilder,
    Design,
    StepOne,
    StepTwo,
    DesignSuprastructure,
    SurgicalGuideDesign,
    PartialFrameworkStart,
    DesignOverdentureNow,
    ContinueInWizard,
    DesignThimbleCrownsNow,
    BridgeSplit,
    GenerateSurgicalGuideOutputFiles,
    InspectionModeFinalizeImplantPlanning,
    InspectionModeSaveSceneAndCloseSoftware,
    OrthoRestorativeNow,
    VirtualPreparationsNow,
    ProducePartAgain,
    ModelQuickDieWithBore,
    SmileCreator,
    ExoOrthoFinishIt, // same as Done, used to call design orthodontics to warn user there are still unfinished restorations when user wants to end the ortho case
    CorrectRestorativeToothDesign, // triggered by design orthodontics when there's something wrong in the restoration design, adjacent too close (Intrudation)
    ExoOrthoSwitchToAlignment, // designortho workflow
    PartialFrameworkStartForSplitBar,
}
