/*
 * Merges drill-protocol permissions from imported implant planning entries into a jaw and asks the
 * user, through warning dialogs, whether to continue or close the project. It also declares the
 * enums and delegate types used around the planning import. An abstract base class holds a planned
 * tooth and its scene and works out a signature state for an imported implant configuration, using
 * a jaw-wide search for the tooth part loaded from that configuration.
 */
using System;
using System.Collections.Generic;

using System.Windows;
using System.Windows.Media;

using System.Windows.Media.Media3D;
using System.Linq;
using Color = System.Windows.Media.Color;


using DentalData;
using ImplantJaw = DentalData.Jaw;

using DentalServices;

using DentalConfig;



namespace DentalHelperLib
{
    public partial class ImplantPlanningInformationImportManager
    {
        /// <summary>
        /// Returns false if the jaw or its planning data is null, if there are no planning entries,
        /// or if the user picks the close-project item in either dialog. Otherwise it returns true,
        /// including when no dialog was shown at all.
        /// </summary>
        public bool ImportDrillProtocolIssuesIfExistingAndAskHowToProceed(Jaw jaw)
        {
            if (jaw == null || jaw.ImplantPlanningData == null)
                return false;

            var implantPlanningInfoList = ImplantPlanningHelper.GetImplantPlanningInfoList(jaw);
            if (implantPlanningInfoList.Count == 0)
                return false;

            bool overdrillingAllowed = false;
            bool underdrillingAllowed = false;

            foreach (var ipi in implantPlanningInfoList)
            {
                // This can only switch the jaw's overdrilling-usage flag on, never off. An entry
                // holding false keeps the jaw's current value, so one entry with true is enough to
                // set it.
                if (ipi.UsageOfDrillProtocolsWithAllowedOverdrillingSpecified)
                    jaw.ImplantPlanningData.UsageOfDrillProtocolsWithAllowedOverdrilling = ipi.UsageOfDrillProtocolsWithAllowedOverdrilling.Value ? true : jaw.ImplantPlanningData.UsageOfDrillProtocolsWithAllowedOverdrilling;
                if (ipi.UserAcceptedUsageOfProtocolsWithAllowedOverdrillingAboveSafetyDistanceSpecified)
                {
                    // The flags OR across all entries. For example, entries with false,
                    // unspecified and true give true, so one accepting entry makes the dialog
                    // appear.
                    overdrillingAllowed |= ipi.UserAcceptedUsageOfProtocolsWithAllowedOverdrillingAboveSafetyDistance.Value == true;
                }
                if (ipi.UserAcceptedUsageOfProtocolsWithAllowedUnderdrillingSpecified)
                {
                    underdrillingAllowed |= ipi.UserAcceptedUsageOfProtocolsWithAllowedUnderdrilling.Value == true;
                }
            }

            // The overdrilling dialog runs first. Declining it returns at once, so the
            // underdrilling dialog is never shown in that case.
            if (overdrillingAllowed)
            {
                // Item order matters: Continue sits at index 0, which the Show check below
                // compares against. The close-project item is marked as the cancel choice.
                List<MultiMessageBoxItemData> checkBoxItemDataList = new List<MultiMessageBoxItemData> { new MultiMessageBoxItemData(ConfigBase.Translation["ImplantAndDrillProtocolDrillCheckResult.Warning.Continue"], ConfigBase.Translation["ImplantAndDrillProtocolDrillCheckResult.Overdrilling.Warning.IPIImport.Continue.Description"], ConfigBase.Icon["Continue.Icon"]), new MultiMessageBoxItemData(ConfigBase.Translation["ImplantAndDrillProtocolDrillCheckResult.Warning.CloseProject"], ConfigBase.Translation["ImplantAndDrillProtocolDrillCheckResult.Warning.CloseProject.Description"], ConfigBase.Icon["Cancel.Icon"]) { IsCancel = true } };

                // Any result other than index 0 counts as declining. The message is formatted with
                // the jaw's SafetyDistanceInvasiveParts value.
                if (MultiMessageBoxMoveable.Show(ConfigBase.Translation["ImplantAndDrillProtocolDrillCheckResult.Overdrilling.Warning.Title"], ConfigBase.Translation.StringFormat("ImplantAndDrillProtocolDrillCheckResult.Overdrilling.Warning.IPIImport.Message", new object[] { jaw.ImplantPlanningData.SafetyDistanceInvasiveParts }), checkBoxItemDataList, MessageBoxImage.Warning) == 0)
                {
                    // The acceptance is written to the jaw only when the user chooses to continue,
                    // so declining leaves the stored flag unchanged.
                    jaw.ImplantPlanningData.UserAcceptedUsageOfProtocolsWithAllowedOverdrillingAboveSafetyDistance = true;
                }
                else
                {
                    return false;
                }
            }
            // This step is reached only if overdrilling was not flagged or the user already
            // accepted it.
            if (underdrillingAllowed)
            {
                List<MultiMessageBoxItemData> checkBoxItemDataList = new List<MultiMessageBoxItemData> { new MultiMessageBoxItemData(ConfigBase.Translation["ImplantAndDrillProtocolDrillCheckResult.Warning.Continue"], ConfigBase.Translation["ImplantAndDrillProtocolDrillCheckResult.Underdrilling.Warning.IPIImport.Continue.Description"], ConfigBase.Icon["Continue.Icon"]), new MultiMessageBoxItemData(ConfigBase.Translation["ImplantAndDrillProtocolDrillCheckResult.Warning.CloseProject"], ConfigBase.Translation["ImplantAndDrillProtocolDrillCheckResult.Warning.CloseProject.Description"], ConfigBase.Icon["Cancel.Icon"]) { IsCancel = true } };

                // Same index-0 rule as the overdrilling dialog. The message here is formatted with
                // the constant 0.1 rather than a jaw value.
                if (MultiMessageBoxMoveable.Show(ConfigBase.Translation["ImplantAndDrillProtocolDrillCheckResult.Underdrilling.Warning.Title"], ConfigBase.Translation.StringFormat("ImplantAndDrillProtocolDrillCheckResult.Underdrilling.Warning.IPIImport.Message", new object[] { 0.1 }), checkBoxItemDataList, MessageBoxImage.Warning) == 0)
                {
                    jaw.ImplantPlanningData.UserAcceptedUsageOfProtocolsWithAllowedUnderdrilling = true;
                }
                else
                {
                    return false;
                }
            }

            return true;

        }

        #region import result handling

        public enum JawboneMeshLoadResult
        {
            Ok,
            Missing,
            Invalid,
            Skip,
            Cancel
        }
        #endregion

        #region Implant planning information import from .zip
        #region implant planning import data delegate methods BEGIN

        public delegate DentalData.ToothPart LoadToothModelForToothDelegate(DentalData.Tooth tooth, DentalData.Scene scene, string fileName);

        public delegate DentalData.ImplantPlanning.AnchorPin CreateAnchorPinDelegate(DentalData.ImplantConfig implantConfig, DentalData.Tooth ArtificialTooth, DentalData.Scene scene, DentalData.Jaw jaw, bool isupperjaw, ToothProcessorException processorException);
        public delegate DentalData.ToothPart CreateDrillingChannelForImplantDelegate(DentalData.ImplantPlanning.PlanningImplant pimp);
        #endregion
        public enum ImportStates
        {
            /// <summary>
            /// Numbering starts at 1, so each later member takes the next integer. A default
            /// ImportStates value of 0 therefore matches no named member.
            /// </summary>
            CancelImportAndCloseProject = 1,
            SkipImportBecauseOfInconsistency,
            SkipImportBecauseOfIncompatibleCAD,
            ProceedWithImport,
            SkipToothModelDesignImport,
            SkipPanoramicCurveImport,
            PerformToothModelDesignImport,
            CancelImportAndCloseProjectBecauseOfMissingMandatoryLibraryInformation,
            ProceedWithImportButSkipToothModelImport,
            PerformVirtualToothExtractionMeshInformationImport,
            SkipVirtualToothExtractionMeshInformationImport,
            AskForProceedingBecauseOfDICOMDataIssuesBeforePlanning,
            CancelImportAndCloseSoftware,
            PerformModifiedJawScanFromGuideDesignImport,
            SkipModifiedJawScanFromPlanningAndGuideDesignImport,
            SkipModifiedJawScanFromGuideDesignImport,
            ProceedWithImportButSkipProsthesisPartImport
        }
        #endregion Implant planning information import from .zip
    }

    #region Implant planning processing info base entries BEGIN

    /// <summary>
    /// Holds the tooth and scene shared by derived classes, which must supply the two abstract
    /// availability and signature properties.
    /// </summary>
    public abstract class ImportedLibraryStateBase
    {
        /// <summary>
        /// The tooth and scene are stored as given, without null checks. Null values are handled
        /// later by the methods that read them.
        /// </summary>
        public ImportedLibraryStateBase(DentalData.Tooth tooth, DentalData.Scene scene)
        {
            _plannedTooth = tooth;
            _scene = scene;
        }

        /// <summary>
        /// The scene is fixed at construction and exposed read-only, whereas the planned tooth can
        /// be replaced through its setter.
        /// </summary>
        private DentalData.Scene _scene;

        public DentalData.Scene Scene
        { get { return _scene; } }

        protected DentalData.Tooth _plannedTooth;

        public DentalData.Tooth PlannedTooth
        {
            get { return _plannedTooth; }
            set { _plannedTooth = value; }
        }

        public bool HasImpreciseAlignement;

        /// <summary>
        /// These labels are looked up in the translation table on every access and are not cached.
        /// </summary>
        public static string SignatureLabel
        {
            get { return ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.SignatureLabel"]; }
        }
        public static string PlannedLabel
        {
            get { return ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.PlannedLabel"]; }
        }
        public static string LoadedLabel
        {
            get { return ConfigBase.Translation["ImplantPlanningInformationImportManager.InconsistentImplantParts.LoadedLabel"]; }
        }
        public enum SignatureStates
        {
            Undefined,
            Invalid,
            NoSignaturesRequired,
            MissingSignature,
            ValidSignature
        }
        /// <summary>
        /// There are two paths. With a null tooth or config, the result depends only on the planned
        /// signature. Otherwise the library checks run first, and a missing signature is reported
        /// only after they pass. Undefined and NoSignaturesRequired are never returned here.
        /// </summary>
        protected ImportedLibraryStateBase.SignatureStates GetSignatureStateOfImportedImplantConfig(Tooth tooth, string signatureOfPlannedConfig, bool signatureOfPlannedConfigWasCorrect, ImplantConfig importedConfig, ToothPartType plannedToothPartType)
        {
            // Without a tooth or config, an empty planned signature yields Invalid. A non-empty
            // one yields Invalid if it was marked incorrect or is a recalled info-file signature,
            // and ValidSignature otherwise.
            if (tooth==null || importedConfig == null)
            {
                if (!String.IsNullOrEmpty(signatureOfPlannedConfig))
                {
                    if (signatureOfPlannedConfigWasCorrect == false ||
                        DentalData.RecalledLibrarySignatureManager.IsRecalledLibrarySignature(signatureOfPlannedConfig, LibrarySignatureType.InfoFile))
                    {
                        return SignatureStates.Invalid;
                    }
                    return SignatureStates.ValidSignature;
                }
                return SignatureStates.Invalid;
            }

            // On the non-null path, a planned signature marked incorrect is rejected before any
            // loaded part is looked up.
            if (signatureOfPlannedConfigWasCorrect == false)
            {
                return SignatureStates.Invalid;
            }
            var loadedToothPartOfConfig = GetToothPartOfPassedImplantConfig(tooth, importedConfig, plannedToothPartType);
            String loadedSignature = String.Empty;
            // Both branches read the same loaded signature. They differ only in the check: with a
            // loaded part, the check includes that part; without one, it skips the part
            // information.
            if (loadedToothPartOfConfig != null)
            {
                loadedSignature = importedConfig.SelectedLibraryEntry.RequiredInfoSignature.Signature;
                if (!ImplantPlanningHelper.CheckImplantPartLibrarySignatureNowAndOnLoad(importedConfig, loadedToothPartOfConfig))
                {
                    return SignatureStates.Invalid;
                }
            }
            else
            {
                loadedSignature = importedConfig.SelectedLibraryEntry.RequiredInfoSignature.Signature;
                if (!ImplantPlanningHelper.CheckImplantPartLibrarySignatureNowAndOnLoadWithoutCheckForPartInfos(importedConfig))
                {
                    return SignatureStates.Invalid;
                }
            }
            // Unlike the null path, an empty signature here gives MissingSignature rather than
            // Invalid. For example, checks that pass with an empty planned signature return
            // MissingSignature.
            if (String.IsNullOrEmpty(signatureOfPlannedConfig) || String.IsNullOrEmpty(loadedSignature))
            {
                return SignatureStates.MissingSignature;
            }
            return SignatureStates.ValidSignature;
        }

        /// <summary>
        /// Searches every part of the given type on the tooth's jaw. It returns the first part that
        /// is recorded as loaded from a config in the tooth's current setup that equals the given
        /// config. It returns null if any input or the setup is null, or if nothing matches.
        /// </summary>
        protected DentalData.ToothPart GetToothPartOfPassedImplantConfig(DentalData.Tooth toothOfRequestedToothPart, DentalData.ImplantConfig configOfRequestedToothPart, DentalData.ToothPartType partTypeOfRequestedToothPart)
        {

            if (toothOfRequestedToothPart == null || configOfRequestedToothPart == null || toothOfRequestedToothPart.ImplantConfigSetup == null)
                return null;
            // The outer loop walks the parts and the inner loop walks the config sets. The order
            // of the jaw's parts decides which match is returned first.
            foreach (var toothPart in toothOfRequestedToothPart.Jaw.AllPartsOfType(partTypeOfRequestedToothPart))
            {
                foreach (var implantConfigSet in toothOfRequestedToothPart.ImplantConfigSetup.CurrentImplantConfigSetup)
                {
                    if (implantConfigSet.ImplantConfig.ConfigurationEquals(configOfRequestedToothPart) && toothPart.Equals(implantConfigSet.ToothPartLoadedFromThisConfig))
                    {
                        return toothPart;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Derived classes decide how their planned configs combine into this result.
        /// </summary>
        public abstract bool PlannedConfigsHaveValidOrNotRequiredSignatures { get; }

        public abstract bool PlannedConfigsAreAvailable { get; }

    }
    #endregion Implant planning processing info base entries END
}
