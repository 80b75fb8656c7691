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
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "p4_" + Guid.NewGuid().ToString("N"));

        public Part4_DataFilesTests()
        {
            Directory.CreateDirectory(_dir);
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
