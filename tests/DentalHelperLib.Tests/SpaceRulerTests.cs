using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;
using Xunit;

namespace DentalHelperLib.Tests
{
    // The space ruler: which part types a thickness measurement is taken to, and what it
    // returns on the stand-in meshes (which find no nearest point).
    [Collection("Host part-type groups")]
    public class SpaceRulerTests
    {
        private static ToothPart Part(Tooth tooth, ToothPartType type)
        {
            var part = new ToothPart { PartType = type, Tooth = tooth, Visible = true };
            part.Teeth.Add(tooth);
            tooth.Parts.Add(part);
            return part;
        }

        // The host's part-type groups are empty stand-ins; each test sets those it needs.
        private static void WithGroups(System.Action test)
        {
            var bottoms = ToothPartTypeCollection.Bottoms;
            var merged = ToothPartTypeCollection.MergedParts;
            var special = ToothPartTypeCollection.SpaceRulerThicknessSpecialCalculationParts;
            try
            {
                ToothPartTypeCollection.Bottoms = new ToothPartTypeCollection(ToothPartType.Preparation, ToothPartType.ToothAbutment);
                ToothPartTypeCollection.MergedParts = new ToothPartTypeCollection(ToothPartType.SolidPonticOpposingCrownModel, ToothPartType.MergingMatWaxup);
                ToothPartTypeCollection.SpaceRulerThicknessSpecialCalculationParts = new ToothPartTypeCollection();
                test();
            }
            finally
            {
                ToothPartTypeCollection.Bottoms = bottoms;
                ToothPartTypeCollection.MergedParts = merged;
                ToothPartTypeCollection.SpaceRulerThicknessSpecialCalculationParts = special;
            }
        }

        // A click on a crown measures to the bottoms of its tooth: the stand-in mesh finds no
        // point, so the tooth's highest-priority bottom part is returned without a location.
        [Fact]
        public void ThicknessGoesToTheHighestBottomOfTheTooth()
        {
            WithGroups(() =>
            {
                var tooth = new Tooth { ToothNumber = 36 };
                tooth.PartPriorities = new ToothPartTypeCollection(ToothPartType.ToothAbutment, ToothPartType.Preparation);
                var crown = Part(tooth, ToothPartType.CROWN);
                Part(tooth, ToothPartType.Preparation);
                var abutment = Part(tooth, ToothPartType.ToothAbutment);
                ToothPart proxy = null;

                var result = SpaceRulerHelper.DetermineThicknessInput(new ObjectPartInfo(crown), ref proxy);

                var target = Assert.Single(result);
                Assert.Same(abutment, target.ViewerObject);
                Assert.Null(proxy);
            });
        }

        // No start, or a start that is not on a tooth part, gives null; a root with no bottom
        // falls back to the gingiva, and without one the list is empty.
        [Fact]
        public void ThicknessInputErrorPathsAndRootFallback()
        {
            WithGroups(() =>
            {
                ToothPart proxy = null;
                Assert.Null(SpaceRulerHelper.DetermineThicknessInput(null, ref proxy));
                Assert.Null(SpaceRulerHelper.DetermineThicknessInput(new ObjectPartInfo(new ViewerObject()), ref proxy));

                var tooth = new Tooth { ToothNumber = 11 };
                var root = Part(tooth, ToothPartType.ToothRootModel);
                Assert.Empty(SpaceRulerHelper.DetermineThicknessInput(new ObjectPartInfo(root), ref proxy));

                var gingiva = Part(tooth, ToothPartType.CutAwayGingiva);
                Assert.Same(gingiva, Assert.Single(SpaceRulerHelper.DetermineThicknessInput(new ObjectPartInfo(root), ref proxy)).ViewerObject);
            });
        }

        // The space ruler's thickness also maps merged parts: an attachment holding measures to
        // the complete tooth model, not to the bottoms.
        [Fact]
        public void MergedPartThicknessGoesToItsMappedTarget()
        {
            WithGroups(() =>
            {
                ToothPartTypeCollection.MergedParts.Add(ToothPartType.CutAwayAttachmentHolding);
                var tooth = new Tooth { ToothNumber = 36 };
                var holding = Part(tooth, ToothPartType.CutAwayAttachmentHolding);
                Part(tooth, ToothPartType.Preparation);
                var complete = Part(tooth, ToothPartType.ToothCompleteModel);
                ToothPart proxy = null;

                var target = Assert.Single(SpaceRulerHelper.DetermineThicknessInput(new ObjectPartInfo(holding), ref proxy));
                Assert.Same(complete, target.ViewerObject);
            });
        }

        // Distance to antagonist: merged parts map to their own targets (an unlisted merged type
        // to the bottoms); other parts use the bottoms without the brim models; no part, none.
        [Fact]
        public void DistanceToAntagonistTargetTypes()
        {
            WithGroups(() =>
            {
                var tooth = new Tooth();
                Assert.Empty(SpaceRulerHelper.GetAccordingTestPartTypeCollectionForDistanseToAntagonist(null));
                Assert.Equal(new[] { ToothPartType.OpposingToothFullAnatomyModelMergedWithCutAway },
                    SpaceRulerHelper.GetAccordingTestPartTypeCollectionForDistanseToAntagonist(Part(tooth, ToothPartType.SolidPonticOpposingCrownModel)).ToArray());
                Assert.Same(ToothPartTypeCollection.Bottoms,
                    SpaceRulerHelper.GetAccordingTestPartTypeCollectionForDistanseToAntagonist(Part(tooth, ToothPartType.MergingMatWaxup)));

                ToothPartTypeCollection.Bottoms.Add(ToothPartType.NaturalDentitionBrimModel);
                Assert.Equal(new[] { ToothPartType.Preparation, ToothPartType.ToothAbutment },
                    SpaceRulerHelper.GetAccordingTestPartTypeCollectionForDistanseToAntagonist(Part(tooth, ToothPartType.CROWN)).ToArray());
            });
        }

        // Merged-part sources only, unless the targets hold the registered cut-away or the
        // complete tooth model.
        [Fact]
        public void SearchInMergedPartSourceOnlyUnlessFullTargets()
        {
            Assert.True(SpaceRulerHelper.SearchInMergedPartSourceOnly(new ToothPartTypeCollection()));
            Assert.False(SpaceRulerHelper.SearchInMergedPartSourceOnly(new ToothPartTypeCollection(ToothPartType.CutAwayAntagonistRegistered)));
            Assert.False(SpaceRulerHelper.SearchInMergedPartSourceOnly(new ToothPartTypeCollection(ToothPartType.Bottom, ToothPartType.ToothCompleteModel)));
        }

        // A measurement is only layered as far as its values are set: no start, nothing; an
        // angle without a distance is dropped.
        [Fact]
        public void MeasurementInformationLayers()
        {
            var info = new SpaceRulerInformation();
            Assert.Null(info.GetMeasurementInformation());

            info.Start = new Vec3(0, 0, 0);
            info.AngleCenter = new Vec3(1, 0, 0);
            info.Angle = 90;
            Assert.IsType<BaseMeasurementInformation>(info.GetMeasurementInformation());

            info.End = new Vec3(0, 2, 0);
            info.Distance = 2;
            var angle = Assert.IsType<AngleMeasurementInformation>(info.GetMeasurementInformation());
            var distance = Assert.IsType<DistanceMeasurementInformation>(angle.Inner);
            Assert.Equal(2, distance.Distance);
        }
    }
}
