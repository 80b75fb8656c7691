/*
 * Tracks the import state of a planned anchor pin for one tooth: its implant config, CAM
 * descriptor, library signature and whether that signature was correct. Callers set these values,
 * and computed properties turn them into load and signature status, each as translated text plus a
 * crimson or green brush. The signature state is recomputed on every read by the base class's
 * GetSignatureStateOfImportedImplantConfig and feeds both the status text and the overridden
 * validity check.
 */
namespace DentalHelperLib;

public class ImportedAnchorPinLibraryState : ImportedLibraryStateBase
{
    bool _isAnchorPinImplantConfig = false;
    /// <summary>
    /// Starts at -1; this class only stores and returns it, so its meaning is set by whoever
    /// assigns CurrentNumber.
    /// </summary>
    int _currentNumber = -1;
    DentalData.ImplantConfig _plannedAnchorPinConfig = null;
    /// <summary>
    /// This default is the translated "not set or loaded" text, so the emptiness checks in
    /// IsPlannedAnchorPinLoaded and PlannedConfigsAreAvailable pass unless the descriptor is set to
    /// null or empty or the label itself is empty; by default availability then hinges on the
    /// config object.
    /// </summary>
    string _plannedAnchorPinConfigCAMDescriptor = DentalConfig.ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.NotSetOrLoadedLabel"];
    string _plannedAnchorPinLibrarySignature = string.Empty;
    /// <summary>
    /// Passed into the signature-state computation together with the stored signature.
    /// </summary>
    bool _plannedAnchorPinLibrarySignatureWasCorrect = false;

    public ImportedAnchorPinLibraryState(DentalData.Tooth tooth, DentalData.Scene scene)
        : base(tooth, scene) { }
    public int CurrentNumber { get => _currentNumber; set => _currentNumber = value; }
    public static string AnchorPinCurrentNumberLabel { get => DentalConfig.ConfigBase.Translation["ImplantPlanningInformationImport.InconsistentAnchorPinLibraryParts.CurrentNumberLabel"]; }
    public static string AnchorPinLibraryNameLabel { get => DentalConfig.ConfigBase.Translation["ImplantPlanningInformationImport.InconsistentAnchorPinLibraryParts.LibraryNameLabel"]; }
    public bool IsAnchorPinImplantConfig { get => _isAnchorPinImplantConfig; set => _isAnchorPinImplantConfig = value; }
    public string PlannedAnchorPinConfigCAMDescriptor { get => _plannedAnchorPinConfigCAMDescriptor; set => _plannedAnchorPinConfigCAMDescriptor = value; }
    /// <summary>
    /// All four conditions must hold. For example, with a config assigned but a planned tooth that
    /// has no AnchorPin part, this is false and the indicator below shows the not-loaded text in
    /// crimson.
    /// </summary>
    public bool IsPlannedAnchorPinLoaded { get => !string.IsNullOrEmpty(PlannedAnchorPinConfigCAMDescriptor) && IsPlannedAnchorPinConfigAvailable && _plannedTooth is not null && _plannedTooth[DentalData.ToothPartType.AnchorPin] is not null; }
    /// <summary>
    /// Defaults to the not-loaded label and switches to the loaded label only when
    /// IsPlannedAnchorPinLoaded is true.
    /// </summary>
    public string PlannedAnchorPinIsLoadedIndicator { get { string tempIndicator = DentalConfig.ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.NotSetOrLoadedLabel"]; if (IsPlannedAnchorPinLoaded) { tempIndicator = DentalConfig.ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.ImplantPartsLoadedLabel"]; } return tempIndicator; } }
    public System.Windows.Media.Brush PlannedAnchorPinIsLoadedIndicatorColor { get { if (!IsPlannedAnchorPinLoaded) { return System.Windows.Media.Brushes.Crimson; } else { return System.Windows.Media.Brushes.Green; } } }
    public DentalData.ImplantConfig PlannedAnchorPinConfig { get => _plannedAnchorPinConfig; set => _plannedAnchorPinConfig = value; }
    public bool IsPlannedAnchorPinConfigAvailable { get => PlannedAnchorPinConfig is not null; }
    /// <summary>
    /// Unlike IsPlannedAnchorPinLoaded, this reads the fields directly and does not require the
    /// planned tooth to carry an AnchorPin part.
    /// </summary>
    public override bool PlannedConfigsAreAvailable { get => !string.IsNullOrEmpty(_plannedAnchorPinConfigCAMDescriptor) && _plannedAnchorPinConfig is not null; }
    public string LoadedAnchorPinSignatureStateIndicator { get {
            string tempLoadedAnchorPinSignatureStateIndicatrorText = DentalConfig.ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.SignatureState.Invalid"];
            // The state is read once here, so the base computation runs a single time per get.
            SignatureStates tempSignatureState = SignatureStateOfLoadedAnchorPin;
            if (tempSignatureState.Equals(SignatureStates.ValidSignature))
            {
                tempLoadedAnchorPinSignatureStateIndicatrorText = DentalConfig.ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.SignatureState.Valid"];
            }
            else if (tempSignatureState.Equals(SignatureStates.Undefined) || tempSignatureState.Equals(SignatureStates.MissingSignature))
            {
                tempLoadedAnchorPinSignatureStateIndicatrorText = DentalConfig.ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.SignatureState.NotAvailable"];
            }
            return tempLoadedAnchorPinSignatureStateIndicatrorText;
        } }
    /// <summary>
    /// Not cached: each access calls the base method again with the current tooth, signature,
    /// correctness flag and config, so changes to any setter show up on the next read.
    /// </summary>
    public SignatureStates SignatureStateOfLoadedAnchorPin { get => GetSignatureStateOfImportedImplantConfig(PlannedTooth, PlannedAnchorPinLibrarySignature, PlannedAnchorPinLibrarySignatureWasCorrect, PlannedAnchorPinConfig, DentalData.ToothPartType.AnchorPin); }
    public string PlannedAnchorPinLibrarySignature { get => _plannedAnchorPinLibrarySignature; set => _plannedAnchorPinLibrarySignature = value; }
    public bool PlannedAnchorPinLibrarySignatureWasCorrect { get => _plannedAnchorPinLibrarySignatureWasCorrect; set => _plannedAnchorPinLibrarySignatureWasCorrect = value; }
    /// <summary>
    /// Only ValidSignature yields green; every other state, NoSignaturesRequired included, is shown
    /// in crimson.
    /// </summary>
    public System.Windows.Media.Brush AnchorPinSignatureStateColor { get { if (!SignatureStateOfLoadedAnchorPin.Equals(SignatureStates.ValidSignature)) { return System.Windows.Media.Brushes.Crimson; } else { return System.Windows.Media.Brushes.Green; } } }
    public string AnchorPinLabel { get => DentalConfig.ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.ImplantLabel"]; }

    /// <summary>
    /// Reads SignatureStateOfLoadedAnchorPin up to twice, and each read recomputes the state
    /// through the base method.
    /// </summary>
    public override bool PlannedConfigsHaveValidOrNotRequiredSignatures
    {
        get
        {
            // It's correct and intentional that for anchor-pins we allow the ValidOrNotRequired check to also accept the "NoSignaturesRequired" state
            return SignatureStateOfLoadedAnchorPin.Equals(SignatureStates.ValidSignature) || SignatureStateOfLoadedAnchorPin.Equals(SignatureStates.NoSignaturesRequired);
        }
    }
}
