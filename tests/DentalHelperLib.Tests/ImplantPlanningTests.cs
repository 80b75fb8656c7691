/*
 * Runs the implant planning import manager, the implant library manager and the planning helpers
 * on planning files written to a fresh temporary folder. Each test builds a planning with
 * MakePlanning and writes it as XML with Write. It then drives file discovery, loading, the
 * pre-import checks or the jaw update, and checks the returned state or the changed jaw and tooth.
 * Much of what these classes read is static (settings, the library folder and list, the
 * command-line file, the dialog handler, recalled signatures, the planning jaw), so most of it is
 * put back in Dispose or in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using DentalBaseDotNet;
using DentalData;
using DentalData.ImplantPlanning;
using DentalHelperLib;
using ImplantPlanningInfoFile;
using Xunit;

namespace DentalHelperLib.Tests
{
    /// <summary>
    /// The .implantPlanningInfo import, the implant library manager and the planning checks (scene
    /// load, drill protocol, angle analysis, bone reduction).
    /// </summary>
    public class ImplantPlanningTests : IDisposable
    {
        /// <summary>
        /// Unique to each instance, and xUnit makes a new instance for every test, so no test sees
        /// another test's files; Dispose deletes the folder with its contents.
        /// </summary>
        private readonly string _dir;
        /// <summary>
        /// Read before any test changes the static setting, so Dispose can restore it.
        /// </summary>
        private readonly bool _implantPlanningMode = DentalData.Config.ApplicationSettings.ImplantPlanningMode;

        public ImplantPlanningTests()
        {
            _dir = Path.Combine(Path.GetTempPath(), "part7-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_dir);
            // The static library folder points at this empty folder, which is what the test for a
            // library that is not installed runs against.
            ImplantLibrary.LibDir = _dir;
        }

        public void Dispose()
        {
            DentalData.Config.ApplicationSettings.ImplantPlanningMode = _implantPlanningMode;
            // Cleared so that a dialog handler set by one test cannot answer the dialog in the
            // next.
            MultiMessageBoxWithOptionsMoveable.CustomShowHandlerForUnitTests = null;
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Lower-jaw planning with tooth 36, one implant on it and anchor pin 2; the tests show
        /// compatibility version 1 is accepted and 2 is rejected.
        /// </summary>
        private static ImplantPlanningInfo MakePlanning(string projectGuid, int? compatibilityVersion)
        {
            return new ImplantPlanningInfo
            {
                ProjectName = "Case",
                ProjectGUID = projectGuid,
                CurrentImplantPlanningInfoCompatibilityVersionCAD = compatibilityVersion,
                JawThatWasUsedForPlanning = "lower",
                GeneralToothInformation = new List<DentalData.ImplantPlanning.ToothSetup> { new DentalData.ImplantPlanning.ToothSetup { ToothNumberFDI = 36 } },
                ImplantInfos = new List<ImplantInfo> { new ImplantInfo { ToothNumberFDI = 36, ImplantLibraryEntryDescriptor = "Implant 4.1 : 10" } },
                AnchorPinInfos = new List<AnchorPinInfo> { new AnchorPinInfo { ID = 2, AnchorPinLibraryEntryDescriptor = "Pin 1.5" } },
            };
        }

        private string Write(ImplantPlanningInfo planning, string name)
        {
            string file = Path.Combine(_dir, name + ".implantPlanningInfo");
            // Disposing the writer flushes the file before the tests read it back.
            using (var writer = new StreamWriter(file))
            {
                new XmlSerializer(typeof(ImplantPlanningInfo)).Serialize(writer, planning);
            }
            return file;
        }

        [Fact]
        public void PlanningFileOfTheProjectIsFoundAndLoaded()
        {
            ImplantPlanningInfo planning = MakePlanning("guid-1", 1);
            planning.TiltProjectMatrix = Matrix4.Translation(new Vec3(1, 2, 3));
            string file = Write(planning, "case-lowerjaw");
            // A planning for another project GUID in the same folder must not be collected.
            Write(MakePlanning("guid-2", 1), "other-lowerjaw");
            var manager = ImplantPlanningInformationImportManager.Instance;

            List<string> found = manager.CollectAndReturnImplantPlanningFilesInProjectFolderForProjectGUID(_dir, "guid-1");
            ImplantPlanningInfo loaded = manager.LoadImplantPlanningInformationFromFile(found.Single());

            Assert.Equal(file, found.Single());
            Assert.Equal("guid-1", loaded.ProjectGUID);
            Assert.Equal(1, loaded.CurrentImplantPlanningInfoCompatibilityVersionCAD);
            Assert.Equal(36, loaded.ImplantInfos.Single().ToothNumberFDI);
            Assert.Equal(2, loaded.AnchorPinInfos.Single().ID);
            Assert.Equal(36, loaded.GeneralToothInformation.Single().ToothNumberFDI);
            // The tilt matrix survives the round trip: its translation moves the origin to
            // (1,2,3).
            Assert.Equal(new Vec3(1, 2, 3), loaded.TiltProjectMatrix.Value * Vec3.Zero);
        }

        [Fact]
        public void FileNamedOnTheCommandLineIsImportedForASingleJaw()
        {
            string file = Write(MakePlanning("guid-1", 1), "case-lowerjaw");
            // A static setting read by the manager; the finally block clears it so later tests see
            // no command-line file.
            ImplantPlanningHelper.ImplantPlanningInfoFilePassedAsCommandLineFile = file;
            try
            {
                // No dialog handler is set; the named file is used for one jaw and the opposite
                // jaw stays empty.
                string selected = ImplantPlanningInformationImportManager.Instance.GetImplantPlanningInfoFileNameToLoad(_dir, "guid-1",
                    out string oppositeJaw, out _, out var state);

                Assert.Equal(file, selected);
                Assert.Equal(string.Empty, oppositeJaw);
                Assert.Equal(ImplantPlanningInformationImportManager.ImportStates.ProceedWithImport, state);
            }
            finally
            {
                ImplantPlanningHelper.ImplantPlanningInfoFilePassedAsCommandLineFile = null;
            }
        }

        [Fact]
        public void ImportChosenInTheFileDialogTakesThePlanningsOfBothJaws()
        {
            string lower = Write(MakePlanning("guid-1", 1), "case-lowerjaw");
            string upper = Write(MakePlanning("guid-1", 1), "case-upperjaw");
            object listed = null;
            // Answers the file dialog without showing it: it records the options it was given and
            // returns 0, which chooses the import.
            MultiMessageBoxWithOptionsMoveable.CustomShowHandlerForUnitTests = (description, owner, settings, options, location) => { listed = settings; return 0; };

            string selected = ImplantPlanningInformationImportManager.Instance.GetImplantPlanningInfoFileNameToLoad(_dir, "guid-1",
                out string oppositeJaw, out _, out var state);

            // Both files of the project are offered; the lower jaw becomes the file to load and
            // the upper jaw its opposite.
            Assert.Equal(lower, selected);
            Assert.Equal(upper, oppositeJaw);
            Assert.Equal(ImplantPlanningInformationImportManager.ImportStates.ProceedWithImport, state);
            Assert.Equal(2, ((MultiMessageBoxOptionsSettings<FileInfo>)listed).Items.Count());
        }

        [Fact]
        public void ClosedFileDialogSelectsNoFileAndCancels()
        {
            Write(MakePlanning("guid-1", 1), "case-lowerjaw");
            // Returning -1, as for a dialog closed without a choice, selects nothing and closes
            // the project.
            MultiMessageBoxWithOptionsMoveable.CustomShowHandlerForUnitTests = (description, owner, settings, options, location) => -1;

            string selected = ImplantPlanningInformationImportManager.Instance.GetImplantPlanningInfoFileNameToLoad(_dir, "guid-1",
                out string oppositeJaw, out _, out var state);

            Assert.Equal(string.Empty, selected);
            Assert.Equal(ImplantPlanningInformationImportManager.ImportStates.CancelImportAndCloseProject, state);
        }

        [Fact]
        public void MissingOrBrokenFileLoadsAsNull()
        {
            string broken = Path.Combine(_dir, "broken.implantPlanningInfo");
            // Cut-off XML that cannot be deserialized.
            File.WriteAllText(broken, "<ImplantPlanningInfo><ProjectGUID>");
            var manager = ImplantPlanningInformationImportManager.Instance;

            // Neither a file that does not exist nor one that does not parse throws; both load as
            // null.
            Assert.Null(manager.LoadImplantPlanningInformationFromFile(Path.Combine(_dir, "none.implantPlanningInfo")));
            Assert.Null(manager.LoadImplantPlanningInformationFromFile(broken));
        }

        [Fact]
        public void UnsignedFileIsRefusedBySignatureCheck()
        {
            string file = Write(MakePlanning("guid-1", 1), "case-lowerjaw");
            var manager = ImplantPlanningInformationImportManager.Instance;
            ImplantPlanningInfo planning = manager.LoadImplantPlanningInformationFromFile(file);

            // A file written straight by XmlSerializer carries no signature, and the check returns
            // the inconsistency state.
            var state = manager.CheckImplantPlanningInfoFileToImport(new Jaw(), new Scene(), planning, file);

            Assert.Equal(ImplantPlanningInformationImportManager.ImportStates.SkipImportBecauseOfInconsistency, state);
        }

        [Fact]
        public void FileOfUnknownCompatibilityVersionIsSkipped()
        {
            string file = Write(MakePlanning("guid-1", 2), "case-lowerjaw");
            var manager = ImplantPlanningInformationImportManager.Instance;

            // This file is just as unsigned as the one above, yet version 2 gives the
            // incompatible-CAD state, so the version is judged before the signature.
            var state = manager.CheckImplantPlanningInfoFileToImport(new Jaw(), new Scene(), manager.LoadImplantPlanningInformationFromFile(file), file);

            Assert.Equal(ImplantPlanningInformationImportManager.ImportStates.SkipImportBecauseOfIncompatibleCAD, state);
        }

        [Fact]
        public void AnchorPinsOfThePlanningAreAppliedToTheJaw()
        {
            DentalData.Config.ApplicationSettings.ImplantPlanningMode = true;
            var scene = new Scene();
            var jaw = new Jaw();
            var tooth = new Tooth(36);
            jaw.AddTooth(tooth);
            ImplantPlanningInfo planning = MakePlanning("guid-1", 1);
            // Carries the same descriptor, "Pin 1.5", as the planning's anchor pin.
            var pinState = new ImportedAnchorPinLibraryState(tooth, scene) { PlannedAnchorPinConfigCAMDescriptor = "Pin 1.5", PlannedAnchorPinConfig = new ImplantConfig() };
            // The host's delegate that creates the pin on the tooth.
            ImplantPlanningInformationImportManager.CreateAnchorPinDelegate createPin = (config, artificialTooth, s, j, isUpper, exception) =>
            {
                // The safety distance object is created here so the manager has one to hide.
                var pin = new AnchorPin { SafetyDistanceObject = new AnchorPinSafetyDistanceObject(), FixationConfig = config };
                artificialTooth.AddPart(pin);
                return pin;
            };

            ImplantPlanningInformationImportManager.Instance.AddAnchorPinPartsFromImportedImplantPlanningInformationToScene(jaw, scene, planning,
                new List<ImportedAnchorPinLibraryState> { pinState }, createPin);

            AnchorPin added = tooth.Parts.OfType<AnchorPin>().Single();
            // PinIndex is the planning's anchor pin ID 2, as text.
            Assert.Equal("2", added.PinIndex);
            Assert.Same(tooth, added.ArtificialTooth);
            Assert.False(added.SafetyDistanceObject.Visible);
        }

        // A denture-id reconstruction is not supported on a tissue-level implant, so the planned type replaces it.
        [Fact]
        public void DentureIdReconstructionOfTissueLevelImplantTakesThePlannedType()
        {
            DentalData.Config.ApplicationSettings.ImplantPlanningMode = false;
            // Saved, and restored in the finally block, because the static setting outlives the
            // test.
            bool preserve = DentalData.Config.ApplicationSettings.ImmediateLoadPreserveAdvancedReconstructionTypesFromDentalProject;
            DentalData.Config.ApplicationSettings.ImmediateLoadPreserveAdvancedReconstructionTypesFromDentalProject = true;
            try
            {
                var jaw = new Jaw();
                // The project's tooth starts as a removable denture on an ID array over a
                // tissue-level implant, and the planning asks for a crown on the same implant
                // type.
                var tooth = new Tooth(36) { ImplantType = ImplantType.tisslevel, ReconstructionType = ReconstructionType.removable_denture_with_id_array };
                jaw.AddTooth(tooth);
                ImplantPlanningInfo planning = MakePlanning("guid-1", 1);
                planning.GeneralToothInformation[0].ImplantType = ImplantType.tisslevel;
                planning.GeneralToothInformation[0].ReconstructionType = ReconstructionType.CROWN;

                ImplantPlanningInformationImportManager.Instance.UpdateJawWithImportedImplantPlanningInformation(jaw, new Scene(), planning);

                Assert.Equal(ReconstructionType.CROWN, tooth.ReconstructionType);
            }
            finally
            {
                DentalData.Config.ApplicationSettings.ImmediateLoadPreserveAdvancedReconstructionTypesFromDentalProject = preserve;
            }
        }

        [Fact]
        public void RecalledLibrarySignatureIsInvalid()
        {
            var pinState = new ImportedAnchorPinLibraryState(null, new Scene()) { PlannedAnchorPinLibrarySignature = "SIG-7", PlannedAnchorPinLibrarySignatureWasCorrect = true };
            // The pin's library signature was marked correct and is not recalled yet.
            Assert.Equal(ImportedLibraryStateBase.SignatureStates.ValidSignature, pinState.SignatureStateOfLoadedAnchorPin);

            // Adding the signature to the static recall list turns the same object's state to
            // Invalid, so the state is worked out on each read; the finally block removes the
            // signature again.
            RecalledLibrarySignatureManager.RecalledSignatures.Add("SIG-7");
            try
            {
                Assert.Equal(ImportedLibraryStateBase.SignatureStates.Invalid, pinState.SignatureStateOfLoadedAnchorPin);
            }
            finally
            {
                RecalledLibrarySignatureManager.RecalledSignatures.Remove("SIG-7");
            }
        }

        [Fact]
        public void LibraryOfConfigWithoutTeethIsNotChecked()
        {
            var config = new ImplantConfig { SelectedLibraryEntry = new ImplantLibraryEntry { LibraryType = ImplantLibraryType.Manufactured } };

            // With an empty tooth list nothing is checked: the call returns false, both nullable
            // results stay null and no part is listed as changed.
            bool ok = ImplantLibraryManager.Instance.IsLibraryAvailableAndOfIntegrity(config, new List<Tooth>(), false,
                out bool? notAvailable, out bool? signatureChanged, out List<ToothPart> partsChanged, out List<ToothPart> partInfosChanged);

            Assert.False(ok);
            Assert.Null(notAvailable);
            Assert.Null(signatureChanged);
            Assert.Empty(partsChanged);
        }

        [Fact]
        public void LibraryNotInstalledIsReportedAsNotAvailable()
        {
            var config = new ImplantConfig { SelectedLibraryEntry = new ImplantLibraryEntry { LibraryType = ImplantLibraryType.Manufactured } };

            // One tooth and a library that is not in the test's library folder give false, with
            // notAvailable true and the signature result still null.
            bool ok = ImplantLibraryManager.Instance.IsLibraryAvailableAndOfIntegrity(config, new List<Tooth> { new Tooth(36) }, true,
                out bool? notAvailable, out bool? signatureChanged, out _, out _);

            Assert.False(ok);
            Assert.True(notAvailable);
            Assert.Null(signatureChanged);
        }

        [Fact]
        public void ConfigWhosePartCannotBeLoadedLeavesToothUntouched()
        {
            var tooth = new Tooth(36);
            var config = new ImplantConfig { CAMDescriptorForSelected = "Implant 4.1 : 10" };

            // The config has a descriptor but names no mesh file for the implant part type, so no
            // part is made and neither the tooth's parts nor its setup change.
            ToothPart part = ImplantLibraryManager.Instance.AddImplantConfigToToothAndSceneAndCheckSetup(config, ToothPartType.Implant, tooth, new Scene());

            Assert.Null(part);
            Assert.Empty(tooth.Parts);
            Assert.Empty(tooth.ImplantConfigSetup.CurrentImplantConfigSetup);
        }

        [Fact]
        public void ImplantAndCompatibleAbutmentAreAddedToToothAndSetup()
        {
            var tooth = new Tooth(36);
            var scene = new Scene();
            var implant = new ImplantConfig { CAMDescriptorForSelected = "Implant 4.1 : 10" };
            // Each config names a mesh file for the part type it is added as; the files are never
            // written, yet both parts are created.
            implant.MeshFileNames[ToothPartType.Implant] = "implant.stl";
            var abutment = new ImplantConfig { CAMDescriptorForSelected = "Abutment 4.1" };
            abutment.MeshFileNames[ToothPartType.CustomAbutment] = "abutment.stl";
            // The abutment is listed as compatible with the implant before either is added.
            implant.CompatibleImplantConfigs.Add(abutment);

            ToothPart implantPart = ImplantLibraryManager.Instance.AddImplantConfigToToothAndSceneAndCheckSetup(implant, ToothPartType.Implant, tooth, scene);
            ToothPart abutmentPart = ImplantLibraryManager.Instance.AddImplantConfigToToothAndSceneAndCheckSetup(abutment, ToothPartType.CustomAbutment, tooth, scene);

            // Parts and setup entries keep the order of adding, the abutment part records its CAM
            // descriptor under the mesh data key ImplantConfigLoadedFrom, and the tooth's current
            // config is the last one added.
            Assert.Equal(new[] { implantPart, abutmentPart }, tooth.Parts);
            Assert.Equal(ToothPartType.CustomAbutment, abutmentPart.PartType);
            Assert.Equal(new[] { implant, abutment }, tooth.ImplantConfigSetup.CurrentImplantConfigSetup.Select(set => set.ImplantConfig));
            Assert.Equal("Abutment 4.1", abutmentPart.GetMeshData_String("ImplantConfigLoadedFrom"));
            Assert.Same(abutment, tooth.ImplantConfig);
        }

        // A part loaded from an installed library's mesh file keeps its integrity until the file changes.
        [Fact]
        public void PartLoadedFromInstalledLibraryFailsIntegrityOnceItsFileChanges()
        {
            string mesh = Path.Combine(_dir, "implant.stl");
            // Written into the folder the library entry names, under the mesh file name the config
            // gives.
            File.WriteAllText(mesh, "solid implant");
            var tooth = new Tooth(36);
            var implant = new ImplantConfig { CAMDescriptorForSelected = "Implant 4.1 : 10", SelectedLibraryEntry = new ImplantLibraryEntry { LibraryType = ImplantLibraryType.Manufactured, FullDirectoryName = _dir } };
            implant.MeshFileNames[ToothPartType.Implant] = "implant.stl";
            // Registered in the static list of available configs for this test only; the finally
            // block removes it.
            ImplantLibrary.AvailableImplantConfigs.Add(implant);
            try
            {
                ToothPart part = ImplantLibraryManager.Instance.AddImplantConfigToToothAndSceneAndCheckSetup(implant, ToothPartType.Implant, tooth, new Scene());
                Assert.True(ImplantLibraryManager.Instance.IsLibraryAvailableAndOfIntegrity(implant, new[] { tooth }, false, out _, out _, out List<ToothPart> unchanged, out _));
                // The out list holds parts whose files changed, and it is empty right after
                // loading.
                Assert.Empty(unchanged);

                File.WriteAllText(mesh, "solid changed");

                Assert.False(ImplantLibraryManager.Instance.IsLibraryAvailableAndOfIntegrity(implant, new[] { tooth }, false, out _, out _, out List<ToothPart> changed, out _));
                // Only the part loaded from the rewritten file is reported.
                Assert.Equal(new[] { part }, changed);
            }
            finally
            {
                ImplantLibrary.AvailableImplantConfigs.Remove(implant);
            }
        }

        [Fact]
        public void SceneLoadReportsImplantWithoutSafetyObjectsAndReattachesItsDirection()
        {
            DentalData.Config.ApplicationSettings.ImplantPlanningMode = true;
            // The tooth's planning implant has no safety objects, and its direction object is held
            // only in the planning data's dictionary.
            var jaw = new Jaw { ImplantPlanningData = new DentalConfig.ImplantPlanningData() };
            var tooth = new Tooth(36);
            jaw.AddTooth(tooth);
            var implant = new PlanningImplant { PartType = ToothPartType.PlanningImplant };
            tooth.AddPart(implant);
            var direction = new CanvasObject();
            jaw.ImplantPlanningData.ImplantDirectionObjects = new Dictionary<PlanningImplant, CanvasObject> { { implant, direction } };

            // The returned text names the tooth with the problem, and the direction object ends up
            // attached to the implant.
            string problems = ImplantPlanningSceneLoadHelper.AdjustImplantPlanningConsistency(jaw, new Scene());

            Assert.Contains("tooth 36", problems);
            Assert.True(implant.IsAttachedViewerObject(direction));
        }

        [Fact]
        public void SceneLoadChecksNothingOutsideImplantPlanningMode()
        {
            DentalData.Config.ApplicationSettings.ImplantPlanningMode = false;

            // Null jaw and scene are accepted when planning mode is off, so the mode is checked
            // before either is used.
            Assert.Equal(string.Empty, ImplantPlanningSceneLoadHelper.AdjustImplantPlanningConsistency(null, null));
        }

        // Only the protocol's drill steps are checked; a step whose preview the engine does not build is
        // reported as missing parts.
        [Fact]
        public void DrillProtocolCheckReportsDrillStepWithoutPreviewAsMissingParts()
        {
            var protocol = new DentalData.SurgicalGuide.DrillProtocol();
            protocol.ProtocolSteps.Add(new DentalData.LibraryServices.ProtocolStep());
            protocol.ProtocolSteps.Add(new DentalData.LibraryServices.ProtocolStep { DrillIdentifier = "D1", DrillIdentifierSpecified = true });
            var tooth = new Tooth(36) { ImplantConfig = new ImplantConfig(), SurgicalGuideConfiguration = new DentalData.SurgicalGuide.SurgicalGuideConfiguration { DrillProtocol = protocol } };

            // Assert.Single shows that the step without a drill identifier adds no result.
            var result = Assert.Single(ImplantPlanningHelper.CheckImplantAndDrillProtocolDrillIssues(tooth));

            Assert.Equal(ImplantPlanningHelper.ImplantAndDrillProtocolDrillCheckResult.ImplantAndDrillProtocolDrillCheckResultType.MissingParts, result.Type);
        }

        // Angle analysis: with the secondary connection, a part's angled connection axis counts.
        [Fact]
        public void AngleBetweenPartsTakesSecondaryConnectionWhenAsked()
        {
            var tooth = new Tooth(36);
            var implant = new ToothPart { PartType = ToothPartType.Implant, AxisOcclusal = new Vec3(0, 0, 1) };
            var abutment = new ToothPart { PartType = ToothPartType.ImplantPartAbutment, AxisOcclusal = new Vec3(0, 0, 2) };
            tooth.AddPart(implant);
            tooth.AddPart(abutment);
            tooth.ImplantConfigSetup = new ImplantConfigSetup();
            // The secondary connection data sits on the config stored for the abutment part type
            // in the tooth's setup.
            tooth.ImplantConfigSetup.Configs[ToothPartType.ImplantPartAbutment] = new ImplantConfig { SelectedMatrixToSecondaryConnection = Matrix4.Identity, SelectedSecondaryConnectionAxisOcclusal = new Vec3(0, 1, 1) };

            // Axes (0,0,1) and (0,0,2) point the same way, so the plain angle is 0 whatever their
            // lengths; with the secondary connection the abutment's axis (0,1,1) is 45 degrees
            // from (0,0,1), checked to 6 decimals.
            Assert.Equal(0, ImplantPlanningHelper.CalculateAngleBetweenToothParts(implant, abutment, false), 6);
            Assert.Equal(45, ImplantPlanningHelper.CalculateAngleBetweenToothParts(implant, abutment, true), 6);
        }

        // Bone reduction: the layers of the jaw passed in are checked against the planning jaw's risk structures.
        [Fact]
        public void BoneReductionLayerOfPassedJawWithoutRiskStructuresIsReported()
        {
            Jaw savedJaw = ImplantPlanningHelper.Jaw;
            // The static planning jaw is an empty jaw with no risk structures, while the jaw
            // passed in holds only a lower bone-reduction layer.
            ImplantPlanningHelper.Jaw = new Jaw();
            try
            {
                var jaw = new Jaw();
                jaw.AllParts.Add(new ToothPart { PartType = ToothPartType.SurgicalGuideFreeformBoneReductionLayer, IsLower = true });

                Assert.True(ImplantPlanningHelper.AreRiskStructuresForBoneReductionMissing(jaw));
            }
            finally
            {
                ImplantPlanningHelper.Jaw = savedJaw;
            }
        }
    }
}
