using DentalConfig;
using DentalData;
using DentalServices;
using System.Linq;

namespace DentalHelperLib
{
    public abstract class ImportedLibraryStateBase
    {
        public enum SignatureStates
        {
           /// <summary>
           /// NoSignaturesRequired and Undefined are never returned by the signature check in this
           /// class.
           /// </summary>
           Undefined, Invalid, NoSignaturesRequired, MissingSignature, ValidSignature
        }

        // planned and loaded configurations
        private Scene _scene;
        protected Tooth _plannedTooth;
        // The read result is taken from a meta-file and the planning is valid in itself.
        // The only problem that can occur is when the position of the implant or abutment is outside of the area where the part is theoretically allowed to cut the result
        public bool HasImpreciseAlignement;

        // access possible signatures of loaded and planned configurations
        public abstract bool PlannedConfigsHaveValidOrNotRequiredSignatures { get; } 
        public abstract bool PlannedConfigsAreAvailable { get; }

        /// <summary>
        /// Neither argument is checked for null here; a null tooth is handled later by the
        /// signature check.
        /// </summary>
        public ImportedLibraryStateBase(Tooth tooth, Scene scene)
        {
            _plannedTooth = tooth;
            _scene = scene;
        }

        public Scene Scene => _scene;

        public Tooth PlannedTooth 
        {
            get => _plannedTooth;
            // Changing the planned tooth does not change the scene passed in the constructor.
            set => _plannedTooth = value;
        }

        // labels of texts
        public static string SignatureLabel => ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.SignatureLabel"];
        public static string PlannedLabel => ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.PlannedLabel"];
        public static string LoadedLabel => ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.LoadedLabel"];

        // signature
        protected SignatureStates GetSignatureStateOfImportedImplantConfig(Tooth tooth, string signatureOfPlannedConfig, bool signatureOfPlannedConfigWasCorrect, ImplantConfig importedConfig, ToothPartType plannedToothPartType)
        {
            // tooth or imported config are unknown -> only the planned signature can be judged
            if (tooth == null || importedConfig == null)
            {
                // With no tooth or config, an empty planned signature counts as Invalid rather
                // than MissingSignature.
                if (!string.IsNullOrEmpty(signatureOfPlannedConfig))
                {
                    // special case handling
                    // an incorrect or recalled signature is not accepted
                    if (!signatureOfPlannedConfigWasCorrect || RecalledLibrarySignatureManager.IsRecalledLibrarySignature(signatureOfPlannedConfig, LibrarySignatureType.Implant))
                    {
                        // Reached for a wrong or recalled planned signature; when tooth or config
                        // is null the loaded side cannot be consulted at all.
                        return SignatureStates.Invalid;
                    }

                    // automatically accept as correct, because the config was not defined in the list or config was neither implant nor abutment
                    return SignatureStates.ValidSignature;
                }
                else
                {
                    // something went wrong
                    return SignatureStates.Invalid;
                }
            }
            else if (!signatureOfPlannedConfigWasCorrect)
            {
                // the information was determined to be invalid and so there have to be something wrong with the loaded implant configuration
                // so pass the "incorrect" state to the passed implant config
                return SignatureStates.Invalid;
            }

            // if the SCREW/BASE should also be checked
            ToothPart tp = GetToothPartOfPassedImplantConfig(tooth, importedConfig, plannedToothPartType);
            // Stays empty only if the library entry holds no signature, which then yields
            // MissingSignature below.
            string signatureOfLoadedConfig = string.Empty;

            if (tp != null)
            {
                signatureOfLoadedConfig = importedConfig.SelectedLibraryEntry.RequiredInfoSignature.Signature;

                // A signature failure here returns Invalid before any MissingSignature check, so a
                // bad loaded signature always outranks an absent one.
                if (!ImplantPlanningHelper.CheckImplantPartLibrarySignatureNowAndOnLoad(importedConfig, tp))
                {
                    return SignatureStates.Invalid;
                }
            }
            else
            {
                // Without a matching loaded part, the signature check skips the part infos, but
                // the loaded signature is still read the same way.
                signatureOfLoadedConfig = importedConfig.SelectedLibraryEntry.RequiredInfoSignature.Signature;

                if (!ImplantPlanningHelper.CheckImplantPartLibrarySignatureNowAndOnLoadWithoutCheckForPartInfos(importedConfig))
                {
                    return SignatureStates.Invalid;
                }
            }

            // now check if both signatures are present
            if (string.IsNullOrEmpty(signatureOfPlannedConfig) || string.IsNullOrEmpty(signatureOfLoadedConfig))
            {
                // Only reached after both library checks passed, so Missing means an empty planned
                // or loaded signature, not a failed one.
                return SignatureStates.MissingSignature;
            }
            else
            {
                return SignatureStates.ValidSignature;
            }
        }

        /// <summary>
        /// Returns the first part of the given type in the tooth's jaw loaded from a config equal
        /// to the passed one; null if none.
        /// </summary>
        protected ToothPart GetToothPartOfPassedImplantConfig(Tooth toothOfRequestedToothPart, ImplantConfig configOfRequestedToothPart, ToothPartType partTypeOfRequestedToothPart)
        {
            // we can return null directly if the tooth or config aren't available
            // also return null, if implant config in the tooth was never set up correctly before
            if (toothOfRequestedToothPart == null || configOfRequestedToothPart == null || toothOfRequestedToothPart.ImplantConfigSetup == null)
            {
                // Callers treat null as "no loaded part" and fall back to the check without part
                // infos.
                return null;
            }

            // loop through available parts of type
            foreach (var tp in toothOfRequestedToothPart.Jaw.AllPartsOfType(partTypeOfRequestedToothPart))
            {
                // and check if tooth is currently contained in one of the configs of type
                foreach (var config in toothOfRequestedToothPart.ImplantConfigSetup.CurrentImplantConfigSetup)
                {
                    // A part matches only if the config is equal and this very part was loaded
                    // from it, so equal configs on other parts of the jaw are not taken.
                    if (config.ImplantConfig.ConfigurationEquals(configOfRequestedToothPart) && tp.Equals(config.ToothPartLoadedFromThisConfig))
                    {
                        return tp;
                    }
                }
            }

            // all checks done, part wasn't found 
            return null;
        }
    }
}
