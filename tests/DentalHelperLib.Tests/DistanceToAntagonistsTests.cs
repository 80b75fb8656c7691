using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;
using DentalData;
using Xunit;

namespace DentalHelperLib.Tests
{
    // The distance-to-antagonist map and the marker drawing. An instance of the map
    // cannot be made under Mono (its constructor's path names WPF's RoutedEventArgs), so these
    // tests go through its static rules: which antagonist parts it measures against, which parts
    // the treatment plan keeps from colouring, the mode classes, and the locks that switch it off.
    [Collection("Host part-type groups")]
    public class DistanceToAntagonistsTests
    {
        private static ToothPart Part(Tooth tooth, ToothPartType type)
        {
            var part = new ToothPart { PartType = type, Tooth = tooth, Visible = true, IsUpper = tooth.IsUpper };
            part.Teeth.Add(tooth);
            tooth.Parts.Add(part);
            return part;
        }

        private static Tooth AddTooth(Jaw jaw, int number, bool? upper)
        {
            var tooth = new Tooth { ToothNumber = number, IsUpper = upper, Jaw = jaw };
            jaw.Teeth.Add(tooth);
            return tooth;
        }

        // The map measures against the jaw's antagonist scan data (as its constructor chooses
        // them): per jaw side, or both; a tooth of unknown side only when both are asked for.
        [Fact]
        public void AntagonistScanDataOfAJaw()
        {
            IDistanceToAntagonists.NonDeformableToothPartTypesInStaticImages = IDistanceToAntagonists._NonDeformableToothPartTypesInStaticImages_For_IntersectionsOnlyAndProximity;
            var jaw = new Jaw();
            var t16 = AddTooth(jaw, 16, true);
            var upperScan = Part(t16, ToothPartType.TPT_PREP_OppositeTeethScanned);
            Part(t16, ToothPartType.TPT_PARTIAL_Preparation);
            var lowerScan = Part(AddTooth(jaw, 46, false), ToothPartType.TPT_MOTION_ProcessedLower);
            var unknownSide = Part(AddTooth(jaw, 0, null), ToothPartType.TPT_MOTION_ProcessedUpper);

            Assert.Equal(new[] { upperScan }, IDistanceToAntagonists.GetAllPossibleAntagonistScanDataParts(jaw, true));
            Assert.Equal(new[] { lowerScan }, IDistanceToAntagonists.GetAllPossibleAntagonistScanDataParts(jaw, false));
            Assert.Equal(new[] { upperScan, lowerScan, unknownSide }, IDistanceToAntagonists.GetAllPossibleAntagonistScanDataParts(jaw));
        }

        // The treatment plan keeps parts from colouring: ortho parts when ortho plans are off,
        // reconstructions when restorations are off, a veneer when only crowns are shown and its
        // tooth has a crown. No plan gives no decision; special modes skip these rules.
        [Fact]
        public void TreatmentPlanExcludesParts()
        {
            var ortho = ToothPartTypeCollection.OrthoPartsForAnOrthoRestorativePlan;
            var veneers = ToothPartTypeCollection.AnyPartTypesThatContain_Veneer;
            var crowns = ToothPartTypeCollection.AnyPartTypesThatContain_Crown;
            try
            {
                ToothPartTypeCollection.OrthoPartsForAnOrthoRestorativePlan = new ToothPartTypeCollection(ToothPartType.OrthoPlan);
                ToothPartTypeCollection.AnyPartTypesThatContain_Veneer = new ToothPartTypeCollection(ToothPartType.VENEER);
                ToothPartTypeCollection.AnyPartTypesThatContain_Crown = new ToothPartTypeCollection(ToothPartType.CROWN);
                var tooth = new Tooth { ToothNumber = 11 };
                var orthoPart = Part(tooth, ToothPartType.OrthoPlan);
                var veneer = Part(tooth, ToothPartType.VENEER);

                Assert.Null(IDistanceToAntagonists.IsPartExcludeDueToTreatmentPlanOptions(null, orthoPart, false));
                var plan = new TreatmentPlanOptions { InteractiveSessionIncludeOrthoPlans = false, InteractiveSessionIncludeVeneer = false, InteractiveSessionIncludeCrown = true };
                Assert.True(IDistanceToAntagonists.IsPartExcludeDueToTreatmentPlanOptions(plan, orthoPart, false));
                Assert.False(IDistanceToAntagonists.IsPartExcludeDueToTreatmentPlanOptions(plan, orthoPart, true));

                Assert.False(IDistanceToAntagonists.IsPartExcludeDueToTreatmentPlanOptions(plan, veneer, false));
                Part(tooth, ToothPartType.CROWN);
                Assert.True(IDistanceToAntagonists.IsPartExcludeDueToTreatmentPlanOptions(plan, veneer, false));
            }
            finally
            {
                ToothPartTypeCollection.OrthoPartsForAnOrthoRestorativePlan = ortho;
                ToothPartTypeCollection.AnyPartTypesThatContain_Veneer = veneers;
                ToothPartTypeCollection.AnyPartTypesThatContain_Crown = crowns;
            }
        }

        // With ortho plans shown and the initial situation hidden, a part that has no single
        // tooth (jaw scan data) is checked like any other and kept.
        [Fact]
        public void TreatmentPlanKeepsAPartWithoutATooth()
        {
            var jawScan = new ToothPart { PartType = ToothPartType.TPT_SCAN_ORIGINAL_Full };
            var plan = new TreatmentPlanOptions { InteractiveSessionIncludeOrthoPlans = true, InteractiveSessionIncludeInitialSituation = false };
            Assert.False(IDistanceToAntagonists.IsPartExcludeDueToTreatmentPlanOptions(plan, jawScan, false));
        }

        // None is no mode; the antagonist and adjacent modes are the plain ones; every other mode
        // is special. Colouring priority is the position in the ordered part-type list.
        [Fact]
        public void ModeClassesAndColouringPriority()
        {
            Assert.Null(IDistanceToAntagonists.VisualizationModeIsDistanceToAntagonistOrDistanceToAdjacent(IDistanceToAntagonistVisualizationMode.None));
            Assert.True(IDistanceToAntagonists.VisualizationModeIsDistanceToAntagonistOrDistanceToAdjacent(IDistanceToAntagonistVisualizationMode.DistanceToAntagonistInLower));
            Assert.False(IDistanceToAntagonists.VisualizationModeIsDistanceToAntagonistOrDistanceToAdjacent(IDistanceToAntagonistVisualizationMode.AngleToAxis));

            var priority = IDistanceToAntagonists.PartsForVisualizationOfVisibleReconstructionsWithTheirOrder;
            Assert.True(priority[ToothPartType.TPT_PARTIAL_Preparation] < priority[ToothPartType.TPT_SCAN_ORIGINAL_Full]);
            Assert.False(priority.ContainsKey(ToothPartType.Bottom));
        }

        // The antagonist and adjacent modes colour a part by range images: the antagonist
        // images first, then the neighbours'. The colouring is queued when a list of pending
        // actions is given; when it runs, the images are recorded with their change numbers.
        // With GPU rendering the collision info waits for the mouse-over; no image, no colouring.
        [Fact]
        public void PartIsColouredByItsAntagonistAndNeighbourImages()
        {
            var part = Part(AddTooth(new Jaw(), 36, false), ToothPartType.CROWN);
            var antagonist = new RangeImageObject(null, 10, 10, 10, 10);
            antagonist.UpdateLastTransformationChangedTimeAndNumber();
            var neighbour = new RangeImageObject(null, 10, 10, 10, 10);
            var info = new IDistanceToAntagonists.ToothPartToDoInfo();
            info.NeighborInfos[1] = new IDistanceToAntagonists.ToothPartToDoInfo.NeighborInfo { Image = neighbour };
            var antagonists = new List<RangeImageObject> { antagonist };

            var pending = new List<System.Action>();
            Assert.True(IDistanceToAntagonists.ColorPartByDistancesToRangeImages(part, info, antagonists, 0, 1, false, pending));
            Assert.Null(info.LastUsedRangeImagesWithChangeNumber);
            Assert.Single(pending).Invoke();
            Assert.Equal(new[] { new KeyValuePair<RangeImageObject, int>(antagonist, 1), new KeyValuePair<RangeImageObject, int>(neighbour, 0) }, info.LastUsedRangeImagesWithChangeNumber);
            Assert.Null(info.DoCollectCParamCollisonInfoPendingAction);

            Assert.True(IDistanceToAntagonists.ColorPartByDistancesToRangeImages(part, info, antagonists, 0, 1, true, null));
            Assert.NotNull(info.DoCollectCParamCollisonInfoPendingAction);
            Assert.False(IDistanceToAntagonists.ColorPartByDistancesToRangeImages(part, new IDistanceToAntagonists.ToothPartToDoInfo(), null, 0, 1, false, null));
        }

        // Disposing a part's to-do info disposes the range images of its neighbours as well.
        [Fact]
        public void ToDoInfoDisposesItsNeighbourImages()
        {
            var image = new RangeImageObject(null, 10, 10, 10, 10);
            var additional = new RangeImageObject(null, 10, 10, 10, 10);
            var info = new IDistanceToAntagonists.ToothPartToDoInfo();
            info.NeighborInfos[0] = new IDistanceToAntagonists.ToothPartToDoInfo.NeighborInfo { Image = image, AdditionalImage = additional };
            info.Dispose();
            Assert.True(image.IsDisposedViewerObject);
            Assert.True(additional.IsDisposedViewerObject);
        }

        // A visualisation lock switches every map off until the last nested lock is released; a
        // second Dispose of one lock releases nothing more.
        [Fact]
        public void VisualizationLocksNest()
        {
            Assert.False(IDistanceToAntagonists.IsGloballyTemporaryDisabled);
            var outer = new JawMovementAndDistanceToAntagonistVisualizationLock(false);
            var inner = new DistanceToAntagonistVisualizationLock(false);
            Assert.True(IDistanceToAntagonists.IsGloballyTemporaryDisabled);

            inner.Dispose();
            inner.Dispose();
            Assert.True(IDistanceToAntagonists.IsGloballyTemporaryDisabled);

            outer.Dispose();
            Assert.False(IDistanceToAntagonists.IsGloballyTemporaryDisabled);
        }

        private class Host : IMarkerDrawingHelper
        {
            public Scene Viewer { get; } = new Scene();
            public MarkerDrawingHelper MarkerDrawingHelper { get; set; }
            public ToothPartTypeCollection ApplicablePartTypes { get; } = new ToothPartTypeCollection(ToothPartType.CROWN);
            public void AddTextArrowTypes() { }
            public void PointWasDrawn() { }
            public void FixPoints() { }
        }

        // Marker drawing as a host joins it: one helper per host, taking the host's part
        // types; it has no fixed points before the user marks any; Destroy drops it.
        [Fact]
        public void MarkerDrawingHelperPerHost()
        {
            var host = new Host();
            var helper = MarkerDrawingHelper.GetInstance(host);
            Assert.Same(helper, MarkerDrawingHelper.GetInstance(host));
            Assert.Same(host.ApplicablePartTypes, helper.ApplicablePartTypes);

            helper.AddTextArrowType(new ViewerObject { ViewerObjectID = 7 }, new LineSegment(new Vec3(0, 0, 0), new Vec3(1, 0, 0)), null, "d=", MarkerDrawingHelper.ArrowTextPosition.Middle);
            Assert.Empty(helper.GetFixedPoints());

            MarkerDrawingHelper.Destroy(host);
            Assert.Null(host.MarkerDrawingHelper);
            Assert.NotSame(helper, MarkerDrawingHelper.GetInstance(null));
        }
    }
}
