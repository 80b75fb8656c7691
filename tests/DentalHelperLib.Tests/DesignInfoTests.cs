/*
 * One test checks DesignInfo.ExtractToothModels for each jaw choice against a jaw built with three
 * teeth. It changes the static list of tooth-model part types first and puts the saved list back
 * in finally, so other tests see the usual list.
 */
using DentalBaseDotNet;
using DentalData;
using DesignInfoFileXML;
using Xunit;

namespace DentalHelperLib.Tests
{
    public class DesignInfoTests
    {
        // The tooth models of the chosen jaw side go into the design info; virtually extracted teeth, the other side and other jaw types do not.
        [Fact]
        public void ToothModelsOfTheChosenJawAreExtracted()
        {
            // The list is static and shared across tests, so it is saved here for the restore in
            // finally.
            var saved = ToothPartTypeCollection.ToothModelToothPartTypes;
            // During the test only OrthoToothModel counts as a tooth model, so every part created
            // below qualifies by its type.
            ToothPartTypeCollection.ToothModelToothPartTypes = new ToothPartTypeCollection { ToothPartType.OrthoToothModel };
            try
            {
                var jaw = new Jaw();
                var model = new ToothPart(ToothPartType.OrthoToothModel, null) { FileName = "tooth36.stl", MatrixToWorld = Matrix4.Identity };
                model.SetMeshData_String("ToothModelFileName", "tooth36.stl");
                var lower = jaw.GetOrCreateByNumber(36);
                lower.IsUpper = false;
                lower.AddPart(model);
                // Tooth 35 is also lower, but its only part is virtually extracted, so the lower
                // result has one model and not two.
                var extracted = new ToothPart(ToothPartType.OrthoToothModel, null) { IsVirtuallyExtracted = true };
                var other = jaw.GetOrCreateByNumber(35);
                other.IsUpper = false;
                other.AddPart(extracted);
                var upper = jaw.GetOrCreateByNumber(16);
                upper.IsUpper = true;
                upper.AddPart(new ToothPart(ToothPartType.OrthoToothModel, null));

                var info = new DesignInfo();
                // Asking for both jaws at once returns false.
                Assert.False(info.ExtractToothModels(jaw, Matrix4.Identity, JawType.BOTH));
                Assert.True(info.ExtractToothModels(jaw, Matrix4.Identity, JawType.Lower));
                Assert.Single(info.PlacedToothModels);
                Assert.Equal(36, info.PlacedToothModels[0].ToothLibraryToothNumberFDI);
                // A fresh DesignInfo keeps the upper result apart from the lower model already
                // placed in info.
                var upperInfo = new DesignInfo();
                Assert.True(upperInfo.ExtractToothModels(jaw, Matrix4.Identity, JawType.Upper));
                // Tooth 16's part has no file name or matrix and is still placed, numbered 16.
                Assert.Equal(16, Assert.Single(upperInfo.PlacedToothModels).ToothLibraryToothNumberFDI);
            }
            finally
            {
                ToothPartTypeCollection.ToothModelToothPartTypes = saved;
            }
        }
    }
}
