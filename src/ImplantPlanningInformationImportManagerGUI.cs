using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using DentalConfig;
using DentalData;
using DentalGUIHelper;
using ImplantPlanningInfo = ImplantPlanningInfoFile.ImplantPlanningInfo;
using ImportStates = DentalHelperLib.ImplantPlanningInformationImportManager.ImportStates;

namespace DentalHelperLib
{
    /// <summary>
    /// The questions and notices of the implant planning import. Each question returns what its
    /// caller in ImplantPlanningInformationImportManager reads; a closed dialog (-1) counts as the
    /// declining choice (cancel or skip) unless noted otherwise.
    /// </summary>
    public static class ImplantPlanningInformationImportManagerGUI
    {
        private const string Prefix = "ImplantPlanningInformationImportManagerGUI.";

        // For example, ["Scan", "Model"] becomes "• Scan", a line break, then "• Model".
        private static string Bullets(IEnumerable<string> lines)
        {
            return "• " + String.Join(Environment.NewLine + "• ", lines);
        }

        private static MultiMessageBoxItemData Item(string key, string icon)
        {
            return new MultiMessageBoxItemData(ConfigBase.Translation[Prefix + key], ConfigBase.Translation[Prefix + key + ".Description"], (ImageSource) ConfigBase.Icon[icon]);
        }

        // Returns the index of the chosen item, -1 for a closed dialog.
        private static int Ask(string key, string message, MessageBoxImage image, params MultiMessageBoxItemData[] items)
        {
            return MultiMessageBoxMoveable.Show(ConfigBase.Translation[Prefix + key + ".Title"], message, items.ToList(), image);
        }

        private static void Notify(string key, string message, MessageBoxImage image)
        {
            ExoNotification.Show(message, ConfigBase.Translation[Prefix + key + ".Title"], image, true);
        }

        /// <summary>0 imports the tooth models of the other teeth; anything else skips the tooth model import.</summary>
        public static ImportStates ShowMissedTeethInJawForPlannedToothModelsAndAskForProceeding(List<int> missedToothNumbers)
        {
            int result = Ask("MissedTeeth", ConfigBase.Translation.StringFormat(Prefix + "MissedTeeth.Message", String.Join(", ", missedToothNumbers)), MessageBoxImage.Warning,
                             Item("MissedTeeth.Proceed", "Continue.Icon"), Item("MissedTeeth.Skip", "SkipIcon"));
            return result == 0 ? ImportStates.PerformToothModelDesignImport : ImportStates.SkipToothModelDesignImport;
        }

        /// <summary>0 proceeds, 1 proceeds without the tooth models, anything else cancels.</summary>
        public static ImportStates ShowInformationAboutMissingToothModelLibrariesAndAskUserHowToProceed(List<MissingToothModelLibrary> missingToothModelLibraries)
        {
            string libraries = Bullets(missingToothModelLibraries.Select(l => l.AffectedToothModelLibraryNameWithSuffix + ": " + l.AffectedToothNumberDisplayName));
            int result = Ask("MissingToothModelLibraries", ConfigBase.Translation.StringFormat(Prefix + "MissingToothModelLibraries.Message", libraries), MessageBoxImage.Warning,
                             Item("MissingToothModelLibraries.Proceed", "Continue.Icon"), Item("MissingToothModelLibraries.SkipToothModels", "SkipIcon"), Item("MissingToothModelLibraries.Cancel", "Cancel.Icon"));
            switch (result)
            {
                case 0: return ImportStates.ProceedWithImport;
                case 1: return ImportStates.ProceedWithImportButSkipToothModelImport;
                default: return ImportStates.CancelImportAndCloseProject;
            }
        }

        public static void ShowNotificationAboutToothModelsWithModifiedShape(List<string> teeth)
        {
            Notify("ToothModelsWithModifiedShape", ConfigBase.Translation.StringFormat(Prefix + "ToothModelsWithModifiedShape.Message", String.Join(", ", teeth)), MessageBoxImage.Information);
        }

        /// <summary>0 loads the jaw scan by hand; 1 (also for a closed dialog) cancels.</summary>
        public static int ShowMissingJawScanOptions()
        {
            int result = Ask("MissingJawScan", ConfigBase.Translation[Prefix + "MissingJawScan.Message"], MessageBoxImage.Warning,
                             Item("MissingJawScan.Load", "Ok.Icon"), Item("MissingJawScan.Cancel", "Cancel.Icon"));
            return result == 0 ? 0 : 1;
        }

        /// <summary>0 loads the registration object by hand; 1 (also for a closed dialog) does not.</summary>
        public static int ShowMissingRegistrationObjectOptions()
        {
            int result = Ask("MissingRegistrationObject", ConfigBase.Translation[Prefix + "MissingRegistrationObject.Message"], MessageBoxImage.Warning,
                             Item("MissingRegistrationObject.Load", "Ok.Icon"), Item("MissingRegistrationObject.Skip", "SkipIcon"));
            return result == 0 ? 0 : 1;
        }

        /// <summary>
        /// The header names the file dialog (a translation key such as "LoadLowerjawMesh"); a notice
        /// tells which part to choose. Null when the file dialog is cancelled.
        /// </summary>
        public static ToothPart ShowDialogToLoadMissingToothPartAndReturnLoadedToothPart(Scene scene, Jaw jaw, string header, string description, ToothPartType type)
        {
            ExoNotification.Show(description, ConfigBase.Translation[header], MessageBoxImage.Information, true);
            return scene.LoadToothPartByDialogOrFileName(header, type);
        }

        public static void ShowExoNotificationAboutDifferenceBetweenJawScanAndDicomRegistrationObject()
        {
            Notify("DifferentRegistrationObject", ConfigBase.Translation[Prefix + "DifferentRegistrationObject.Message"], MessageBoxImage.Warning);
        }

        public static void ShowExoNotificationAboutAutomaticallyLoadedDicomRegistrationObject()
        {
            Notify("AutomaticallyLoadedRegistrationObject", ConfigBase.Translation[Prefix + "AutomaticallyLoadedRegistrationObject.Message"], MessageBoxImage.Information);
        }

        /// <summary>0 continues; 1 (also for a closed dialog) cancels.</summary>
        public static int ShowWarningAboutInequalityBetweenLoadedJawScanAndRegistrationObject()
        {
            int result = Ask("JawScanNotRegistrationObject", ConfigBase.Translation[Prefix + "JawScanNotRegistrationObject.Message"], MessageBoxImage.Warning,
                             Item("JawScanNotRegistrationObject.Continue", "Continue.Icon"), Item("JawScanNotRegistrationObject.Cancel", "Cancel.Icon"));
            return result == 0 ? 0 : 1;
        }

        /// <summary>
        /// Lists the planning files of the project and asks whether to import them. Result 0 imports
        /// (the caller takes the first file, or the pair of both jaws); any other answer becomes 1,
        /// selects no file and cancels. SelectedBooleans are the import options of the dialog.
        /// </summary>
        public static MultiMessageBoxWithOptionsResult<System.IO.FileInfo> ShowAllImplantPlanningInfoFileInProjectDirAndReturnSelectedFile(List<string> files, bool filesForBothJawsAvailable, out ImportStates importState)
        {
            var fileInfos = new List<System.IO.FileInfo>();
            foreach (string file in files)
            {
                fileInfos.Add(new System.IO.FileInfo(file));
            }

            // The list only shows the files; the keys are translated by the dialog.
            var settings = new MultiMessageBoxOptionsSettings<System.IO.FileInfo>(ConfigBase.Translation[Prefix + "ImplantPlanningInfoFiles.Label"], null, fileInfos, null, fileInfos[0]) { PresentationOnly = true };
            var result = MultiMessageBoxWithOptionsMoveable.Show(Prefix + (filesForBothJawsAvailable ? "ImplantPlanningInfoFiles.BothJaws.Description" : "ImplantPlanningInfoFiles.Description"), settings,
                                                                 Prefix + "ImplantPlanningInfoFiles.Import", Prefix + "ImplantPlanningInfoFiles.Cancel");
            if (result.Result != 0)
            {
                result.Result = 1;
            }
            importState = result.Result == 0 ? ImportStates.ProceedWithImport : ImportStates.CancelImportAndCloseProject;
            return result;
        }

        /// <summary>Loading the part by hand proceeds, skipping (offered if the part is optional) skips it, anything else cancels.</summary>
        public static ImportStates ShowDialogForMissingProsthesisPart(ToothPartType type, bool isMandatory, JawType jawType)
        {
            var items = new List<MultiMessageBoxItemData> { Item("MissingProsthesisPart.Load", "Ok.Icon") };
            if (!isMandatory)
            {
                items.Add(Item("MissingProsthesisPart.Skip", "SkipIcon"));
            }
            items.Add(Item("MissingProsthesisPart.Cancel", "Cancel.Icon"));

            string jaw = ConfigBase.Translation[(jawType == JawType.UpperJaw) ? "UpperJaw.LowerCase" : "LowerJaw.LowerCase"];
            int result = Ask("MissingProsthesisPart", ConfigBase.Translation.StringFormat(Prefix + "MissingProsthesisPart.Message", ConfigBase.Translation[type.ToString()], jaw), MessageBoxImage.Warning, items.ToArray());
            if (result == 0)
            {
                return ImportStates.ProceedWithImport;
            }
            return !isMandatory && result == 1 ? ImportStates.ProceedWithImportButSkipProsthesisPartImport : ImportStates.CancelImportAndCloseProject;
        }

        /// <summary>
        /// 0 uses the loaded mesh despite its checksum (offered for an invalid mesh), 1 loads another
        /// file, 2 skips (offered if canSkip). A closed dialog gives -1, for which the caller asks again.
        /// </summary>
        public static int ShowDialogForInvalidLoadedJawboneMesh(ToothPartType jawbonePartType, ImplantPlanningInformationImportManager.JawboneMeshLoadResult loadState, JawType plannedJaw, bool canSkip)
        {
            var items = new List<MultiMessageBoxItemData>();
            var options = new List<int>();
            if (loadState == ImplantPlanningInformationImportManager.JawboneMeshLoadResult.Invalid)
            {
                items.Add(Item("JawboneMesh.UseAnyway", "Continue.Icon"));
                options.Add(0);
            }
            items.Add(Item("JawboneMesh.Load", "Ok.Icon"));
            options.Add(1);
            if (canSkip)
            {
                items.Add(Item("JawboneMesh.Skip", "SkipIcon"));
                options.Add(2);
            }

            string jaw = ConfigBase.Translation[(plannedJaw == JawType.UpperJaw) ? "UpperJaw.LowerCase" : "LowerJaw.LowerCase"];
            int result = Ask("JawboneMesh", ConfigBase.Translation.StringFormat(Prefix + "JawboneMesh." + loadState + ".Message", ConfigBase.Translation[jawbonePartType.ToString()], jaw), MessageBoxImage.Warning, items.ToArray());
            return result >= 0 && result < options.Count ? options[result] : -1;
        }

        public static void ShowNotificationAboutMissingPanoramicCurveInformation()
        {
            Notify("MissingPanoramicCurve", ConfigBase.Translation[Prefix + "MissingPanoramicCurve.Message"], MessageBoxImage.Warning);
        }

        public static void ShowNotificationAboutMissingJawPlaneInformation()
        {
            Notify("MissingJawPlane", ConfigBase.Translation[Prefix + "MissingJawPlane.Message"], MessageBoxImage.Warning);
        }

        /// <summary>0 keeps the sleeve; 1 (also for a closed dialog) removes the sleeve and kit.</summary>
        public static int ShowWarningAboutInequalityBetweenLoadedAndPlannedSleevePosition(Tooth tooth, string plannedSleeveDescriptor)
        {
            int result = Ask("SleevePosition", ConfigBase.Translation.StringFormat(Prefix + "SleevePosition.Message", tooth.ToothNumber, plannedSleeveDescriptor), MessageBoxImage.Warning,
                             Item("SleevePosition.Keep", "Continue.Icon"), Item("SleevePosition.Remove", "Cancel.Icon"));
            return result == 0 ? 0 : 1;
        }

        /// <summary>0 imports the virtually extracted tooth parts, 1 the modified jaw scan of the guide design; 2 or -1 skips both.</summary>
        public static int ShowDialogForImportOfModifiedJawScanFromPlanningOrGuideDesign(ImplantPlanningInfo ipi)
        {
            return Ask("ModifiedJawScanFromPlanningOrGuideDesign", ConfigBase.Translation[Prefix + "ModifiedJawScanFromPlanningOrGuideDesign.Message"], MessageBoxImage.Question,
                       Item("ModifiedJawScanFromPlanningOrGuideDesign.FromPlanning", "ImportedImplantPlanningInfo2.Icon"), Item("ModifiedJawScanFromPlanningOrGuideDesign.FromGuideDesign", "SurgicalGuideDesignIcon"),
                       Item("ModifiedJawScanFromPlanningOrGuideDesign.Skip", "SkipIcon"));
        }

        /// <summary>0 imports; 1 (also for a closed dialog) skips.</summary>
        public static int ShowDialogForImportOfVirtuallyExtractedToothParts(ImplantPlanningInfo ipi)
        {
            int result = Ask("VirtuallyExtractedToothParts", ConfigBase.Translation[Prefix + "VirtuallyExtractedToothParts.Message"], MessageBoxImage.Question,
                             Item("VirtuallyExtractedToothParts.Import", "Ok.Icon"), Item("VirtuallyExtractedToothParts.Skip", "SkipIcon"));
            return result == 0 ? 0 : 1;
        }

        /// <summary>0 imports; 1 (also for a closed dialog) skips.</summary>
        public static int ShowDialogForImportOfModifiedJawScanFromGuideDesign(ImplantPlanningInfo ipi)
        {
            int result = Ask("ModifiedJawScanFromGuideDesign", ConfigBase.Translation[Prefix + "ModifiedJawScanFromGuideDesign.Message"], MessageBoxImage.Question,
                             Item("ModifiedJawScanFromGuideDesign.Import", "Ok.Icon"), Item("ModifiedJawScanFromGuideDesign.Skip", "SkipIcon"));
            return result == 0 ? 0 : 1;
        }

        public static void ShowInformationAboutFailedVirtualToothExtractionMeshInformation(List<FailedVirtualExtractionInformationToImport> failed)
        {
            string parts = Bullets(failed.Select(f => f.AffectedToothPartTypeForDisplay + " (" + f.AffectedTeethForDisplay + "): " + f.AffectedFileNameForDisplay));
            Notify("FailedVirtualToothExtraction", ConfigBase.Translation.StringFormat(Prefix + "FailedVirtualToothExtraction.Message", parts), MessageBoxImage.Warning);
        }

        /// <summary>0 imports the mesh as prosthetic substructure, 1 as replaced mesh; 2 or -1 imports nothing.</summary>
        public static int ShowDialogToImportProsthesisMeshForImmediateLoad(ImplantPlanningInfo ipi)
        {
            return Ask("ProsthesisMeshForImmediateLoad", ConfigBase.Translation[Prefix + "ProsthesisMeshForImmediateLoad.Message"], MessageBoxImage.Question,
                       Item("ProsthesisMeshForImmediateLoad.Substructure", "Ok.Icon"), Item("ProsthesisMeshForImmediateLoad.ReplacedMesh", "Ok.Icon"),
                       Item("ProsthesisMeshForImmediateLoad.Skip", "SkipIcon"));
        }
    }
}
