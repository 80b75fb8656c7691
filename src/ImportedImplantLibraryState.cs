/*
 * Tracks, for one tooth, which implant, abutment, abutment interface, sleeve, kit and drill
 * protocol an imported plan names, and which library objects were resolved for them. It turns that
 * into load and signature status, with a translated text and a green or crimson brush for each
 * part. Callers fill in the descriptor, keyword, signature and "was correct" values and assign the
 * resolved objects. Every status is then recomputed on each read from those values and the
 * inherited planned tooth, with nothing cached. Apart from the implant, a part whose descriptor or
 * keyword is empty counts as not planned, so it cannot fail either of the two aggregate overrides.
 */
using System.Windows.Media;

using DentalConfig;

using DentalData;
using DentalData.SurgicalGuide;

namespace DentalHelperLib;

public class ImportedImplantLibraryState : ImportedLibraryStateBase
{
    /// <summary>
    /// Starts as the translated not-set label, not as an empty string. Until the config is assigned
    /// or this descriptor is cleared, PlannedConfigsAreAvailable therefore sees a non-empty
    /// descriptor with a null config and returns false, while the descriptor test in
    /// IsPlannedImplantLoaded already passes.
    /// </summary>
    private string _plannedImplantConfigCAMDescriptor = ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.NotSetOrLoadedLabel"];

    private string _plannedImplantLibrarySignature = string.Empty;

    private string _plannedAbutmentConfigCAMDescriptor = string.Empty;

    private string _plannedAbutmentSignature = string.Empty;

    private string _plannedAbutmentInterfaceConfigCAMDescriptor = string.Empty;

    private string _plannedAbutmentInterfaceSignature = string.Empty;

    /// <summary>
    /// Set by the constructor from the tooth and read by ToothNumberDisplayName; a caller may
    /// overwrite it through PlannedToothNumberDisplayName.
    /// </summary>
    private string _plannedToothNumberDisplayName;

    private string _plannedSleeveLibrarySignature = string.Empty;

    private string _plannedKitLibrarySignature = string.Empty;

    private ImplantConfig _plannedImplantConfig;

    /// <summary>
    /// An alternative implant config. When only this one is set, IsPlaceholderImplantLoaded can be
    /// true while IsPlannedImplantLoaded stays false, which changes the indicator text but leaves
    /// its brush crimson.
    /// </summary>
    private ImplantConfig _placeholderImplantConfig;

    private ImplantConfig _plannedAbutmentConfig;

    private ImplantConfig _plannedAbutmentInterfaceConfig;

    private string _plannedSleeveCAMDescriptor;

    private string _plannedSleeveKeyword;

    private string _plannedSleeveDisplayName;

    private string _plannedSleeveTypeKeyword;

    private string _plannedSleeveTypeDisplayName;

    private string _plannedSleeveSubTypeKeyword;

    private string _plannedSleeveSubtypeDisplayName;

    private Sleeve _plannedSleeve;

    private string _plannedKitKeyword;

    private string _plannedKitDisplayName;

    private Kit _plannedKit;

    /// <summary>
    /// Backing field of PlannedKitSignatureWasCorrect; the other parts use auto-properties for this
    /// flag.
    /// </summary>
    private bool _plannedKitLibrarySignatureWasCorrect;

    private string _plannedDrillProtocolCAMDescriptor;

    private string _plannedDrillProtocolDisplayName;

    public ImplantConfig PlannedImplantConfig { get { return _plannedImplantConfig; } set { _plannedImplantConfig = value; } }

    public bool IsPlannedImplantConfigAvailable { get { return PlannedImplantConfig is not null; } }

    /// <summary>
    /// False as soon as any part has a non-empty descriptor or keyword but no resolved object;
    /// parts with an empty descriptor or keyword are skipped. Example: a sleeve keyword set with
    /// PlannedSleeve null gives false even when every other part resolved, and with every
    /// descriptor and keyword empty the result is true.
    /// </summary>
    public override bool PlannedConfigsAreAvailable
    {
        get
        {
            if (
                (!string.IsNullOrEmpty(_plannedImplantConfigCAMDescriptor) && _plannedImplantConfig is null) ||
                (!string.IsNullOrEmpty(_plannedAbutmentConfigCAMDescriptor) && _plannedAbutmentConfig is null) ||
                (!string.IsNullOrEmpty(_plannedAbutmentInterfaceConfigCAMDescriptor) && _plannedAbutmentInterfaceConfig is null) ||
                (!string.IsNullOrEmpty(_plannedSleeveKeyword) && _plannedSleeve is null) ||
                (!string.IsNullOrEmpty(_plannedKitKeyword) && _plannedKit is null) ||
                (!string.IsNullOrEmpty(PlannedDrillProtocolCAMDescriptor) && PlannedDrillProtocol is null))
                return false;
            else
                return true;
        }
    }

    /// <summary>
    /// The implant must be exactly ValidSignature, while every other part may also report
    /// NoSignaturesRequired, which each of them does whenever its descriptor or keyword is empty.
    /// </summary>
    public override bool PlannedConfigsHaveValidOrNotRequiredSignatures
    {
        get
        {
            return SignatureStateOfLoadedImplant == SignatureStates.ValidSignature &&
                IsValidOrNotRequired(SignatureStateOfLoadedAbutment) &&
                IsValidOrNotRequired(SignatureStateOfLoadedAbutmentInterface) &&
                IsValidOrNotRequired(SignatureStateOfPlannedSleeve) &&
                IsValidOrNotRequired(SignatureStateOfPlannedKit) &&
                IsValidOrNotRequired(SignatureStateOfPlannedDrillProtocol);
        }
    }

    public ImplantConfig PlaceholderImplantConfig { get { return _placeholderImplantConfig; } set { _placeholderImplantConfig = value; } }

    public bool IsPlaceholderImplantConfigAvailable { get { return PlaceholderImplantConfig is not null; } }

    public string PlannedImplantConfigCAMDescriptor { get { return _plannedImplantConfigCAMDescriptor; } set { _plannedImplantConfigCAMDescriptor = value; } }

    /// <summary>
    /// Requires a non-empty descriptor, a planned config and an Implant part on the planned tooth;
    /// the tooth's part is only tested for presence, never compared with the config.
    /// </summary>
    public bool IsPlannedImplantLoaded { get { return !string.IsNullOrEmpty(PlannedImplantConfigCAMDescriptor) && IsPlannedImplantConfigAvailable && _plannedTooth is not null && _plannedTooth[ToothPartType.Implant] is not null; } }

    /// <summary>
    /// Same tests as IsPlannedImplantLoaded, but satisfied by the placeholder config instead of the
    /// planned one.
    /// </summary>
    public bool IsPlaceholderImplantLoaded { get { return !string.IsNullOrEmpty(PlannedImplantConfigCAMDescriptor) && IsPlaceholderImplantConfigAvailable && _plannedTooth is not null && _plannedTooth[ToothPartType.Implant] is not null; } }

    public string PlannedImplantIsLoadedIndicator
    {
        get
        {
            // A loaded planned implant takes priority over a loaded placeholder; when neither is
            // loaded, the not-set label remains.
            var indicator = ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.NotSetOrLoadedLabel"];

            if (IsPlannedImplantLoaded)
                indicator = ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.ImplantPartsLoadedLabel"];
            else if (IsPlaceholderImplantLoaded)
                indicator = ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.ImplantPlaceholderLabel"];

            return indicator;
        }
    }

    /// <summary>
    /// Only a loaded planned implant turns green; a loaded placeholder alone still gives crimson.
    /// </summary>
    public Brush PlannedImplantIsLoadedIndicatorColor { get { return IsPlannedImplantLoaded ? Brushes.Green : Brushes.Crimson; } }

    public SignatureStates SignatureStateOfLoadedImplant
    {
        // Unlike the other parts there is no not-planned shortcut, so
        // GetSignatureStateOfImportedImplantConfig is always asked, checking the Implant part of
        // the tooth.
        get { return GetSignatureStateOfImportedImplantConfig(_plannedTooth, PlannedImplantLibrarySignature, PlannedImplantLibrarySignatureWasCorrect, PlannedImplantConfig, ToothPartType.Implant); }
    }

    public string LoadedImplantSignatureStateIndicator
    {
        get
        {
            // This mapping is repeated by every signature indicator below. ValidSignature gives
            // the Valid text, and Undefined or MissingSignature gives the NotAvailable text. Every
            // other state, NoSignaturesRequired included, keeps this default Invalid text.
            var indicator = ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.SignatureState.Invalid"];

            var signatureState = SignatureStateOfLoadedImplant;

            if (signatureState == SignatureStates.ValidSignature)
                indicator = ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.SignatureState.Valid"];
            else if (signatureState == SignatureStates.Undefined || signatureState == SignatureStates.MissingSignature)
                indicator = ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.SignatureState.NotAvailable"];

            return indicator;
        }
    }

    public Brush ImplantSignatureStateColor
    {
        // Green only for ValidSignature; the implant has no not-required case.
        get { return SignatureStateOfLoadedImplant == SignatureStates.ValidSignature ? Brushes.Green : Brushes.Crimson; }
    }

    public string PlannedImplantLibrarySignature { get { return _plannedImplantLibrarySignature; } set { _plannedImplantLibrarySignature = value; } }

    /// <summary>
    /// Supplied by the caller and passed unchanged to the signature helper together with the stored
    /// signature string.
    /// </summary>
    public bool PlannedImplantLibrarySignatureWasCorrect { get; set; }

    public string ImplantLabel
    {
        get { return ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.ImplantLabel"]; }
    }

    public ImplantConfig PlannedAbutmentConfig { get { return _plannedAbutmentConfig; } set { _plannedAbutmentConfig = value; } }

    public string PlannedAbutmentConfigCAMDescriptor { get { return _plannedAbutmentConfigCAMDescriptor; } set { _plannedAbutmentConfigCAMDescriptor = value; } }

    public bool IsPlannedAbutmentLoaded
    {
        get
        {
            // The descriptor and tooth must both be present. An Abutment part on the tooth is then
            // enough. For a ToothImplant, an ABDPost part that GetToothPartOfPassedImplantConfig
            // returns for the planned abutment config is also accepted, so a tooth without an
            // Abutment part can still count as loaded.
            return !string.IsNullOrEmpty(PlannedAbutmentConfigCAMDescriptor) && _plannedTooth is not null && (_plannedTooth[ToothPartType.Abutment] is not null || (_plannedTooth.ImplantType == ImplantType.ToothImplant && GetToothPartOfPassedImplantConfig(_plannedTooth, _plannedAbutmentConfig, ToothPartType.ABDPost) is not null));
        }
    }

    public string PlannedAbutmentIsLoadedIndicator
    {
        get
        {
            // Starts as loaded and falls back to the not-set label when there is no descriptor or
            // the abutment is not loaded on the tooth.
            var indicator = ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.ImplantPartsLoadedLabel"];
            if (string.IsNullOrEmpty(_plannedAbutmentConfigCAMDescriptor) || !IsPlannedAbutmentLoaded)
                indicator = ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.NotSetOrLoadedLabel"];

            return indicator;
        }
    }

    public Brush PlannedAbutmentIsLoadedIndicatorColor { get { return IsPlannedAbutmentLoaded ? Brushes.Green : Brushes.Crimson; } }

    /// <summary>
    /// Decided by the descriptor alone, whether or not a config was resolved. Besides the
    /// abutment's own signature shortcut, this also steers which part the abutment interface
    /// signature is checked against.
    /// </summary>
    public bool HasPlannedAbutment { get { return !string.IsNullOrEmpty(_plannedAbutmentConfigCAMDescriptor); } }

    public bool IsPlannedAbutmentConfigAvailable { get { return _plannedAbutmentConfig is not null; } }

    public SignatureStates SignatureStateOfLoadedAbutment
    {
        get
        {
            // An unplanned abutment needs no signature. Otherwise the tooth part checked is
            // ABDPost for a ToothImplant and Abutment for every other implant type.
            // PlannedTooth.ImplantType is read here, so a planned tooth must be present on this
            // path.
            if (!HasPlannedAbutment)
                return SignatureStates.NoSignaturesRequired;
            else
                return GetSignatureStateOfImportedImplantConfig(PlannedTooth, PlannedAbutmentSignature, PlannedAbutmentSignatureWasCorrect, PlannedAbutmentConfig, PlannedTooth.ImplantType == ImplantType.ToothImplant ? ToothPartType.ABDPost : ToothPartType.Abutment);
        }
    }

    public string LoadedAbutmentSignatureStateIndicator
    {
        get
        {
            // Same state-to-text mapping as the implant indicator.
            var indicator = ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.SignatureState.Invalid"];

            var signatureState = SignatureStateOfLoadedAbutment;

            if (signatureState == SignatureStates.ValidSignature)
                indicator = ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.SignatureState.Valid"];
            else if (signatureState == SignatureStates.Undefined || signatureState == SignatureStates.MissingSignature)
                indicator = ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.SignatureState.NotAvailable"];

            return indicator;
        }
    }

    public Brush AbutmentSignatureStateColor
    {
        // Also green for NoSignaturesRequired, so an abutment that was never planned shows a green
        // brush.
        get { return SignatureStateOfLoadedAbutment == SignatureStates.ValidSignature || SignatureStateOfLoadedAbutment == SignatureStates.NoSignaturesRequired ? Brushes.Green : Brushes.Crimson; }
    }

    public string PlannedAbutmentSignature { get { return _plannedAbutmentSignature; } set { _plannedAbutmentSignature = value; } }

    public bool PlannedAbutmentSignatureWasCorrect { get; set; }

    public string AbutmentLabel
    {
        get { return ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.AbutmentLabel"]; }
    }

    public ImplantConfig PlannedAbutmentInterfaceConfig { get { return _plannedAbutmentInterfaceConfig; } set { _plannedAbutmentInterfaceConfig = value; } }

    public string PlannedAbutmentInterfaceConfigCAMDescriptor { get { return _plannedAbutmentInterfaceConfigCAMDescriptor; } set { _plannedAbutmentInterfaceConfigCAMDescriptor = value; } }

    public bool IsPlannedAbutmentInterfaceLoaded
    {
        get
        {
            // Mirrors IsPlannedAbutmentLoaded. An AbutmentInterface part suffices, or, for a
            // ToothImplant, an ABDPost part matched to the interface config. This fallback applies
            // whether or not an abutment is planned.
            return !string.IsNullOrEmpty(PlannedAbutmentInterfaceConfigCAMDescriptor) && _plannedTooth is not null && (_plannedTooth[ToothPartType.AbutmentInterface] is not null || (_plannedTooth.ImplantType == ImplantType.ToothImplant && GetToothPartOfPassedImplantConfig(_plannedTooth, _plannedAbutmentInterfaceConfig, ToothPartType.ABDPost) is not null));
        }
    }

    public string PlannedAbutmentInterfaceIsLoadedIndicator
    {
        get
        {
            var indicator = ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.ImplantPartsLoadedLabel"];
            // Same shape as the abutment indicator: loaded unless the descriptor is empty or the
            // interface is not found on the tooth.
            if (string.IsNullOrEmpty(_plannedAbutmentInterfaceConfigCAMDescriptor) || !IsPlannedAbutmentInterfaceLoaded)
                indicator = ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.NotSetOrLoadedLabel"];

            return indicator;
        }
    }

    public Brush PlannedAbutmentInterfaceIsLoadedIndicatorColor { get { return IsPlannedAbutmentInterfaceLoaded ? Brushes.Green : Brushes.Crimson; } }

    /// <summary>
    /// Decided by the descriptor alone, so a descriptor without a resolved config still counts as
    /// planned.
    /// </summary>
    public bool HasPlannedAbutmentInterface { get { return !string.IsNullOrEmpty(_plannedAbutmentInterfaceConfigCAMDescriptor); } }

    public bool IsPlannedAbutmentInterfaceConfigAvailable { get { return _plannedAbutmentInterfaceConfig is not null; } }

    public SignatureStates SignatureStateOfLoadedAbutmentInterface
    {
        get
        {
            // The interface is checked against ABDPost only when the tooth is a ToothImplant and
            // an abutment is also planned. Example: a ToothImplant with an empty abutment
            // descriptor checks the AbutmentInterface part, while the same tooth with an abutment
            // descriptor checks ABDPost.
            if (!HasPlannedAbutmentInterface)
                return SignatureStates.NoSignaturesRequired;
            else
                return GetSignatureStateOfImportedImplantConfig(PlannedTooth, PlannedAbutmentInterfaceSignature, PlannedAbutmentInterfaceSignatureWasCorrect, PlannedAbutmentInterfaceConfig, PlannedTooth.ImplantType == ImplantType.ToothImplant && HasPlannedAbutment ? ToothPartType.ABDPost : ToothPartType.AbutmentInterface);
        }
    }

    public string AbutmentInterfaceSignatureState
    {
        get
        {
            // Same state-to-text mapping as the other signature indicators.
            var indicator = ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.SignatureState.Invalid"];

            var signatureState = SignatureStateOfLoadedAbutmentInterface;

            if (signatureState == SignatureStates.ValidSignature)
                indicator = ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.SignatureState.Valid"];
            else if (signatureState == SignatureStates.Undefined || signatureState == SignatureStates.MissingSignature)
                indicator = ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.SignatureState.NotAvailable"];

            return indicator;
        }
    }

    public Brush AbutmentInterfaceSignatureStateColor
    {
        // Green for ValidSignature or NoSignaturesRequired, as for the abutment.
        get { return SignatureStateOfLoadedAbutmentInterface == SignatureStates.ValidSignature || SignatureStateOfLoadedAbutmentInterface == SignatureStates.NoSignaturesRequired ? Brushes.Green : Brushes.Crimson; }
    }

    public string PlannedAbutmentInterfaceSignature { get { return _plannedAbutmentInterfaceSignature; } set { _plannedAbutmentInterfaceSignature = value; } }

    public bool PlannedAbutmentInterfaceSignatureWasCorrect { get; set; }

    public string AbutmentInterfaceLabel
    {
        get { return ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.AbutmentInterfaceLabel"]; }
    }

    public string PlannedToothNumberDisplayName { get { return _plannedToothNumberDisplayName; } set { _plannedToothNumberDisplayName = value; } }

    public string ToothNumberDisplayName
    {
        get
        {
            // Joins the translated tooth label and the number with one space. A null number
            // concatenates as empty, which leaves the label followed by a trailing space.
            return ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.ToothLabel"] + " " + _plannedToothNumberDisplayName;
        }
    }

    public string PlannedSleeveCAMDescriptor
    {
        get
        {
            // A stored descriptor wins. Otherwise the three keywords are joined with " : " and
            // empty ones are kept. Example: keyword "A", empty type and subtype "C" give "A :  :
            // C", and all three empty give " :  : ", never an empty string.
            if (!string.IsNullOrEmpty(_plannedSleeveCAMDescriptor))
                return _plannedSleeveCAMDescriptor;

            return string.Join(" : ", new string[] { PlannedSleeveKeyword, PlannedSleeveTypeKeyword, PlannedSleeveSubTypeKeyword });
        }
        set { _plannedSleeveCAMDescriptor = value; }
    }

    public string PlannedSleeveKeyword
    {
        get
        {
            // Converts a null field to string.Empty, so HasPlannedSleeve and the descriptor
            // builders never see null. The other sleeve, kit and drill protocol string getters
            // below do the same.
            if (!string.IsNullOrEmpty(_plannedSleeveKeyword))
                return _plannedSleeveKeyword;
            return string.Empty;
        }
        set { _plannedSleeveKeyword = value; }
    }

    public string PlannedSleeveDisplayName
    {
        get
        {
            if (!string.IsNullOrEmpty(_plannedSleeveDisplayName))
                return _plannedSleeveDisplayName;
            return string.Empty;
        }
        set { _plannedSleeveDisplayName = value; }
    }

    public string PlannedSleeveTypeKeyword
    {
        get
        {
            if (!string.IsNullOrEmpty(_plannedSleeveTypeKeyword))
                return _plannedSleeveTypeKeyword;
            return string.Empty;
        }
        set { _plannedSleeveTypeKeyword = value; }
    }
    public string PlannedSleeveTypeDisplayName
    {
        get
        {
            if (!string.IsNullOrEmpty(_plannedSleeveTypeDisplayName))
                return _plannedSleeveTypeDisplayName;
            return string.Empty;
        }
        set { _plannedSleeveTypeDisplayName = value; }
    }
    public string PlannedSleeveSubTypeKeyword
    {
        get
        {
            if (!string.IsNullOrEmpty(_plannedSleeveSubTypeKeyword))
                return _plannedSleeveSubTypeKeyword;
            return string.Empty;
        }
        set { _plannedSleeveSubTypeKeyword = value; }
    }
    public string PlannedSleeveSubtypeDisplayName
    {
        get
        {
            if (!string.IsNullOrEmpty(_plannedSleeveSubtypeDisplayName))
                return _plannedSleeveSubtypeDisplayName;
            return string.Empty;
        }
        set { _plannedSleeveSubtypeDisplayName = value; }
    }

    /// <summary>
    /// Only the keyword counts. Type or subtype keywords without a main keyword do not make a
    /// sleeve planned, so its signature state becomes NoSignaturesRequired.
    /// </summary>
    public bool HasPlannedSleeve { get { return !string.IsNullOrEmpty(PlannedSleeveKeyword); } }

    public Sleeve PlannedSleeve { get { return _plannedSleeve; } set { _plannedSleeve = value; } }

    public string PlannedSleeveLibrarySignature { get { return _plannedSleeveLibrarySignature; } set { _plannedSleeveLibrarySignature = value; } }

    public bool PlannedSleeveLibrarySignatureWasCorrect { get; set; }

    public SignatureStates SignatureStateOfPlannedSleeve
    {
        get
        {
            // Unlike the other parts, the sleeve check takes no tooth and looks only at the
            // signature string, the flag and the resolved Sleeve.
            if (!HasPlannedSleeve)
                return SignatureStates.NoSignaturesRequired;
            else
                return GetSignatureStateOfPlannedSleeve(PlannedSleeveLibrarySignature, PlannedSleeveLibrarySignatureWasCorrect, PlannedSleeve);
        }
    }

    public string SleeveLabel
    {
        get { return ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.SleeveLabel"]; }
    }

    public string PlannedSleeveDescriptor
    {
        get
        {
            // Unlike PlannedSleeveCAMDescriptor, empty type or subtype keywords are skipped.
            // Example: keyword "A", empty type and subtype "C" give "A : C", and an empty keyword
            // with type "B" gives " : B".
            var descriptor = PlannedSleeveKeyword;

            if (!string.IsNullOrEmpty(PlannedSleeveTypeKeyword))
                descriptor += " : " + PlannedSleeveTypeKeyword;

            if (!string.IsNullOrEmpty(PlannedSleeveSubTypeKeyword))
                descriptor += " : " + PlannedSleeveSubTypeKeyword;

            return descriptor;
        }
    }

    /// <summary>
    /// Looks only for a Sleeve part on the planned tooth; PlannedSleeve is not consulted.
    /// </summary>
    private bool IsPlannedSleeveLoaded { get { return !string.IsNullOrEmpty(PlannedSleeveKeyword) && _plannedTooth is not null && _plannedTooth[ToothPartType.Sleeve] is not null; } }

    public string PlannedSleeveIsLoadedIndicator
    {
        get
        {
            if (!IsPlannedSleeveLoaded)
                return ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.NotSetOrLoadedLabel"];

            return ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.ImplantPartsLoadedLabel"];
        }
    }

    public Brush PlannedSleeveIsLoadedIndicatorColor { get { return IsPlannedSleeveLoaded ? Brushes.Green : Brushes.Crimson; } }

    public string PlannedSleeveSignatureStateIndicator
    {
        get
        {
            var indicator = ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.SignatureState.Invalid"];

            var signatureState = SignatureStateOfPlannedSleeve;

            if (signatureState == SignatureStates.ValidSignature)
                indicator = ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.SignatureState.Valid"];
            else if (signatureState == SignatureStates.Undefined || signatureState == SignatureStates.MissingSignature)
                indicator = ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.SignatureState.NotAvailable"];

            return indicator;
        }
    }

    /// <summary>
    /// Green for ValidSignature or NoSignaturesRequired.
    /// </summary>
    public Brush PlannedSleeveSignatureStateIndicatorColor { get { return SignatureStateOfPlannedSleeve == SignatureStates.ValidSignature || SignatureStateOfPlannedSleeve == SignatureStates.NoSignaturesRequired ? Brushes.Green : Brushes.Crimson; } }

    public string PlannedKitKeyword
    {
        get
        {
            if (!string.IsNullOrEmpty(_plannedKitKeyword))
                return _plannedKitKeyword;
            return string.Empty;
        }
        set { _plannedKitKeyword = value; }
    }

    public string PlannedKitDisplayName
    {
        get
        {
            if (!string.IsNullOrEmpty(_plannedKitDisplayName))
                return _plannedKitDisplayName;
            return string.Empty;
        }
        set { _plannedKitDisplayName = value; }
    }

    /// <summary>
    /// Decided by the keyword alone; a keyword with no resolved Kit still counts as planned and is
    /// checked by the signature fallback.
    /// </summary>
    public bool HasPlannedKit { get { return !string.IsNullOrEmpty(PlannedKitKeyword); } }

    public Kit PlannedKit { get { return _plannedKit; } set { _plannedKit = value; } }

    public string PlannedKitLibrarySignature { get { return _plannedKitLibrarySignature; } set { _plannedKitLibrarySignature = value; } }

    public bool PlannedKitSignatureWasCorrect { get { return _plannedKitLibrarySignatureWasCorrect; } set { _plannedKitLibrarySignatureWasCorrect = value; } }

    public SignatureStates SignatureStateOfPlannedKit
    {
        get
        {
            // Passes the planned tooth because whether the kit fallback applies depends on that
            // tooth's surgical guide configuration.
            if (!HasPlannedKit)
                return SignatureStates.NoSignaturesRequired;
            else
                return GetSignatureStateOfPlannedKit(PlannedTooth, PlannedKitLibrarySignature, PlannedKitSignatureWasCorrect, PlannedKit);
        }
    }

    public string KitLabel
    {
        get { return ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.KitLabel"]; }
    }

    /// <summary>
    /// Checks that the tooth's surgical guide configuration carries kit data, not whether
    /// PlannedKit was resolved.
    /// </summary>
    private bool IsPlannedKitLoaded { get { return !string.IsNullOrEmpty(PlannedKitKeyword) && _plannedTooth is not null && _plannedTooth.SurgicalGuideConfiguration is not null && _plannedTooth.SurgicalGuideConfiguration.SurgicalKitData is not null; } }

    public string PlannedKitIsLoadedIndicator
    {
        get
        {
            if (!IsPlannedKitLoaded)
                return ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.NotSetOrLoadedLabel"];

            return ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.ImplantPartsLoadedLabel"];
        }
    }

    public Brush PlannedKitIsLoadedIndicatorColor { get { return IsPlannedKitLoaded ? Brushes.Green : Brushes.Crimson; } }

    public string PlannedKitSignatureStateIndicator
    {
        get
        {
            // Same state-to-text mapping as the other signature indicators.
            var indicator = ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.SignatureState.Invalid"];

            var signatureState = SignatureStateOfPlannedKit;

            if (signatureState == SignatureStates.ValidSignature)
                indicator = ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.SignatureState.Valid"];
            else if (signatureState == SignatureStates.Undefined || signatureState == SignatureStates.MissingSignature)
                indicator = ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.SignatureState.NotAvailable"];

            return indicator;
        }
    }

    /// <summary>
    /// Green for ValidSignature or NoSignaturesRequired.
    /// </summary>
    public Brush PlannedKitSignatureStateIndicatorColor { get { return SignatureStateOfPlannedKit == SignatureStates.ValidSignature || SignatureStateOfPlannedKit == SignatureStates.NoSignaturesRequired ? Brushes.Green : Brushes.Crimson; } }

    public string PlannedDrillProtocolCAMDescriptor
    {
        get
        {
            // Also read, instead of the field, by HasPlannedDrillProtocol and
            // PlannedConfigsAreAvailable; after null-to-empty conversion both see the same
            // emptiness.
            if (!string.IsNullOrEmpty(_plannedDrillProtocolCAMDescriptor))
                return _plannedDrillProtocolCAMDescriptor;
            return string.Empty;
        }
        set { _plannedDrillProtocolCAMDescriptor = value; }
    }

    public string PlannedDrillProtocolDisplayName
    {
        get
        {
            if (!string.IsNullOrEmpty(_plannedDrillProtocolDisplayName))
                return _plannedDrillProtocolDisplayName;
            return string.Empty;
        }
        set { _plannedDrillProtocolDisplayName = value; }
    }

    public bool HasPlannedDrillProtocol { get { return !string.IsNullOrEmpty(PlannedDrillProtocolCAMDescriptor); } }

    public DrillProtocol PlannedDrillProtocol { get; set; }

    /// <summary>
    /// Has no initializer, so it starts null; the drill protocol helper tests it with
    /// IsNullOrEmpty, which treats null like an empty signature.
    /// </summary>
    public string PlannedDrillProtocolLibrarySignature { get; set; }

    public bool PlannedDrillProtocolLibrarySignatureWasCorrect { get; set; }

    public SignatureStates SignatureStateOfPlannedDrillProtocol
    {
        get
        {
            // An unplanned drill protocol needs no signature; otherwise the state depends on the
            // tooth, the signature values and the resolved protocol.
            if (!HasPlannedDrillProtocol)
                return SignatureStates.NoSignaturesRequired;
            else
                return GetSignatureStateOfPlannedDrillProtocol(PlannedTooth, PlannedDrillProtocolLibrarySignature, PlannedDrillProtocolLibrarySignatureWasCorrect, PlannedDrillProtocol);
        }
    }

    public string DrillProtocolLabel
    {
        get { return ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.DrillProtocolLabel"]; }
    }

    /// <summary>
    /// Checks for a drill protocol on the tooth's surgical guide configuration;
    /// PlannedDrillProtocol itself is not consulted.
    /// </summary>
    public bool IsPlannedDrillProtocolLoaded { get { return !string.IsNullOrEmpty(PlannedDrillProtocolCAMDescriptor) && _plannedTooth is not null && _plannedTooth.SurgicalGuideConfiguration is not null && _plannedTooth.SurgicalGuideConfiguration.DrillProtocol is not null; } }

    public string PlannedDrillProtocolIsLoadedIndicator
    {
        get
        {
            if (!IsPlannedDrillProtocolLoaded)
                return ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.NotSetOrLoadedLabel"];

            return ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.ImplantPartsLoadedLabel"];
        }
    }

    public Brush PlannedDrillProtocolIsLoadedIndicatorColor { get { return IsPlannedDrillProtocolLoaded ? Brushes.Green : Brushes.Crimson; } }

    public string PlannedDrillProtocolSignatureStateIndicator
    {
        get
        {
            // Same state-to-text mapping as the other signature indicators.
            var indicator = ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.SignatureState.Invalid"];

            var signatureState = SignatureStateOfPlannedDrillProtocol;

            if (signatureState == SignatureStates.ValidSignature)
                indicator = ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.SignatureState.Valid"];
            else if (signatureState == SignatureStates.Undefined || signatureState == SignatureStates.MissingSignature)
                indicator = ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.SignatureState.NotAvailable"];

            return indicator;
        }
    }

    /// <summary>
    /// Green for ValidSignature or NoSignaturesRequired.
    /// </summary>
    public Brush PlannedDrillProtocolSignatureStateIndicatorColor { get { return SignatureStateOfPlannedDrillProtocol == SignatureStates.ValidSignature || SignatureStateOfPlannedDrillProtocol == SignatureStates.NoSignaturesRequired ? Brushes.Green : Brushes.Crimson; } }

    public ImportedImplantLibraryState(Tooth tooth, Scene scene) : base(tooth, scene)
    {
        // Reads tooth.ToothNumberForDisplay, so the tooth passed in must be non-null.
        this._plannedToothNumberDisplayName = tooth.ToothNumberForDisplay;
    }

    /// <summary>
    /// Shared acceptance rule for the non-implant parts in
    /// PlannedConfigsHaveValidOrNotRequiredSignatures: valid, or nothing to check.
    /// </summary>
    private static bool IsValidOrNotRequired(SignatureStates signatureState)
    {
        return signatureState == SignatureStates.ValidSignature || signatureState == SignatureStates.NoSignaturesRequired;
    }

    private SignatureStates GetSignatureStateOfPlannedSleeve(string signatureOfPlannedSleeve, bool signatureOfPlannedSleeveWasCorrect, Sleeve plannedSleeve)
    {
        // Without a resolved Sleeve, only the imported signature string is judged. It must be
        // non-empty, the caller's flag must be true, and RecalledLibrarySignatureManager must not
        // list it as a recalled surgical guide library signature.
        if (plannedSleeve is null)
        {
            if (!string.IsNullOrEmpty(signatureOfPlannedSleeve))
                return signatureOfPlannedSleeveWasCorrect && !RecalledLibrarySignatureManager.IsRecalledLibrarySignature(signatureOfPlannedSleeve, LibrarySignatureType.SurgicalGuideLibrarySignature) ? SignatureStates.ValidSignature : SignatureStates.Invalid;
            else
                return SignatureStates.Invalid;
        }

        // With a resolved Sleeve, the library data is checked instead. The sleeve must be signed,
        // its file signatures must all match, and every part info must be signed.
        var plannedLibrarySignatureMatchesLibraryData = plannedSleeve.IsSigned && plannedSleeve.AllFileSignaturesMatch() && plannedSleeve.AllPartInfosAreSigned();

        // The caller's flag is still required; the recall check is applied only in the branch
        // without a resolved sleeve.
        return signatureOfPlannedSleeveWasCorrect && plannedLibrarySignatureMatchesLibraryData ? SignatureStates.ValidSignature : SignatureStates.Invalid;
    }

    private SignatureStates GetSignatureStateOfPlannedKit(Tooth tooth, string signatureOfPlannedKit, bool signatureOfPlannedKitWasCorrect, Kit plannedKit)
    {
        // The fallback branch is taken when the tooth, its surgical guide configuration or the
        // resolved kit is missing. Any one of them being null routes the decision to the signature
        // string and recall check.
        if (tooth is null || tooth.SurgicalGuideConfiguration is null || plannedKit is null)
        {
            // Valid only for a non-empty signature whose flag is true and which is not a recalled
            // surgical guide library signature; an empty signature gives Invalid.
            if (!string.IsNullOrEmpty(signatureOfPlannedKit))
                return signatureOfPlannedKitWasCorrect && !RecalledLibrarySignatureManager.IsRecalledLibrarySignature(signatureOfPlannedKit, LibrarySignatureType.SurgicalGuideLibrarySignature) ? SignatureStates.ValidSignature : SignatureStates.Invalid;
            else
                return SignatureStates.Invalid;
        }

        // With tooth, configuration and kit all present, the result needs the caller's flag and a
        // signed kit; no recall check is made here.
        return signatureOfPlannedKitWasCorrect && plannedKit.IsSigned ? SignatureStates.ValidSignature : SignatureStates.Invalid;
    }

    private SignatureStates GetSignatureStateOfPlannedDrillProtocol(Tooth tooth, string signatureOfPlannedDrillProtocol, bool signatureOfPlannedDrillProtocolWasCorrect, DrillProtocol plannedDrillProtocol)
    {
        // Same three-way null test as the kit: a missing tooth, surgical guide configuration or
        // resolved protocol sends the decision to the signature-string fallback.
        if (tooth is null || tooth.SurgicalGuideConfiguration is null || plannedDrillProtocol is null)
        {
            if (!string.IsNullOrEmpty(signatureOfPlannedDrillProtocol))
                return signatureOfPlannedDrillProtocolWasCorrect && !RecalledLibrarySignatureManager.IsRecalledLibrarySignature(signatureOfPlannedDrillProtocol, LibrarySignatureType.SurgicalGuideLibrarySignature) ? SignatureStates.ValidSignature : SignatureStates.Invalid;
            else
                return SignatureStates.Invalid;
        }

        // With everything present, the result needs the caller's flag and a signed drill protocol;
        // the recall check is used only in the fallback.
        return signatureOfPlannedDrillProtocolWasCorrect && plannedDrillProtocol.IsSigned ? SignatureStates.ValidSignature : SignatureStates.Invalid;
    }
}
