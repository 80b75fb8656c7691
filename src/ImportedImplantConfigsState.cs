/*
 * Keeps, for one planned tooth, what an implant planning import asked for (CAM descriptors, sleeve
 * and kit keywords, library signatures and whether each was correct) next to the configs and parts
 * actually loaded. It turns that comparison into translated labels and crimson or green brushes
 * for display. Each part group (implant, abutment, abutment interface, sleeve, kit) follows the
 * same chain: a loaded test reads the Tooth, a SignatureStateOf property hands off to one of three
 * private evaluators at the end, and indicator and color properties map the result to text and
 * brush. Nothing is cached, so every getter recomputes from the current fields and callers can
 * fill the setters in any order before reading. PlannedConfigsHaveValidOrNotRequiredSignatures and
 * PlannedConfigsAreAvailable fold all five groups into single yes/no answers.
 */
using System.Windows.Media;

using DentalData;

using DentalConfig;
using DentalData.SurgicalGuide;
using System.Windows;

namespace DentalHelperLib
{
    /// <summary>
    /// One instance exists per tooth; the constructor fixes the tooth and scene, and everything
    /// else arrives through setters that only store values.
    /// </summary>
    public class ImportedImplantConfigsState
    {
        #region Internal data
        /// <summary>
        /// Starts as the translated "not set or loaded" text rather than empty. Until a caller
        /// replaces it, PlannedConfigsAreAvailable therefore treats the implant as requested and
        /// needs PlannedImplantConfig to be set. The non-empty test in IsPlannedImplantLoaded is
        /// also met by this default.
        /// </summary>
        private string _plannedImplantConfigCAMDescriptor = ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.NotSetOrLoadedLabel"];

        /// <summary>
        /// Empty means no implant signature was imported. GetSignatureStateOfImportedImplantConfig
        /// turns that into Invalid when no config is loaded, and into MissingSignature when a
        /// loaded config passes its checks.
        /// </summary>
        private string _plannedImplantLibrarySignature = string.Empty;
        /// <summary>
        /// Set only in the constructor and exposed read-only; every loaded-part check looks up
        /// parts on this tooth or its jaw.
        /// </summary>
        private Tooth _plannedTooth = null;
        /// <summary>
        /// Copied from the tooth at construction but writable afterwards, so the shown number can
        /// differ from the tooth's own.
        /// </summary>
        private string _plannedToothNumberDisplayName = null;

        /// <summary>
        /// An empty descriptor means no abutment was planned; HasPlannedAbutment, and through it
        /// the abutment signature state, read this field.
        /// </summary>
        private string _plannedAbutmentConfigCAMDescriptor = string.Empty;
        private string _plannedAbutmentSignature = string.Empty;
        /// <summary>
        /// Same role for the abutment interface: empty means not planned, which makes its signature
        /// state NoSignaturesRequired.
        /// </summary>
        private string _plannedAbutmentInterfaceConfigCAMDescriptor = string.Empty;
        private string _plannedAbutmentInterfaceSignature = string.Empty;

        /// <summary>
        /// Handed unchanged to the sleeve evaluator; it only matters when checked against the
        /// recall list or when it is empty.
        /// </summary>
        private string _plannedSleeveLibrarySignature = string.Empty;
        /// <summary>
        /// Handed unchanged to the kit evaluator, with the same use as the sleeve signature.
        /// </summary>
        private string _plannedKitLibrarySignature = string.Empty;

        /// <summary>
        /// A non-empty sleeve keyword is what makes a sleeve count as planned. The type and subtype
        /// keywords only feed PlannedSleeveDescriptor, and the display names are only stored.
        /// </summary>
        private string _plannedSleeveKeyword = string.Empty;
        private string _plannedSleeveDisplayName = string.Empty;
        private string _plannedSleeveTypeKeyword = string.Empty;
        private string _plannedSleeveTypeDisplayName = string.Empty;
        private string _plannedSleeveSubTypeKeyword = string.Empty;
        private string _plannedSleeveSubtypeDisplayName = string.Empty;

        /// <summary>
        /// A non-empty kit keyword is what makes a kit count as planned; the display name plays no
        /// part in any check.
        /// </summary>
        private string _plannedKitKeyword = string.Empty;
        private string _plannedKitDisplayName = string.Empty;
        #endregion

        #region Import Data
        /// <summary>
        /// Result of a signature check for one part group. The getters shown produce only Invalid,
        /// NoSignaturesRequired, MissingSignature and ValidSignature; Undefined is the default
        /// value, and the indicator getters show it the same way as MissingSignature.
        /// </summary>
        public enum SignatureStates
        {
            Undefined = 0,
            Invalid,
            /// <summary>
            /// Given by the abutment, interface, sleeve and kit getters when that part was not
            /// planned. The combined check and those groups' signature colors count it as
            /// acceptable.
            /// </summary>
            NoSignaturesRequired,
            /// <summary>
            /// Only the implant, abutment and interface evaluator yields this: the library checks
            /// passed, but the planned or the loaded signature string is empty.
            /// </summary>
            MissingSignature,
            ValidSignature,
        }

        /// <summary>
        /// Reads tooth.ToothNumberForDisplay at once, so a null tooth throws here. Later getters
        /// such as SignatureStateOfLoadedAbutment read PlannedTooth.ImplantType directly and rely
        /// on this.
        /// </summary>
        public ImportedImplantConfigsState (Tooth tooth, Scene scene)
        {
            _plannedTooth = tooth;
            _plannedToothNumberDisplayName = tooth.ToothNumberForDisplay;
            _scene = scene;
        }

        /// <summary>
        /// Stored at construction and only handed back through Scene; no logic in this class reads
        /// it.
        /// </summary>
        private Scene _scene;

        public Scene Scene => _scene;

        public Tooth PlannedTooth => _plannedTooth;

        public string PlannedToothNumberDisplayName
        {
            get => _plannedToothNumberDisplayName;
            set => _plannedToothNumberDisplayName = value;
        }

        /// <summary>
        /// Joins the translated tooth label and the display name with one space; a label L and a
        /// name N give "L N".
        /// </summary>
        public string ToothNumberDisplayName => ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.ToothLabel"] + " " + _plannedToothNumberDisplayName;
        
        /// <summary>
        /// All five groups must pass. The implant must be exactly ValidSignature, and its getter
        /// has no not-planned shortcut. The other four also accept NoSignaturesRequired, which they
        /// get when nothing of that kind was planned. Any Invalid, MissingSignature or Undefined
        /// yields false.
        /// </summary>
        public bool PlannedConfigsHaveValidOrNotRequiredSignatures
        {
            get
            {
                // Each test re-reads its property, so the evaluators run again on every call. A
                // failing outer test skips the inner groups entirely.
                if (SignatureStateOfLoadedImplant.Equals(SignatureStates.ValidSignature))
                {
                    if(SignatureStateOfLoadedAbutment.Equals(SignatureStates.ValidSignature) ||
                        SignatureStateOfLoadedAbutment.Equals(SignatureStates.NoSignaturesRequired))
                    {
                        if(SignatureStateOfLoadedAbutmentInterface.Equals(SignatureStates.ValidSignature) ||
                            SignatureStateOfLoadedAbutmentInterface.Equals(SignatureStates.NoSignaturesRequired))
                        { 
                            if(SignatureStateOfPlannedSleeve.Equals(SignatureStates.ValidSignature) ||
                                SignatureStateOfPlannedSleeve.Equals(SignatureStates.NoSignaturesRequired))
                            {
                                if(SignatureStateOfPlannedKit.Equals(SignatureStates.ValidSignature) ||
                                    SignatureStateOfPlannedKit.Equals(SignatureStates.NoSignaturesRequired))
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
                // Reached as soon as any group fails its test.
                return false;
            }
        }

        /// <summary>
        /// Column headings for the display; like every translated string here, they are looked up
        /// again on each read.
        /// </summary>
        public string SignatureLabel => ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.SignatureLabel"];
        public string PlannedLabel => ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.PlannedLabel"];
        public string LoadedLabel => ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.LoadedLabel"];

        #region Implant
        public string PlannedImplantConfigCAMDescriptor
        {
            get => _plannedImplantConfigCAMDescriptor;
            set => _plannedImplantConfigCAMDescriptor = value;
        }

        /// <summary>
        /// True only when a descriptor text is present, a planned implant config is set, and the
        /// tooth holds an Implant part. Because the descriptor defaults to a non-empty label, the
        /// first test alone does not show that a descriptor was imported. The Implant part is not
        /// compared to the config.
        /// </summary>
        public bool IsPlannedImplantLoaded => !string.IsNullOrEmpty(PlannedImplantConfigCAMDescriptor) && IsPlannedImplantConfigAvailable
            && (_plannedTooth != null && _plannedTooth[ToothPartType.Implant] != null);

        /// <summary>
        /// Same as IsPlannedImplantLoaded but keyed on the placeholder config. Both can be true at
        /// once, in which case the indicator shows the loaded label.
        /// </summary>
        public bool IsPlaceholderImplantLoaded => !string.IsNullOrEmpty(PlannedImplantConfigCAMDescriptor) && IsPlaceholderImplantConfigAvailable
            && (_plannedTooth != null && _plannedTooth[ToothPartType.Implant] != null);

        /// <summary>
        /// Precedence is the planned implant first, then the placeholder, otherwise the not-set
        /// text.
        /// </summary>
        public string PlannedImplantIsLoadedIndicator
        {
            get
            {
                string returnString = ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.NotSetOrLoadedLabel"];
                if (IsPlannedImplantLoaded)
                    returnString = ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.ImplantPartsLoadedLabel"];
                else if (IsPlaceholderImplantLoaded)
                    returnString = ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.ImplantPlaceholderLabel"];

                return returnString;
            }
        }

        /// <summary>
        /// Only a loaded planned implant is green; a loaded placeholder gets crimson here although
        /// the text indicator names it.
        /// </summary>
        public Brush PlannedImplantIsLoadedIndicatorColor
        {
            get
            {
                if(!IsPlannedImplantLoaded)
                {
                    return Brushes.Crimson;
                }
                return Brushes.Green;
            }
        }

        /// <summary>
        /// Config resolved for the planned implant. When it is null, PlannedConfigsAreAvailable
        /// fails and the evaluator falls back to checking only the imported signature.
        /// </summary>
        private ImplantConfig _plannedImplantConfig = null;

        public ImplantConfig PlannedImplantConfig { get => _plannedImplantConfig; set => _plannedImplantConfig = value; }

        public bool IsPlannedImplantConfigAvailable => !(PlannedImplantConfig == null);
        
        /// <summary>
        /// Follows the rule "if it was asked for, it was found": a pair fails only when its
        /// descriptor or keyword is non-empty and its object is null. For example, sleeve keyword
        /// "S" with PlannedSleeve null gives false, while an empty sleeve keyword with
        /// PlannedSleeve null passes. It reads the raw fields, so a null keyword counts as not
        /// planned, the same as an empty one.
        /// </summary>
        public bool PlannedConfigsAreAvailable
        {
            get
            {
                if ((!string.IsNullOrEmpty(_plannedImplantConfigCAMDescriptor) && _plannedImplantConfig == null) ||
                    (!string.IsNullOrEmpty(_plannedAbutmentConfigCAMDescriptor) && _plannedAbutmentConfig == null) || 
                    (!string.IsNullOrEmpty(_plannedAbutmentInterfaceConfigCAMDescriptor) && _plannedAbutmentInterfaceConfig == null) || 
                    (!string.IsNullOrEmpty(_plannedSleeveKeyword) && _plannedSleeve == null) ||
                    (!string.IsNullOrEmpty(_plannedKitKeyword) && _plannedKit == null))
                    return false;
                return true;
            }
        }

        /// <summary>
        /// Kept apart from the planned implant config; it only affects IsPlaceholderImplantLoaded
        /// and the implant indicator text, never the signature state.
        /// </summary>
        private ImplantConfig _placeholderImplantConfig = null;
        public ImplantConfig PlaceholderImplantConfig { get => _placeholderImplantConfig; set => _placeholderImplantConfig = value; }

        public bool IsPlaceholderImplantConfigAvailable => !(PlaceholderImplantConfig == null);

        /// <summary>
        /// ValidSignature gives the Valid text, and Undefined or MissingSignature give
        /// NotAvailable; any other state keeps the Invalid text. The state is read once into a
        /// local, so the evaluator runs once per call.
        /// </summary>
        public string LoadedImplantSignatureStateIndicator
        {
            get
            {
                string returnString = ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.SignatureState.Invalid"];
                var signatureStateOfLoadedImplant = SignatureStateOfLoadedImplant;

                if (signatureStateOfLoadedImplant.Equals(SignatureStates.ValidSignature))
                    returnString = ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.SignatureState.Valid"];
                else if(signatureStateOfLoadedImplant.Equals(SignatureStates.Undefined) ||
                    signatureStateOfLoadedImplant.Equals(SignatureStates.MissingSignature))
                    returnString = ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.SignatureState.NotAvailable"];

                return returnString;
            }
        }
                
        /// <summary>
        /// The implant always goes through the evaluator, and the Implant part type is used to find
        /// the loaded part.
        /// </summary>
        public SignatureStates SignatureStateOfLoadedImplant => GetSignatureStateOfImportedImplantConfig(PlannedTooth, PlannedImplantLibrarySignature, PlannedImplantLibrarySignatureWasCorrect, PlannedImplantConfig, ToothPartType.Implant);

        public string PlannedImplantLibrarySignature
        {
            get => _plannedImplantLibrarySignature;
            set => _plannedImplantLibrarySignature = value;
        }

        public bool impreciseAlignement;

        /// <summary>
        /// Supplied from outside and false by default. While it stays false the implant state is
        /// Invalid on every path, since both evaluator branches require it.
        /// </summary>
        private bool _plannedImplantLibrarySignatureWasCorrect = false;

        public bool PlannedImplantLibrarySignatureWasCorrect { get => _plannedImplantLibrarySignatureWasCorrect; set => _plannedImplantLibrarySignatureWasCorrect = value; }

        /// <summary>
        /// Only ValidSignature is green, which matches the combined check's demand on the implant.
        /// </summary>
        public Brush ImplantSignatureStateColor
        {
            get
            {
                if (!SignatureStateOfLoadedImplant.Equals(SignatureStates.ValidSignature))
                {
                    return Brushes.Crimson;
                }
                return Brushes.Green;
            }
        }

        public string ImplantLabel => ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.ImplantLabel"];
        #endregion

        #region Abutment
        /// <summary>
        /// For a LocatorImplantSet tooth this config is matched against LocatorImplant parts
        /// instead of Abutment parts.
        /// </summary>
        private ImplantConfig _plannedAbutmentConfig = null;

        public ImplantConfig PlannedAbutmentConfig { get => _plannedAbutmentConfig; set => _plannedAbutmentConfig = value; }

        public string PlannedAbutmentConfigCAMDescriptor
        {
            get => _plannedAbutmentConfigCAMDescriptor;
            set => _plannedAbutmentConfigCAMDescriptor = value;
        }

        /// <summary>
        /// Loaded if a descriptor exists and the tooth has an Abutment part. For a
        /// LocatorImplantSet it is also loaded if a LocatorImplant part on the jaw came from
        /// PlannedAbutmentConfig. A null config makes that second branch false, because the lookup
        /// returns null for it.
        /// </summary>
        public bool IsPlannedAbutmentLoaded => !string.IsNullOrEmpty(PlannedAbutmentConfigCAMDescriptor)
            && (_plannedTooth != null && (_plannedTooth[ToothPartType.Abutment] != null || (_plannedTooth.ImplantType.Equals(ImplantType.LocatorImplantSet) && GetToothPartOfPassedImplantConfig(_plannedTooth, _plannedAbutmentConfig, ToothPartType.LocatorImplant) != null)));

        public string PlannedAbutmentIsLoadedIndicator
        {
            get
            {
                string returnString = ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.ImplantPartsLoadedLabel"];

                // The empty-descriptor test is repeated inside IsPlannedAbutmentLoaded; either
                // way, an unplanned abutment reads as not set or loaded.
                if (string.IsNullOrEmpty(_plannedAbutmentConfigCAMDescriptor) || !IsPlannedAbutmentLoaded)
                    returnString = ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.NotSetOrLoadedLabel"];

                return returnString;
            }
        }

        /// <summary>
        /// An abutment that was never planned is crimson here, because IsPlannedAbutmentLoaded is
        /// false for an empty descriptor.
        /// </summary>
        public Brush PlannedAbutmentIsLoadedIndicatorColor
        {
            get
            {
                if (!IsPlannedAbutmentLoaded)
                {
                    return Brushes.Crimson;
                }
                return Brushes.Green;
            }
        }

        public bool HasPlannedAbutment => !string.IsNullOrEmpty(_plannedAbutmentConfigCAMDescriptor);

        public bool IsPlannedAbutmentConfigAvailable => !(_plannedAbutmentConfig == null);

        /// <summary>
        /// An unplanned abutment needs no signature. Otherwise the part type searched depends on
        /// the tooth: LocatorImplant for a LocatorImplantSet, Abutment in every other case.
        /// </summary>
        public SignatureStates SignatureStateOfLoadedAbutment
        {
            get
            {
                if (!HasPlannedAbutment)
                    return SignatureStates.NoSignaturesRequired;

                return GetSignatureStateOfImportedImplantConfig(PlannedTooth, PlannedAbutmentSignature, PlannedAbutmentSignatureWasCorrect, PlannedAbutmentConfig, PlannedTooth.ImplantType.Equals(ImplantType.LocatorImplantSet) ? ToothPartType.LocatorImplant : ToothPartType.Abutment  );
            }
        }

        public string LoadedAbutmentSignatureStateIndicator
        {
            get
            {
                string returnString = ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.SignatureState.Invalid"];
                var signatureStateOfLoadedAbutment = SignatureStateOfLoadedAbutment;

                if (signatureStateOfLoadedAbutment.Equals(SignatureStates.ValidSignature))
                    returnString = ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.SignatureState.Valid"];
                else if (signatureStateOfLoadedAbutment.Equals(SignatureStates.Undefined) ||
                    signatureStateOfLoadedAbutment.Equals(SignatureStates.MissingSignature))
                    returnString = ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.SignatureState.NotAvailable"];

                return returnString;
            }
        }

        public string PlannedAbutmentSignature
        {
            get => _plannedAbutmentSignature;
            set => _plannedAbutmentSignature = value;
        }

        /// <summary>
        /// No initializer, but bool fields default to false; as with the implant, false makes a
        /// planned abutment Invalid on every evaluator path.
        /// </summary>
        private bool _plannedAbutmentSignatureWasCorrect;

        public bool PlannedAbutmentSignatureWasCorrect { get => _plannedAbutmentSignatureWasCorrect; set => _plannedAbutmentSignatureWasCorrect = value; }

        public string AbutmentLabel => ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.AbutmentLabel"];

        /// <summary>
        /// Green for ValidSignature or NoSignaturesRequired, so an unplanned abutment is green here
        /// while its loaded color is crimson.
        /// </summary>
        public Brush AbutmentSignatureStateColor
        {
            get
            {
                if (!SignatureStateOfLoadedAbutment.Equals(SignatureStates.ValidSignature) && !SignatureStateOfLoadedAbutment.Equals(SignatureStates.NoSignaturesRequired))
                {
                    return Brushes.Crimson;
                }
                return Brushes.Green;
            }
        }
        #endregion

        #region Abutment Interface
        private ImplantConfig _plannedAbutmentInterfaceConfig = null;

        public ImplantConfig PlannedAbutmentInterfaceConfig { get => _plannedAbutmentInterfaceConfig; set => _plannedAbutmentInterfaceConfig = value; }

        public string PlannedAbutmentInterfaceConfigCAMDescriptor
        {
            get => _plannedAbutmentInterfaceConfigCAMDescriptor;
            set => _plannedAbutmentInterfaceConfigCAMDescriptor = value;
        }

        /// <summary>
        /// Works like IsPlannedAbutmentLoaded for AbutmentInterface parts. For any
        /// LocatorImplantSet tooth it also accepts a LocatorImplant part loaded from the interface
        /// config.
        /// </summary>
        public bool IsPlannedAbutmentInterfaceLoaded => !string.IsNullOrEmpty(PlannedAbutmentInterfaceConfigCAMDescriptor)
            && (_plannedTooth != null && (_plannedTooth[ToothPartType.AbutmentInterface] != null || (_plannedTooth.ImplantType.Equals(ImplantType.LocatorImplantSet) && GetToothPartOfPassedImplantConfig(_plannedTooth, _plannedAbutmentInterfaceConfig, ToothPartType.LocatorImplant) != null)));

        public string PlannedAbutmentInterfaceIsLoadedIndicator
        {
            get
            {
                string returnString = ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.ImplantPartsLoadedLabel"];

                if (string.IsNullOrEmpty(_plannedAbutmentInterfaceConfigCAMDescriptor) || !IsPlannedAbutmentInterfaceLoaded)
                    returnString = ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.NotSetOrLoadedLabel"];

                return returnString;
            }
        }

        public Brush PlannedAbutmentInterfaceIsLoadedIndicatorColor
        {
            get
            {
                if (!IsPlannedAbutmentInterfaceLoaded)
                {
                    return Brushes.Crimson;
                }
                return Brushes.Green;
            }
        }

        public bool HasPlannedAbutmentInterface => !string.IsNullOrEmpty(_plannedAbutmentInterfaceConfigCAMDescriptor);

        public bool IsPlannedAbutmentInterfaceConfigAvailable => !(_plannedAbutmentInterfaceConfig == null);

        public SignatureStates SignatureStateOfLoadedAbutmentInterface
        {
            get
            {
                if (!HasPlannedAbutmentInterface)
                    return SignatureStates.NoSignaturesRequired;

                // The LocatorImplant lookup is used only when the tooth is a LocatorImplantSet and
                // an abutment is also planned. A Locator tooth without a planned abutment searches
                // AbutmentInterface parts, unlike IsPlannedAbutmentInterfaceLoaded, which tries
                // Locator parts for any Locator tooth.
                return GetSignatureStateOfImportedImplantConfig(PlannedTooth, PlannedAbutmentInterfaceSignature, PlannedAbutmentInterfaceSignatureWasCorrect, PlannedAbutmentInterfaceConfig, PlannedTooth.ImplantType.Equals(ImplantType.LocatorImplantSet) && HasPlannedAbutment ? ToothPartType.LocatorImplant : ToothPartType.AbutmentInterface);
            }
        }

        /// <summary>
        /// Maps the state to text the same way the implant and abutment indicators do.
        /// </summary>
        public string AbutmentInterfaceSignatureState
        {
            get
            {
                string returnString = ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.SignatureState.Invalid"];
                var signatureStateOfLoadedAbutmentInterface = SignatureStateOfLoadedAbutmentInterface;

                if (signatureStateOfLoadedAbutmentInterface.Equals(SignatureStates.ValidSignature))
                    returnString = ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.SignatureState.Valid"];
                else if (signatureStateOfLoadedAbutmentInterface.Equals(SignatureStates.Undefined) ||
                    signatureStateOfLoadedAbutmentInterface.Equals(SignatureStates.MissingSignature))
                    returnString = ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.SignatureState.NotAvailable"];

                return returnString;
            }
        }

        public string PlannedAbutmentInterfaceSignature
        {
            get => _plannedAbutmentInterfaceSignature;
            set => _plannedAbutmentInterfaceSignature = value;
        }

        private bool _plannedAbutmentInterfaceSignatureWasCorrect;

        /// <summary>
        /// Default false; while it stays false, a planned interface is Invalid on every evaluator
        /// path.
        /// </summary>
        public bool PlannedAbutmentInterfaceSignatureWasCorrect { get => _plannedAbutmentInterfaceSignatureWasCorrect; set => _plannedAbutmentInterfaceSignatureWasCorrect = value; }

        public string AbutmentInterfaceLabel => ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.AbutmentInterfaceLabel"];

        public Brush AbutmentInterfaceSignatureStateColor
        {
            get
            {
                // Green for ValidSignature or NoSignaturesRequired, so an unplanned interface
                // shows green.
                if (!SignatureStateOfLoadedAbutmentInterface.Equals(SignatureStates.ValidSignature) &&  !SignatureStateOfLoadedAbutmentInterface.Equals(SignatureStates.NoSignaturesRequired))
                {
                    return Brushes.Crimson;
                }
                return Brushes.Green;
            }
        }
        #endregion


        #region Sleeve
        /// <summary>
        /// The getter turns a stored null into empty, so HasPlannedSleeve and the descriptor never
        /// see null, though the backing field can hold it.
        /// </summary>
        public string PlannedSleeveKeyword { get => _plannedSleeveKeyword != null ? _plannedSleeveKeyword : string.Empty ; set => _plannedSleeveKeyword = value; }

        public string PlannedSleeveDisplayName { get => _plannedSleeveDisplayName != null ? _plannedSleeveDisplayName : string.Empty; set => _plannedSleeveDisplayName = value; }

        public string PlannedSleeveTypeKeyword { get => _plannedSleeveTypeKeyword != null ? _plannedSleeveTypeKeyword : string.Empty; set => _plannedSleeveTypeKeyword = value; }
        public string PlannedSleeveTypeDisplayName { get => _plannedSleeveTypeDisplayName != null ? _plannedSleeveTypeDisplayName : string.Empty; set => _plannedSleeveTypeDisplayName = value; }

        public string PlannedSleeveSubTypeKeyword { get => _plannedSleeveSubTypeKeyword != null ? _plannedSleeveSubTypeKeyword : string.Empty; set => _plannedSleeveSubTypeKeyword = value; }
        public string PlannedSleeveSubtypeDisplayName { get => _plannedSleeveSubtypeDisplayName != null ? _plannedSleeveSubtypeDisplayName : string.Empty; set => _plannedSleeveSubtypeDisplayName = value; }

        /// <summary>
        /// A sleeve counts as planned only through its keyword; the display names and type keywords
        /// play no part.
        /// </summary>
        public bool HasPlannedSleeve => !string.IsNullOrEmpty(PlannedSleeveKeyword);

        private Sleeve _plannedSleeve = null;

        public Sleeve PlannedSleeve { get => _plannedSleeve; set => _plannedSleeve = value; }

        public string PlannedSleeveLibrarySignature
        {
            get => _plannedSleeveLibrarySignature;
            set => _plannedSleeveLibrarySignature = value;
        }

        /// <summary>
        /// Default false. While it stays false, a planned sleeve is Invalid whether or not
        /// PlannedSleeve is set.
        /// </summary>
        private bool _plannedSleeveLibrarySignatureWasCorrect = false;

        public bool PlannedSleeveLibrarySignatureWasCorrect { get => _plannedSleeveLibrarySignatureWasCorrect; set => _plannedSleeveLibrarySignatureWasCorrect = value; }

        /// <summary>
        /// Unlike the implant and abutment checks, no tooth is involved; only the imported
        /// signature, its flag and the sleeve object decide.
        /// </summary>
        public SignatureStates SignatureStateOfPlannedSleeve
        {
            get
            {
                if (!HasPlannedSleeve)
                    return SignatureStates.NoSignaturesRequired;

                return GetSignatureStateOfPlannedSleeve(PlannedSleeveLibrarySignature, PlannedSleeveLibrarySignatureWasCorrect, PlannedSleeve);
            }
        }

        public string SleeveLabel => ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.SleeveLabel"];

        /// <summary>
        /// Joins the non-empty parts with " : ", keyword first. Keyword "A", empty type and subtype
        /// "C" give "A : C". An empty keyword still leads, so type "B" alone gives " : B".
        /// </summary>
        public string PlannedSleeveDescriptor
        {
            get
            {
                string returnString = PlannedSleeveKeyword;
                if (!string.IsNullOrEmpty(PlannedSleeveTypeKeyword))
                    returnString += " : " + PlannedSleeveTypeKeyword;
                if (!string.IsNullOrEmpty(PlannedSleeveSubTypeKeyword))
                    returnString += " : " + PlannedSleeveSubTypeKeyword;
                return returnString;
            }
        }

        /// <summary>
        /// Private; it only looks for some Sleeve part on the tooth and does not compare it with
        /// PlannedSleeve.
        /// </summary>
        private bool IsPlannedSleeveLoaded => !string.IsNullOrEmpty(PlannedSleeveKeyword)
            && (_plannedTooth != null && _plannedTooth[ToothPartType.Sleeve]!= null);

        public string PlannedSleeveIsLoadedIndicator
        {
            get
            {
                return IsPlannedSleeveLoaded ? ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.ImplantPartsLoadedLabel"] : ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.NotSetOrLoadedLabel"];
            }
        }

        public Brush PlannedSleeveIsLoadedIndicatorColor
        {
            get
            {
                if (!IsPlannedSleeveLoaded)
                {
                    return Brushes.Crimson;
                }
                return Brushes.Green;
            }
        }

        /// <summary>
        /// Maps the state to text the same way as the other signature indicators, reading the state
        /// once.
        /// </summary>
        public string PlannedSleeveSignatureStateIndicator
        {
            get
            {
                string returnString = ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.SignatureState.Invalid"];
                var signatureStateOfPlannedSleeve = SignatureStateOfPlannedSleeve;

                if (signatureStateOfPlannedSleeve.Equals(SignatureStates.ValidSignature))
                    returnString = ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.SignatureState.Valid"];
                else if (signatureStateOfPlannedSleeve.Equals(SignatureStates.Undefined) ||
                    signatureStateOfPlannedSleeve.Equals(SignatureStates.MissingSignature))
                    returnString = ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.SignatureState.NotAvailable"];

                return returnString;
            }
        }

        public Brush PlannedSleeveSignatureStateIndicatorColor
        {
            get
            {
                // Green for ValidSignature or NoSignaturesRequired, so a tooth with no planned
                // sleeve shows green.
                if (!SignatureStateOfPlannedSleeve.Equals(SignatureStates.ValidSignature) &&!SignatureStateOfPlannedSleeve.Equals(SignatureStates.NoSignaturesRequired))
                {
                    return Brushes.Crimson;
                }
                return Brushes.Green;
            }
        }
        #endregion

        #region Kit
        /// <summary>
        /// Null assigned values read back as empty, so HasPlannedKit treats null and empty alike.
        /// </summary>
        public string PlannedKitKeyword { get => _plannedKitKeyword != null ? _plannedKitKeyword : string.Empty; set => _plannedKitKeyword = value; }

        public string PlannedKitDisplayName { get => _plannedKitDisplayName != null ? _plannedKitDisplayName : string.Empty; set => _plannedKitDisplayName = value; }

        public bool HasPlannedKit => !string.IsNullOrEmpty(PlannedKitKeyword);

        private Kit _plannedKit = null;

        public Kit PlannedKit { get => _plannedKit; set => _plannedKit = value; }

        public string PlannedKitLibrarySignature
        {
            get => _plannedKitLibrarySignature;
            set => _plannedKitLibrarySignature = value;
        }

        private bool _plannedKitLibrarySignatureWasCorrect = false;

        /// <summary>
        /// Feeds the kit evaluator; while it stays at its default false, a planned kit is Invalid
        /// on every path.
        /// </summary>
        public bool PlannedKitSignatureWasCorrect { get => _plannedKitLibrarySignatureWasCorrect; set => _plannedKitLibrarySignatureWasCorrect = value; }

        public SignatureStates SignatureStateOfPlannedKit
        {
            get
            {
                if (!HasPlannedKit)
                    return SignatureStates.NoSignaturesRequired;

                // PlannedTooth is passed so that the evaluator can treat a tooth without a
                // surgical guide configuration like a missing kit.
                return GetSignatureStateOfPlannedKit(PlannedTooth, PlannedKitLibrarySignature, PlannedKitSignatureWasCorrect, PlannedKit);
            }
        }

        public string KitLabel => ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.KitLabel"];

        /// <summary>
        /// Loaded means the tooth's surgical guide configuration carries kit data; that data is not
        /// compared with PlannedKit.
        /// </summary>
        private bool IsPlannedKitLoaded => !string.IsNullOrEmpty(PlannedKitKeyword) && (_plannedTooth != null && _plannedTooth.SurgicalGuideConfiguration != null && _plannedTooth.SurgicalGuideConfiguration.SurgicalKitData != null);

        public string PlannedKitIsLoadedIndicator
        {
            get
            {
                return IsPlannedKitLoaded ? ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.ImplantPartsLoadedLabel"] : ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.NotSetOrLoadedLabel"];
            }
        }

        public Brush PlannedKitIsLoadedIndicatorColor
        {
            get
            {
                if (!IsPlannedKitLoaded)
                {
                    return Brushes.Crimson;
                }
                return Brushes.Green;
            }
        }

        public string PlannedKitSignatureStateIndicator
        {
            get
            {
                string returnString = ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.SignatureState.Invalid"];
                var signatureStateOfPlannedKit = SignatureStateOfPlannedKit;

                if (signatureStateOfPlannedKit.Equals(SignatureStates.ValidSignature))
                    returnString = ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.SignatureState.Valid"];
                else if (signatureStateOfPlannedKit.Equals(SignatureStates.Undefined) ||
                    signatureStateOfPlannedKit.Equals(SignatureStates.MissingSignature))
                    returnString = ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.SignatureState.NotAvailable"];

                return returnString;
            }
        }

        public Brush PlannedKitSignatureStateIndicatorColor
        {
            get
            {
                if (!SignatureStateOfPlannedKit.Equals(SignatureStates.ValidSignature) && !SignatureStateOfPlannedKit.Equals(SignatureStates.NoSignaturesRequired))
                {
                    return Brushes.Crimson;
                }
                return Brushes.Green;
            }
        }


        #endregion
        /// <summary>
        /// Walks every part of the given type on the tooth's jaw, and for each one walks the
        /// tooth's current config setup. It returns the first part that some setup entry both
        /// matches by ConfigurationEquals and records as loaded from itself. A null tooth or config
        /// returns null, and so does a search with no match; the cost is parts times setup entries.
        /// </summary>
        private ToothPart GetToothPartOfPassedImplantConfig(Tooth toothOfRequestedToothPart, ImplantConfig configOfRequestedToothPart, ToothPartType partTypeOfRequestedToothPart)
        {
            if (toothOfRequestedToothPart == null || configOfRequestedToothPart == null)
                return null;

            foreach(var toothPart in toothOfRequestedToothPart.Jaw.AllPartsOfType(partTypeOfRequestedToothPart))
            {
                foreach(var configSet in toothOfRequestedToothPart.ImplantConfigSetup.CurrentImplantConfigSetup)
                {
                    // Both tests are needed. ConfigurationEquals alone would accept any part from
                    // an entry with an equal configuration, while ToothPartLoadedFromThisConfig
                    // ties the part to the entry that produced it.
                    if(configSet.ImplantConfig.ConfigurationEquals(configOfRequestedToothPart) && toothPart.Equals(configSet.ToothPartLoadedFromThisConfig))
                    {
                        return toothPart;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Order of decisions: with no tooth or no loaded config, only the imported signature, its
        /// flag and a recall lookup decide. Otherwise a false flag gives Invalid, then a library
        /// check through ImplantPlanningHelper runs, and an empty planned or loaded signature gives
        /// MissingSignature. For example, tooth and config present, flag true, part found, helper
        /// check passing and an empty planned signature give MissingSignature.
        /// </summary>
        private SignatureStates GetSignatureStateOfImportedImplantConfig(Tooth tooth, string signatureOfPlannedConfig, bool signatureOfPlannedConfigWasCorrect, ImplantConfig importedConfig, ToothPartType plannedToothPartType)
        {
            if(tooth == null || importedConfig == null)
            {
                if(!string.IsNullOrEmpty(signatureOfPlannedConfig))
                {
                    // With nothing loaded, a non-empty signature is Valid only if it was correct
                    // and is not recalled under the Implant signature type. Abutment and interface
                    // signatures route here as well, so they are checked under that same type.
                    bool checkSignatureState = signatureOfPlannedConfigWasCorrect && !RecalledLibrarySignatureManager.IsRecalledLibrarySignature(signatureOfPlannedConfig, LibrarySignatureType.Implant);
                    if (!checkSignatureState)
                        return SignatureStates.Invalid;
                    return SignatureStates.ValidSignature;
                }
                else
                {
                    return SignatureStates.Invalid;
                }
            }
            
            // Tested before any library lookup, so an incorrect imported signature returns without
            // touching the loaded config.
            if(!signatureOfPlannedConfigWasCorrect)
            {
                return SignatureStates.Invalid;
            }

            ToothPart toothPart = GetToothPartOfPassedImplantConfig(tooth, importedConfig, plannedToothPartType);

            // The loaded signature is read from the selected library entry in both branches below;
            // it only matters for the MissingSignature test at the end.
            string signatureOfLoadedConfig = string.Empty;
            if (toothPart != null)
            {
                signatureOfLoadedConfig = importedConfig.SelectedLibraryEntry.RequiredInfoSignature.Signature;

                // A loaded part was found, so the helper checks the library signature together
                // with that part.
                bool checkSignatureState = ImplantPlanningHelper.CheckImplantPartLibrarySignatureNowAndOnLoad(importedConfig, toothPart);
                if (!checkSignatureState)
                    return SignatureStates.Invalid;
            }
            else
            {
                signatureOfLoadedConfig = importedConfig.SelectedLibraryEntry.RequiredInfoSignature.Signature;
                // No loaded part was found, so the helper variant that skips part infos is used.
                bool checkSignatureState = ImplantPlanningHelper.CheckImplantPartLibrarySignatureNowAndOnLoadWithoutCheckForPartInfos(importedConfig);
                
                if (!checkSignatureState)
                    return SignatureStates.Invalid;
            }

            // Reached only after the helper check passed.
            if (string.IsNullOrEmpty(signatureOfPlannedConfig) || string.IsNullOrEmpty(signatureOfLoadedConfig))
                return SignatureStates.MissingSignature;

            return SignatureStates.ValidSignature;
        }

        /// <summary>
        /// Same shape as the implant evaluator without a part lookup; the recall check uses the
        /// Instrument signature type.
        /// </summary>
        private SignatureStates GetSignatureStateOfPlannedSleeve(string signatureOfPlannedSleeve, bool signatureOfPlannedSleeveWasCorrect, Sleeve plannedSleeve)
        {
            if (plannedSleeve == null)
            {
                if (!string.IsNullOrEmpty(signatureOfPlannedSleeve))
                {
                    bool checkSignatureState = signatureOfPlannedSleeveWasCorrect && !RecalledLibrarySignatureManager.IsRecalledLibrarySignature(signatureOfPlannedSleeve, LibrarySignatureType.Instrument);
                    if (!checkSignatureState)
                        return SignatureStates.Invalid;
                    return SignatureStates.ValidSignature;
                }
                else
                {
                    return SignatureStates.Invalid;
                }
            }

            // With a sleeve object present, the sleeve must be signed, its file signatures must
            // match and its part infos must be signed. The imported signature string is not read
            // on this path, so an empty one still allows ValidSignature.
            bool checkScannedPartInformation = plannedSleeve.IsSigned && plannedSleeve.AllFileSignaturesMatch(null) && plannedSleeve.AllPartInfosAreSigned();
            if (!signatureOfPlannedSleeveWasCorrect || !checkScannedPartInformation)
            {
                return SignatureStates.Invalid;
            }

            return SignatureStates.ValidSignature;
        }

        /// <summary>
        /// Like the sleeve evaluator, but it also falls back to the signature-only branch when the
        /// tooth or its surgical guide configuration is missing.
        /// </summary>
        private SignatureStates GetSignatureStateOfPlannedKit(Tooth tooth, string signatureOfPlannedKit, bool signatureOfPlannedKitWasCorrect, Kit plannedKit)
        {
            if (tooth == null || tooth.SurgicalGuideConfiguration == null || plannedKit == null)
            {
                if (!string.IsNullOrEmpty(signatureOfPlannedKit))
                {
                    bool checkSignatureState = signatureOfPlannedKitWasCorrect && !RecalledLibrarySignatureManager.IsRecalledLibrarySignature(signatureOfPlannedKit, LibrarySignatureType.Instrument);
                    if (!checkSignatureState)
                        return SignatureStates.Invalid;
                    return SignatureStates.ValidSignature;
                }
                else
                {
                    return SignatureStates.Invalid;
                }
            }

            // With a kit object present, only the flag and the kit's own IsSigned decide; no file
            // or part info checks run here.
            if (!signatureOfPlannedKitWasCorrect || !plannedKit.IsSigned)
            {
                return SignatureStates.Invalid;
            }

            return SignatureStates.ValidSignature;
        }
        #endregion
    }
}
