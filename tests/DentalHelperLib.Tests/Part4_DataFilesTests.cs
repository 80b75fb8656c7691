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
    public class Part4_DataFilesTests : IDisposable
    {
        // The library folder of the settings; the study-model plate folders are taken from it once per process.
        private static readonly string LibDir = Path.Combine(Path.GetTempPath(), "p4_lib_" + Guid.NewGuid().ToString("N"));
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "p4_" + Guid.NewGuid().ToString("N"));

        public Part4_DataFilesTests()
        {
            Directory.CreateDirectory(_dir);
            Directory.CreateDirectory(LibDir);
            Config.ApplicationSettings.LibDir = LibDir;
        }

        private static void WriteXml<T>(string file, T value)
        {
            using (var w = new StreamWriter(file))
            {
                new XmlSerializer(typeof(T)).Serialize(w, value);
            }
        }

        // J14: a scan file entry built from a scan part, written as ScanInfo and read back by ImportScanInfo.
        [Fact]
        public void ScanInfoExportIsReadBackByImportScanInfo()
        {
            var scan = new ToothPart { PartType = ToothPartType.Scan, Name = "Upper jaw scan", FileName = Path.Combine(_dir, "upper.stl") };
            scan.Teeth.Add(new Tooth { ToothNumber = 21 });
            scan.Teeth.Add(new Tooth { ToothNumber = 11 });
            scan.SetMeshData_String("LoadToothPartFileHash", "abc123");
            scan.SetMeshData_Int("LoadToothPartByDialog", 1);
            var info = new ConstructionInfoFileXML.ScanInfo();
            info.ScanFiles.Add(DentalData.ScanInfoWriter.CreateScanFile(scan));
            string file = Path.Combine(_dir, "case.scanInfo");
            using (var w = new StreamWriter(file))
            {
                DentalConfig.ConfigBase.GetXmlSerializer(typeof(ConstructionInfoFileXML.ScanInfo)).Serialize(w, info);
            }

            var read = DentalData.ScanInfoWriter.ImportScanInfo(file);

            Assert.IsType<ConstructionInfoFileXML.ScanInfo>(read);
            var sf = read.ScanFiles.Single();
            Assert.Equal("upper.stl", sf.FileName);
            Assert.Equal("Upper jaw scan", sf.PartName);
            Assert.Equal("Scan", sf.PartType);
            Assert.Equal(new[] { 11, 21 }, sf.ToothNumbers);
            Assert.Equal("abc123", sf.FileHash);
            Assert.Equal("ByFileDialogOrOtherMethods(1)", sf.LoadedBy);
        }

        // J14 error paths: no file name, a missing file and a file that is no XML all give null.
        [Fact]
        public void ImportScanInfoGivesNullForMissingOrBrokenFiles()
        {
            string broken = Path.Combine(_dir, "broken.scanInfo");
            File.WriteAllText(broken, "not xml");

            Assert.Null(DentalData.ScanInfoWriter.ImportScanInfo(null));
            Assert.Null(DentalData.ScanInfoWriter.ImportScanInfo(Path.Combine(_dir, "missing.scanInfo")));
            Assert.Null(DentalData.ScanInfoWriter.ImportScanInfo(broken));
        }

        // J29: the auto-test system loads a construction info file.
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

        // J26: the base plates are the XML files of the plates folder; a plate description is read by name.
        [Fact]
        public void StudyModelPlatesAreListedAndDescribed()
        {
            string plates = Path.Combine(LibDir, "ortho", "plates");
            Directory.CreateDirectory(plates);
            var settings = new StudyModelSettings
            {
                UpperPlateSettings = new StudyModelPlateSettings { Edge1 = 10, Angle1 = 45, IsRounded = true },
                LowerPlateSettings = new StudyModelPlateSettings { Edge2 = 12, e2Fixed = true },
            };
            WriteXml(Path.Combine(plates, "Standard.xml"), settings);
            File.WriteAllText(Path.Combine(plates, "notes.txt"), "not a plate");

            Assert.Equal(new[] { "Standard" }, StudyModelSettingsHelper.GetBasePlates());
            var d = StudyModelSettingsHelper.GetBasePlateDescription("Standard");
            Assert.Equal(10f, d.UpperPlateSettings.Edge1);
            Assert.True(d.UpperPlateSettings.IsRounded);
            Assert.True(d.LowerPlateSettings.e2Fixed);
            Assert.Null(StudyModelSettingsHelper.GetBasePlateDescription("Missing"));
        }

        private static string RegisterXml(params Vec3[] plane)
        {
            var w = new StringWriter();
            new XmlSerializer(typeof(MovementRegisterInfo)).Serialize(w, new MovementRegisterInfo { Plane = plane.ToList() });
            return w.ToString();
        }

        // J28: the bite-register metadata stored in the mesh data is read back; a plane without three points is invalid.
        [Fact]
        public void MovementRegisterInfoIsReadFromMeshData()
        {
            var tp = new ToothPart();
            JawMovementHelper.StoreMovementRegisterInfo(tp, RegisterXml(Vec3.Zero, Vec3.AxisX, Vec3.AxisY));

            var mri = JawMovementHelper.ExtractMovementRegisterInfo(tp);

            Assert.Equal(Vec3.AxisY, mri.Plane[2]);
            JawMovementHelper.StoreMovementRegisterInfo(tp, RegisterXml(Vec3.Zero, Vec3.AxisX));
            Assert.Null(JawMovementHelper.ExtractMovementRegisterInfo(tp));
        }

        // J28 rule: a valid metadata file of the register library wins over the mesh data.
        [Fact]
        public void MovementRegisterLibraryFileWinsOverMeshData()
        {
            var tp = new ToothPart();
            JawMovementHelper.StoreMovementRegisterInfo(tp, RegisterXml(Vec3.Zero, Vec3.AxisX, Vec3.AxisY));
            JawMovementHelper.StoreMovementRegisterLibName(tp, "Fork1");
            string file = JawMovementHelper.GetMetadataFileName("Fork1");
            Directory.CreateDirectory(Path.GetDirectoryName(file.Replace('\\', Path.DirectorySeparatorChar)));
            WriteXml(file, new MovementRegisterInfo { Plane = new List<Vec3> { Vec3.AxisZ, Vec3.AxisZ, Vec3.AxisZ } });

            Assert.Equal(Vec3.AxisZ, JawMovementHelper.ExtractMovementRegisterInfo(tp).Plane[0]);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        // J15: a plain (unencrypted) .partialInfo is refused by the closed system, even though it is valid XML.
        [Fact]
        public void PartialInfoReaderRefusesAnUnencryptedFile()
        {
            var info = new PartialInfoFileXML.PartialInfo();
            info.PartialFileList.Add(new PartialInfoFileXML.PartialFile { PartType = "PartialFramework_CAD", FileName = "case-partialframework_cad.stl" });
            string file = Path.Combine(_dir, "case.partialInfo");
            using (var w = new StreamWriter(file))
            {
                new XmlSerializer(typeof(PartialInfoFileXML.PartialInfo)).Serialize(w, info);
            }

            Assert.Null(PartialInfoFileReader.LoadExistingConstructionInfo(file, true));
            using (var r = new StreamReader(file))
            {
                var plain = (PartialInfoFileXML.PartialInfo)new XmlSerializer(typeof(PartialInfoFileXML.PartialInfo)).Deserialize(r);
                Assert.Equal("case-partialframework_cad.stl", plain.PartialFileList.Single().FileName);
            }
        }

        // J17: the DICOM folder selection history is saved to the file the settings name.
        [Fact]
        public void DicomSelectionHistoryIsSavedToTheSettingsFile()
        {
            string file = Path.Combine(_dir, "dicomHistory.xml");
            Config.ApplicationSettings.DicomDataSelectionHistoryUserSettingsStorageFileName = file;
            var entries = DicomHelper.DicomDataSelectionHistory.Entries;
            entries.Clear();
            DicomHelper.DicomDataSelectionHistory.CreateOrUpdateEntry(Path.Combine(_dir, "A"), false);
            DicomHelper.DicomDataSelectionHistory.CreateOrUpdateEntry(Path.Combine(_dir, "B"), true);

            DicomHelper.DicomDataSelectionHistory.DicomDataSelectionHistoryXml saved;
            using (var r = File.OpenRead(file))
            {
                saved = (DicomHelper.DicomDataSelectionHistory.DicomDataSelectionHistoryXml)new XmlSerializer(typeof(DicomHelper.DicomDataSelectionHistory.DicomDataSelectionHistoryXml)).Deserialize(r);
            }
            Assert.Equal(new[] { Path.Combine(_dir, "A"), Path.Combine(_dir, "B") }, saved.Entries.Select(e => e.SelectedFolder));
            Assert.False(File.Exists(file + ".tmp"));
        }

        // J17 rule: selecting a known folder again (in any letter case) moves its entry to the end instead of adding one.
        [Fact]
        public void DicomSelectionHistoryMovesAReusedFolderToTheEnd()
        {
            var entries = DicomHelper.DicomDataSelectionHistory.Entries;
            entries.Clear();
            var first = DicomHelper.DicomDataSelectionHistory.CreateOrUpdateEntry(Path.Combine(_dir, "A"), false);
            DicomHelper.DicomDataSelectionHistory.CreateOrUpdateEntry(Path.Combine(_dir, "B"), false);

            var again = DicomHelper.DicomDataSelectionHistory.CreateOrUpdateEntry(Path.Combine(_dir, "A").ToUpperInvariant(), false);

            Assert.Same(first, again);
            Assert.Equal(2, entries.Count);
            Assert.Same(first, entries[1]);
            Assert.Null(DicomHelper.DicomDataSelectionHistory.CreateOrUpdateEntry("", false));
        }

        // J61: tooth segmentation click points stored in a part's mesh data and loaded back along the jaw.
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

            ToothSegmentationInformationMeshDataHandler.LoadData(ToothSegmentationInformationMeshDataHandler.ScanInfoImport, tp, ref read);

            Assert.True(ToothSegmentationInformationMeshDataHandler.HasData(ToothSegmentationInformationMeshDataHandler.ScanInfoImport, tp));
            Assert.Equal(new[] { 14, 21 }, read.Select(i => i.ToothNumber));
            Assert.Equal(new Vec3(1, 2, 3), read[1].Position);
            Assert.False(ToothSegmentationInformationMeshDataHandler.HasData(ToothSegmentationInformationMeshDataHandler.DuplicateDenture, tp));
        }

        // J61: the nesting decision whether a part was already produced.
        [Fact]
        public void NestingKnowsWhetherAPartWasAlreadyProduced()
        {
            string stl = Path.Combine(_dir, "crown.stl");
            File.WriteAllText(stl, "solid");
            var produced = new ToothPart { TriangleCount = 1 };
            produced.SetMeshData_Int("NestingProductionProcessorProduced", 1);
            var changedSince = new ToothPart { TriangleCount = 1 };
            changedSince.SetMeshData_Int("NestingProductionProcessorProduced", -1);
            var queued = new ToothPart { TriangleCount = 1, FileName = stl };
            var unsaved = new ToothPart { TriangleCount = 1, FileName = "uninitialized_string" };

            Assert.True(NestingProductionHelper.WasPartAlreadyProduced(produced));
            Assert.False(NestingProductionHelper.WasPartAlreadyProduced(changedSince));
            Assert.False(NestingProductionHelper.WasPartAlreadyProduced(queued));
            File.WriteAllText(stl + ".inProductionQueue", "");
            Assert.True(NestingProductionHelper.WasPartAlreadyProduced(queued));
            Assert.False(NestingProductionHelper.WasPartAlreadyProduced(unsaved));
            Assert.Null(NestingProductionHelper.WasPartAlreadyProduced(new ToothPart()));
        }

        // J27: intermediate ortho steps stored in the mesh data of the tooth parts and read back.
        [Fact]
        public void OrthoStepsAreStoredInMeshDataAndRestored()
        {
            var tp11 = new ToothPart { PartType = ToothPartType.OrthoToothModel };
            var tp21 = new ToothPart { PartType = ToothPartType.OrthoToothModel };
            var initial = new IntermediateStep();
            initial.AddOrUpdateObjectPosition(tp11, Matrix4.Identity);
            initial.AddOrUpdateObjectPosition(tp21, Matrix4.Identity);
            var moved = new IntermediateStep { Name = "Step 1" };
            moved.AddOrUpdateObjectPosition(tp11, Matrix4.Translation(new Vec3(0.5, 0, 0)));
            moved.AddOrUpdateObjectPosition(tp21, Matrix4.Identity);
            moved.Constraints = new List<ConstraintInfo> { new ConstraintInfo(new List<int> { 11, 21 }, "Torque", 5, new ConstraintBounds(-1, 1), 0.5f) };

            var manager = new DataManager();
            manager.StoreStepsInMeshData(new List<IntermediateStep> { initial, moved });
            var restored = manager.RestoreStepsFromMeshData(new[] { tp11, tp21 });

            Assert.Equal(2, restored.Count);
            Assert.True(restored[0].IsInitialSetup);
            Assert.Equal("Step 1", restored[1].Name);
            Assert.Equal(moved.Guid, restored[1].Guid);
            Assert.True(restored[1][tp11].isAlmostEqual(Matrix4.Translation(new Vec3(0.5, 0, 0))));
            var c = restored[1].Constraints.Single();
            Assert.Equal(new[] { 11, 21 }, c.TeethFdi);
            Assert.Equal("Torque", c.ConstraintName);
            Assert.Equal(1f, c.Bounds.Max);
        }
    }
}
