/*
 * Tests for the file and mesh-data persistence of DentalHelperLib: scan info export and import,
 * the construction, partial and DICOM info readers, study-model plates, bite-register metadata,
 * the DICOM selection history, ortho steps, nesting production checks and the key=value reader of
 * mesh-data strings. Each test gets its own temporary folder, created in the constructor and
 * deleted in Dispose, while the library folder is static and shared by the whole process. The
 * constructor also writes process-wide settings (the library folder and the scan part types), and
 * several tests change further static state such as the DICOM history entries or
 * ImplantPlanningHelper.Jaw, so the tests are not isolated from each other. Fixture files are
 * written with the plain XmlSerializer through WriteXml.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib.Ortho;
using Xunit;

namespace DentalHelperLib.Tests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so the constructor and Dispose run around every
    /// single test method.
    /// </summary>
    public class DataFilesTests : IDisposable
    {
        // The library folder of the settings; the study-model plate folders are taken from it once per process.
        private static readonly string LibDir = Path.Combine(Path.GetTempPath(), "p4_lib_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// A fresh, GUID-named folder per test instance, so files from one test never meet the
        /// files of another.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "p4_" + Guid.NewGuid().ToString("N"));

        public DataFilesTests()
        {
            Directory.CreateDirectory(_dir);
            Directory.CreateDirectory(LibDir);
            // The static LibDir has one value per process, so every instance writes the same path
            // here and the cached plate folders stay valid.
            Config.ApplicationSettings.LibDir = LibDir;
            // The host's scan data part types: the scan info lists the jaw's parts of these types.
            ToothPartTypeCollection.ScanDataOfJaw = new ToothPartTypeCollection(ToothPartType.Scan_1, ToothPartType.Scan_2);
        }

        /// <summary>
        /// The using block closes the writer, so the file is complete on disk before the code under
        /// test opens it.
        /// </summary>
        private static void WriteXml<T>(string file, T value)
        {
            using (var w = new StreamWriter(file))
            {
                new XmlSerializer(typeof(T)).Serialize(w, value);
            }
        }

        // The scan parts of a jaw are exported as ScanInfo and read back by ImportScanInfo and ImportConstructionInfo.
        [Fact]
        public void ScanInfoExportOfAJawIsReadBackByImportScanInfo()
        {
            var jaw = new Jaw { PatientName = "Doe" };
            var upper = new ToothPart { PartType = ToothPartType.Scan_1, Name = "Upper jaw scan", FileName = Path.Combine(_dir, "upper.stl"), Jaw = jaw };
            upper.Teeth.Add(new Tooth { ToothNumber = 21 });
            upper.Teeth.Add(new Tooth { ToothNumber = 11 });
            // These mesh-data values are expected back as FileHash and as the LoadedBy text, where
            // the stored 1 is shown as ByFileDialogOrOtherMethods(1).
            upper.SetMeshData_String("LoadToothPartFileHash", "abc123");
            upper.SetMeshData_Int("LoadToothPartByDialog", 1);
            jaw.AllParts.Add(upper);
            jaw.AllParts.Add(new ToothPart { PartType = ToothPartType.Scan_2, Name = "Lower jaw scan", FileName = Path.Combine(_dir, "lower.stl"), Jaw = jaw });
            // Healthy is not among the scan part types set in the constructor, so this part is
            // expected to be left out and ScanFiles holds only two entries.
            jaw.AllParts.Add(new ToothPart { PartType = ToothPartType.Healthy, Name = "No scan", Jaw = jaw });
            string file = Path.Combine(_dir, "case.scanInfo");

            Assert.True(DentalData.ScanInfoWriter.ExportScanInfoToCustomFileName(jaw, file));
            var read = DentalData.ScanInfoWriter.ImportScanInfo(file);

            Assert.IsType<ConstructionInfoFileXML.ScanInfo>(read);
            Assert.Equal("Doe", read.PatientName);
            // Only the file name is exported, without the folder part of FileName.
            Assert.Equal(new[] { "upper.stl", "lower.stl" }, read.ScanFiles.Select(sf => sf.FileName));
            var first = read.ScanFiles[0];
            Assert.Equal("Upper jaw scan", first.PartName);
            Assert.Equal("Scan_1", first.PartType);
            // The teeth were added as 21 then 11 and come back as 11, 21, so the exported tooth
            // numbers are sorted ascending.
            Assert.Equal(new[] { 11, 21 }, first.ToothNumbers);
            Assert.Equal("abc123", first.FileHash);
            Assert.Equal("ByFileDialogOrOtherMethods(1)", first.LoadedBy);
            // The construction info import recognises the same scan info file and returns a
            // ScanInfo as well.
            Assert.IsType<ConstructionInfoFileXML.ScanInfo>(ConstructionInfoFileWriter.ImportConstructionInfo(jaw, file, true));
        }

        /// <summary>
        /// Builds tooth 11 with one Scan_1 part placed by the given matrix, linked both ways
        /// between tooth, part and jaw, with an identity load matrix in its mesh data.
        /// </summary>
        private static ToothPart PlacedScan(Jaw jaw, Matrix4 placement)
        {
            var tooth = new Tooth { ToothNumber = 11, Jaw = jaw };
            var scan = new ToothPart { PartType = ToothPartType.Scan_1, TriangleCount = 1, Jaw = jaw, MatrixToWorld = placement, Tooth = tooth };
            scan.Teeth.Add(tooth);
            scan.SetMeshData_Matrix4("LoadToothPartMatrix", Matrix4.Identity);
            tooth.AddPart(scan);
            jaw.Teeth.Add(tooth);
            return scan;
        }

        // The jaw's front-teeth direction travels with the scan file in the scan's own coordinates and is taken
        // over on import by a jaw without an explicit one (matched by tooth number and part type).
        [Fact]
        public void ImportedScanInfoGivesTheFrontTeethDirectionBack()
        {
            Config.ApplicationSettings.ImportScanInfo_AxisNasalFromDirectionToFrontTeeth = true;
            // A rotation about Z plus a shift of 3 along X, not the identity, so a conversion into
            // scan coordinates done on only one side of the round trip would give a wrong
            // direction.
            Matrix4 placement = Matrix4.Rotation(Vec3.AxisZ, 0.5) * Matrix4.Translation(new Vec3(3, 0, 0));
            var exporting = new Jaw { AxisNasal = Vec3.AxisY, AxisNasalIsDefinedExplictely = true };
            // Exporting and importing jaws use the same placement, so the direction stored in scan
            // coordinates maps back to the same world direction.
            PlacedScan(exporting, placement);
            string file = Path.Combine(_dir, "case.scanInfo");
            Assert.True(DentalData.ScanInfoWriter.ExportScanInfoToCustomFileName(exporting, file));
            var importing = new Jaw();
            PlacedScan(importing, placement);
            // This jaw already has an explicit direction along X, which the import must leave
            // untouched.
            var explicitJaw = new Jaw { AxisNasal = Vec3.AxisX, AxisNasalIsDefinedExplictely = true };
            PlacedScan(explicitJaw, placement);

            // One read is applied to both jaws; the match is by tooth number and part type, so a
            // different jaw object with the same tooth 11 scan still takes the data.
            var read = DentalData.ScanInfoWriter.ImportScanInfo(file);
            DentalData.ScanInfoWriter.ImportScanInfoMarginsToExistingProject(importing, read);
            DentalData.ScanInfoWriter.ImportScanInfoMarginsToExistingProject(explicitJaw, read);

            // Compared with a tolerance because the direction goes through the placement
            // transforms and the XML text.
            Assert.True(importing.AxisNasal.Value.isAlmostEqual_SinglePrecision(Vec3.AxisY));
            // Exact equality holds here because the explicit direction was not recomputed at all.
            Assert.Equal(Vec3.AxisX, explicitJaw.AxisNasal);
        }

        // Scan info import error paths: no file name, a missing file and a file that is no XML all give null.
        [Fact]
        public void ImportScanInfoGivesNullForMissingOrBrokenFiles()
        {
            string broken = Path.Combine(_dir, "broken.scanInfo");
            File.WriteAllText(broken, "not xml");

            // A null file name gives null rather than throwing.
            Assert.Null(DentalData.ScanInfoWriter.ImportScanInfo(null));
            Assert.Null(DentalData.ScanInfoWriter.ImportScanInfo(Path.Combine(_dir, "missing.scanInfo")));
            // Text that is not XML is caught inside the reader and also gives null, not an
            // exception.
            Assert.Null(DentalData.ScanInfoWriter.ImportScanInfo(broken));
        }

        // The auto-test system loads a construction info file.
        [Fact]
        public void AutoTestLoaderReadsConstructionInfo()
        {
            var info = new ConstructionInfoFileXML.ConstuctionInfo { PatientName = "Doe", PracticeId = 7 };
            string file = Path.Combine(_dir, "case.constructionInfo");
            WriteXml(file, info);

            var read = OutputForAutoTestSystemHelper.LoadConstructionInfo(file);

            Assert.Equal("Doe", read.PatientName);
            Assert.Equal(7, read.PracticeId);
        }

        // The base plates are the XML files of the plates folder; a plate description is read by name.
        [Fact]
        public void StudyModelPlatesAreListedAndDescribed()
        {
            // The helper looks for plates under ortho/plates of the library folder, which is the
            // shared static LibDir and not the per-test folder.
            string plates = Path.Combine(LibDir, "ortho", "plates");
            Directory.CreateDirectory(plates);
            var settings = new StudyModelSettings
            {
                UpperPlateSettings = new StudyModelPlateSettings { Edge1 = 10, Angle1 = 45, IsRounded = true },
                LowerPlateSettings = new StudyModelPlateSettings { Edge2 = 12, e2Fixed = true },
            };
            WriteXml(Path.Combine(plates, "Standard.xml"), settings);
            // A non-XML file in the same folder checks that only .xml files count as plates,
            // listed by name without extension.
            File.WriteAllText(Path.Combine(plates, "notes.txt"), "not a plate");

            Assert.Equal(new[] { "Standard" }, StudyModelSettingsHelper.GetBasePlates());
            var d = StudyModelSettingsHelper.GetBasePlateDescription("Standard");
            Assert.Equal(10f, d.UpperPlateSettings.Edge1);
            Assert.True(d.UpperPlateSettings.IsRounded);
            Assert.True(d.LowerPlateSettings.e2Fixed);
            // An unknown plate name gives null instead of an exception.
            Assert.Null(StudyModelSettingsHelper.GetBasePlateDescription("Missing"));
        }

        /// <summary>
        /// Serializes the plane points to a string through a StringWriter; the tests store this
        /// text in the mesh data as a register would carry it.
        /// </summary>
        private static string RegisterXml(params Vec3[] plane)
        {
            var w = new StringWriter();
            new XmlSerializer(typeof(MovementRegisterInfo)).Serialize(w, new MovementRegisterInfo { Plane = plane.ToList() });
            return w.ToString();
        }

        // The bite-register metadata stored in the mesh data is read back; a plane without three points is invalid.
        [Fact]
        public void MovementRegisterInfoIsReadFromMeshData()
        {
            var tp = new ToothPart();
            JawMovementHelper.StoreMovementRegisterInfo(tp, RegisterXml(Vec3.Zero, Vec3.AxisX, Vec3.AxisY));

            var mri = JawMovementHelper.ExtractMovementRegisterInfo(tp);

            Assert.Equal(Vec3.AxisY, mri.Plane[2]);
            // Storing again replaces the three-point info, so the null that follows comes from the
            // two-point plane and not from an older value.
            JawMovementHelper.StoreMovementRegisterInfo(tp, RegisterXml(Vec3.Zero, Vec3.AxisX));
            Assert.Null(JawMovementHelper.ExtractMovementRegisterInfo(tp));
        }

        // A valid metadata file of the register library wins over the mesh data.
        [Fact]
        public void MovementRegisterLibraryFileWinsOverMeshData()
        {
            var tp = new ToothPart();
            JawMovementHelper.StoreMovementRegisterInfo(tp, RegisterXml(Vec3.Zero, Vec3.AxisX, Vec3.AxisY));
            JawMovementHelper.StoreMovementRegisterLibName(tp, "Fork1");
            // The metadata path is built from the library name; the test only needs the same name
            // here and in StoreMovementRegisterLibName.
            string file = JawMovementHelper.GetMetadataFileName("Fork1");
            // The returned path may contain backslashes, which are turned into the platform
            // separator so that the folder can also be created where the separator is a slash.
            Directory.CreateDirectory(Path.GetDirectoryName(file.Replace('\\', Path.DirectorySeparatorChar)));
            // Three identical points are accepted here, and their AxisZ beats the AxisY stored in
            // the mesh data.
            WriteXml(file, new MovementRegisterInfo { Plane = new List<Vec3> { Vec3.AxisZ, Vec3.AxisZ, Vec3.AxisZ } });

            Assert.Equal(Vec3.AxisZ, JawMovementHelper.ExtractMovementRegisterInfo(tp).Plane[0]);
        }

        /// <summary>
        /// Deletes the per-test folder with all its contents; the shared LibDir stays for the rest
        /// of the process.
        /// </summary>
        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        // A plain (unencrypted) .partialInfo is refused by the closed system, even though it is valid XML.
        [Fact]
        public void PartialInfoReaderRefusesAnUnencryptedFile()
        {
            var info = new PartialInfoFileXML.PartialInfo();
            info.PartialFileList.Add(new PartialInfoFileXML.PartialFile { PartType = "PartialFramework_CAD", FileName = "case-partialframework_cad.stl" });
            string file = Path.Combine(_dir, "case.partialInfo");
            // Written with the plain serializer, so the file is well-formed but unencrypted XML,
            // which the reader is expected to refuse with null.
            using (var w = new StreamWriter(file))
            {
                new XmlSerializer(typeof(PartialInfoFileXML.PartialInfo)).Serialize(w, info);
            }

            Assert.Null(PartialInfoFileReader.LoadExistingConstructionInfo(file, true));
        }

        // The DICOM folder selection history is saved to the file the settings name.
        [Fact]
        public void DicomSelectionHistoryIsSavedToTheSettingsFile()
        {
            string file = Path.Combine(_dir, "dicomHistory.xml");
            // Points the history storage at the per-test folder so the save lands in a file the
            // test can read and that Dispose removes.
            Config.ApplicationSettings.DicomDataSelectionHistoryUserSettingsStorageFileName = file;
            var entries = DicomHelper.DicomDataSelectionHistory.Entries;
            // Entries is a static list shared by all tests, so it is cleared before the entries of
            // this test are added.
            entries.Clear();
            DicomHelper.DicomDataSelectionHistory.CreateOrUpdateEntry(Path.Combine(_dir, "A"), false);
            DicomHelper.DicomDataSelectionHistory.CreateOrUpdateEntry(Path.Combine(_dir, "B"), true);

            DicomHelper.DicomDataSelectionHistory.DicomDataSelectionHistoryXml saved;
            using (var r = File.OpenRead(file))
            {
                saved = (DicomHelper.DicomDataSelectionHistory.DicomDataSelectionHistoryXml)new XmlSerializer(typeof(DicomHelper.DicomDataSelectionHistory.DicomDataSelectionHistoryXml)).Deserialize(r);
            }
            // Both folders are saved as full paths in the order of selection.
            Assert.Equal(new[] { Path.Combine(_dir, "A"), Path.Combine(_dir, "B") }, saved.Entries.Select(e => e.SelectedFolder));
            // Saving leaves no file with the .tmp suffix next to the target.
            Assert.False(File.Exists(file + ".tmp"));
        }

        // Selecting a known folder again (in any letter case) moves its entry to the end instead of adding one.
        [Fact]
        public void DicomSelectionHistoryMovesAReusedFolderToTheEnd()
        {
            var entries = DicomHelper.DicomDataSelectionHistory.Entries;
            entries.Clear();
            // Entries is static and shared, so it is cleared again because the previous test may
            // have left entries in it.
            var first = DicomHelper.DicomDataSelectionHistory.CreateOrUpdateEntry(Path.Combine(_dir, "A"), false);
            DicomHelper.DicomDataSelectionHistory.CreateOrUpdateEntry(Path.Combine(_dir, "B"), false);

            // The same path in upper case is still matched, so the folder comparison ignores
            // letter case even where the file system does not.
            var again = DicomHelper.DicomDataSelectionHistory.CreateOrUpdateEntry(Path.Combine(_dir, "A").ToUpperInvariant(), false);

            Assert.Same(first, again);
            Assert.Equal(2, entries.Count);
            Assert.Same(first, entries[1]);
            // An empty folder path gives null.
            Assert.Null(DicomHelper.DicomDataSelectionHistory.CreateOrUpdateEntry("", false));
        }

        // Tooth segmentation click points stored in a part's mesh data and loaded back along the jaw.
        [Fact]
        public void ToothSegmentationInformationIsStoredAndLoaded()
        {
            var tp = new ToothPart { IsUpper = true };
            ToothSegmentationInformationMeshDataHandler.StoreData(ToothSegmentationInformationMeshDataHandler.ScanInfoImport, tp, new List<ToothSegmentationInformation>
            {
                new ToothSegmentationInformation { ToothNumber = 21, Position = new Vec3(1, 2, 3) },
                new ToothSegmentationInformation { ToothNumber = 14, Position = new Vec3(4, 5, 6) },
            });
            List<ToothSegmentationInformation> read = null;

            // LoadData fills the list passed by reference.
            ToothSegmentationInformationMeshDataHandler.LoadData(ToothSegmentationInformationMeshDataHandler.ScanInfoImport, tp, ref read);

            Assert.True(ToothSegmentationInformationMeshDataHandler.HasData(ToothSegmentationInformationMeshDataHandler.ScanInfoImport, tp));
            // Stored as 21 then 14, read back as 14 then 21, so the entries come back sorted by
            // tooth number and read[1] is tooth 21.
            Assert.Equal(new[] { 14, 21 }, read.Select(i => i.ToothNumber));
            Assert.Equal(new Vec3(1, 2, 3), read[1].Position);
            // The data is kept per key; the same part has nothing under the DuplicateDenture key.
            Assert.False(ToothSegmentationInformationMeshDataHandler.HasData(ToothSegmentationInformationMeshDataHandler.DuplicateDenture, tp));
        }

        // The nesting decision whether a part was already produced.
        [Fact]
        public void NestingKnowsWhetherAPartWasAlreadyProduced()
        {
            string stl = Path.Combine(_dir, "crown.stl");
            File.WriteAllText(stl, "solid");
            var produced = new ToothPart { TriangleCount = 1 };
            // A stored flag of 1 counts as produced.
            produced.SetMeshData_Int("NestingProductionProcessorProduced", 1);
            var changedSince = new ToothPart { TriangleCount = 1 };
            // A flag of -1 gives false even though a flag is present, so the part is not treated
            // as produced.
            changedSince.SetMeshData_Int("NestingProductionProcessorProduced", -1);
            // No flag but a real file: the answer depends on a marker file named after the part
            // file with .inProductionQueue appended.
            var queued = new ToothPart { TriangleCount = 1, FileName = stl };
            // This file name gives false.
            var unsaved = new ToothPart { TriangleCount = 1, FileName = "uninitialized_string" };

            Assert.True(NestingProductionHelper.WasPartAlreadyProduced(produced));
            Assert.False(NestingProductionHelper.WasPartAlreadyProduced(changedSince));
            Assert.False(NestingProductionHelper.WasPartAlreadyProduced(queued));
            File.WriteAllText(stl + ".inProductionQueue", "");
            Assert.True(NestingProductionHelper.WasPartAlreadyProduced(queued));
            Assert.False(NestingProductionHelper.WasPartAlreadyProduced(unsaved));
            // A bare part, with no triangle count, file name or flag set, gives null rather than
            // false.
            Assert.Null(NestingProductionHelper.WasPartAlreadyProduced(new ToothPart()));
        }

        // Intermediate ortho steps stored in the mesh data of the tooth parts and read back.
        [Fact]
        public void OrthoStepsAreStoredInMeshDataAndRestored()
        {
            var tp11 = new ToothPart { PartType = ToothPartType.OrthoToothModel };
            var tp21 = new ToothPart { PartType = ToothPartType.OrthoToothModel };
            // The unnamed first step is expected back with IsInitialSetup set.
            var initial = new IntermediateStep();
            initial.AddOrUpdateObjectPosition(tp11, Matrix4.Identity);
            initial.AddOrUpdateObjectPosition(tp21, Matrix4.Identity);
            var moved = new IntermediateStep { Name = "Step 1" };
            moved.AddOrUpdateObjectPosition(tp11, Matrix4.Translation(new Vec3(0.5, 0, 0)));
            moved.AddOrUpdateObjectPosition(tp21, Matrix4.Identity);
            // The constraint is stored with the step and must survive with its teeth, name and
            // bounds.
            moved.Constraints = new List<ConstraintInfo> { new ConstraintInfo(new List<int> { 11, 21 }, "Torque", 5, new ConstraintBounds(-1, 1), 0.5f) };

            var manager = new DataManager();
            // The steps are written into the mesh data of the parts they position; restoring then
            // only needs those parts.
            manager.StoreStepsInMeshData(new List<IntermediateStep> { initial, moved });
            var restored = manager.RestoreStepsFromMeshData(new[] { tp11, tp21 });

            Assert.Equal(2, restored.Count);
            Assert.True(restored[0].IsInitialSetup);
            Assert.Equal("Step 1", restored[1].Name);
            // The Guid is kept, so a restored step keeps its identity and not only its name.
            Assert.Equal(moved.Guid, restored[1].Guid);
            // Compared with a tolerance because the matrix comes back from stored text.
            Assert.True(restored[1][tp11].isAlmostEqual(Matrix4.Translation(new Vec3(0.5, 0, 0))));
            var c = restored[1].Constraints.Single();
            Assert.Equal(new[] { 11, 21 }, c.TeethFdi);
            Assert.Equal("Torque", c.ConstraintName);
            Assert.Equal(1f, c.Bounds.Max);
        }

        // The .partialInfo reader's flag parsing, and the search for the .partialInfo of a saved file finds nothing when every candidate is refused.
        [Fact]
        public void PartialInfoFlagsAndSearchForTheInfoFileOfASavedFile()
        {
            // TRUE in capitals parses, so the boolean text is read without regard to case.
            Assert.True(PartialInfoFileReader.ParseBooleanFromBoolOrInt("TRUE"));
            Assert.False(PartialInfoFileReader.ParseBooleanFromBoolOrInt("0"));
            // A leading space gives null, so the text is not trimmed before parsing.
            Assert.Null(PartialInfoFileReader.ParseBooleanFromBoolOrInt(" 1"));
            string saved = Path.Combine(_dir, "case-partialframework_cad.stl");
            File.WriteAllText(saved, "solid");
            var info = new PartialInfoFileXML.PartialInfo();
            // This unencrypted .partialInfo names the saved file, but the reader refuses it, so
            // the search finds no accepted candidate.
            info.PartialFileList.Add(new PartialInfoFileXML.PartialFile { FileName = "case-partialframework_cad.stl" });
            WriteXml(Path.Combine(_dir, "case.partialInfo"), info);
            string found = "unchanged";

            Assert.Null(PartialInfoFileReader.FindConstructionInfoFileForSavedFile(saved, ref found));
            // On failure the ref argument keeps the value it had before the call.
            Assert.Equal("unchanged", found);
            // A saved file that does not exist also gives null.
            Assert.Null(PartialInfoFileReader.FindConstructionInfoFileForSavedFile(Path.Combine(_dir, "missing.stl"), ref found));
        }

        // Auto-test loader error path: a file that is no construction info fails with the file named.
        [Fact]
        public void AutoTestLoaderNamesTheFileThatFailed()
        {
            string file = Path.Combine(_dir, "broken.constructionInfo");
            // Well-formed XML with a different root element, so only the construction info
            // deserialization itself fails.
            File.WriteAllText(file, "<Other/>");

            // Assert.Throws matches the exact type, so the loader throws a plain Exception whose
            // message contains the file path.
            var e = Assert.Throws<Exception>(() => OutputForAutoTestSystemHelper.LoadConstructionInfo(file));
            Assert.Contains(file, e.Message);
        }

        // Interdental distances travel with their step; the older bare-number form takes its type from the distance.
        [Fact]
        public void InterdentalDistancesAreRestoredWithTheirStep()
        {
            var tp = new ToothPart();
            var step = new IntermediateStep { Name = "Step" };
            step.AddOrUpdateObjectPosition(tp, Matrix4.Identity);
            // Stored in the current form, together with its type, as part of the step.
            step.InterdentalDistances = new List<InterdentalDistance> { new InterdentalDistance(11, 21, 0.25f, Solveren.Rpc.Exoortho.V1.InterdentalDistanceType.TryingToAdjustDistance) };
            var manager = new DataManager();
            manager.StoreStepsInMeshData(new List<IntermediateStep> { step });
            // A bare number under the older key form; its value -0.1 is negative and the test
            // expects it to be read as DistanceTooSmall.
            tp.SetMeshData_String("Ortho_InterdentalDistance_0_12_13", "-0.1");

            // Ordered by the first tooth number, so d[0] is the 11/21 distance and d[1] the older
            // entry.
            var d = manager.RestoreStepsFromMeshData(new[] { tp })[0].InterdentalDistances.OrderBy(x => x.ToothFdi1).ToList();

            Assert.Equal(2, d.Count);
            Assert.Equal(0.25f, d[0].Distance);
            Assert.Equal(Solveren.Rpc.Exoortho.V1.InterdentalDistanceType.TryingToAdjustDistance, d[0].DistanceType);
            Assert.Equal(Solveren.Rpc.Exoortho.V1.InterdentalDistanceType.DistanceTooSmall, d[1].DistanceType);
        }

        // Ortho constraints: no stored count reads as no constraints; an entry that cannot be parsed is skipped.
        [Fact]
        public void ConstraintsWithoutCountOrUnreadableAreLeftOut()
        {
            var tp = new ToothPart();
            // Nothing was stored under index 4, so reading gives null rather than an empty list.
            Assert.Null(tp.ReadConstraints(4));
            tp.StoreConstraints(new List<ConstraintInfo>
            {
                new ConstraintInfo(new List<int> { 11 }, "Tip", 1, new ConstraintBounds(0, 2), 1f),
                new ConstraintInfo(new List<int> { 21 }, "Torque", 2, new ConstraintBounds(-1, 1), 0f),
            }, 4);
            // Overwrites entry 0, the Tip constraint, with text whose id x is no number, so that
            // entry is skipped and only Torque is read.
            tp.SetMeshData_String("Ortho_Constraint_4_0", "constraintId=x;constraintName=Tip");

            var read = tp.ReadConstraints(4);

            Assert.Equal("Torque", read.Single().ConstraintName);
        }

        // The key=value reader of the mesh-data strings.
        [Fact]
        public void MeshDataAttributeReaderRules()
        {
            const string data = "a=1;b=2.5;c=11,21";
            // Reads the value of a up to where b begins and gives the position after it in next,
            // where the float read of b then starts.
            Assert.True(data.TryReadNextAttributeInt("a", "b", 0, out int next, out int a));
            Assert.True(data.TryReadNextAttributeFloat("b", "c", next, out next, out float b));
            // The last attribute needs no following name; its value 11,21 is split at the commas
            // into tooth numbers.
            Assert.True(data.TryReadLastAttributeToothNumberFdiList("c", next, out List<int> teeth));
            Assert.Equal(1, a);
            Assert.Equal(2.5f, b);
            Assert.Equal(new[] { 11, 21 }, teeth);
            // Starting at 0 while the text begins with a, reading b fails, so the named attribute
            // must start at the given position.
            Assert.False(data.TryReadNextAttributeString("b", "c", 0, out _, out _));
            // A following name that is not in the text makes the read fail.
            Assert.False(data.TryReadNextAttributeString("a", "x", 0, out _, out _));
            // One entry that is not a number fails the whole list.
            Assert.False("c=11,x".TryReadLastAttributeToothNumberFdiList("c", 0, out _));
        }

        // The DICOM registration object boxes all its scans together and shows or hides them; without scans the box is empty.
        [Fact]
        public void DicomRegistrationObjectBoxesItsScans()
        {
            var reg = new RegisterDicomProcessorRegistrationObject();
            // With no scans the computed box is empty.
            Assert.True(reg.ComputeOrientedBoundingBox().IsEmpty);
            reg.Scans.Add(new ToothPart { BoundingBoxO = new OBox3(Vec3.Zero, Vec3.AxisX, Vec3.AxisY, Vec3.AxisZ) });
            reg.Scans.Add(new ToothPart { BoundingBoxO = new OBox3(new Vec3(4, 0, 0), Vec3.AxisX, Vec3.AxisY, Vec3.AxisZ) });

            var box = reg.ComputeOrientedBoundingBox();
            // Setting visibility on the object sets Visible of each of its scans.
            reg.SetVisibility(true);

            // The combined box covers both scans' boxes around x 0 and x 4 and ends before x = 6.
            Assert.True(box.Contains(new Vec3(-1, 0, 0)) && box.Contains(new Vec3(5, 0, 0)));
            Assert.False(box.Contains(new Vec3(6, 0, 0)));
            Assert.All(reg.Scans, s => Assert.True(s.Visible));
        }

        // An ortho step shows where it came from by the last two elements of its file path.
        [Fact]
        public void StepFileOriginShowsTheLastTwoPathElements()
        {
            char sep = Path.DirectorySeparatorChar;
            // The leading empty element makes the path start with a separator, giving four
            // elements.
            var step = new IntermediateStep { FileOrigin = string.Join(sep.ToString(), "", "plans", "case", "step1.stl") };
            var shortStep = new IntermediateStep { FileOrigin = "case" + sep + "step1.stl" };

            // With more than two elements the last two are shown after three dots.
            Assert.Equal("..." + sep + "case" + sep + "step1.stl", step.FileOriginForDisplay);
            // A path of exactly two elements is shown unchanged, without dots.
            Assert.Equal("case" + sep + "step1.stl", shortStep.FileOriginForDisplay);
            // No FileOrigin gives an empty string, not null.
            Assert.Equal("", new IntermediateStep().FileOriginForDisplay);
        }

        // The DICOM info file that records the series wins; otherwise the project-named file, shared by both jaws.
        [Fact]
        public void DicomInfoFileOfTheSeriesWinsOverTheProjectNamedFile()
        {
            // Uses its own folder rather than the per-test one, deleted in the finally block.
            string dir = Path.Combine(Path.GetTempPath(), "dicominfo-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var jaw = new Jaw { ProjectDir = dir, ProjectName = "Case1-lowerjaw" };
            // The static helper jaw is set for this test and reset to null in finally so later
            // tests do not see it.
            DentalHelperLib.ImplantPlanningHelper.Jaw = jaw;
            try
            {
                string recorded = Path.Combine(dir, "older.dicomInfo");
                using (var w = File.Create(recorded))
                {
                    new XmlSerializer(typeof(DicomInfoFileXML.DicomInfo)).Serialize(w, new DicomInfoFileXML.DicomInfo { DicomSelectedSeriesUID = "1.2.3" });
                }
                // A broken .dicomInfo in the folder must be passed over without stopping the
                // search.
                File.WriteAllText(Path.Combine(dir, "broken.dicomInfo"), "not xml");

                // The file that records series 1.2.3 is found even though its name has nothing to
                // do with the project name.
                Assert.Equal(recorded, DicomInfoFileXMLWriter.GetFullPathOfDicomInfoFile(jaw, "1.2.3"));
                // For an unknown series the project name Case1-lowerjaw gives Case1.dicomInfo,
                // without the jaw suffix, which is why both jaws share that file.
                Assert.EndsWith("Case1.dicomInfo", DicomInfoFileXMLWriter.GetFullPathOfDicomInfoFile(jaw, "9.9"));
            }
            finally
            {
                DentalHelperLib.ImplantPlanningHelper.Jaw = null;
                Directory.Delete(dir, true);
            }
        }
    }
}
