/*
 * Tests the implant planning visualization presets. It covers the default set of main-window
 * buttons, how the constructor settles the main viewer and the focus, which focus changes a preset
 * refuses and how changing the arrangement reshapes the opened views. It also checks the direction
 * lines drawn for a planning implant. The tests set the inspection-mode setting and the static
 * planning jaw, and put both back afterwards.
 */
using System;
using DentalBaseDotNet;
using DentalData.ImplantPlanning;
using DentalHelperLib;
using Xunit;

namespace DentalHelperLib.Tests
{
    /// <summary>
    /// The view-layout presets. The paths that read
    /// ImplantPlanningHelper.CurrentImplantPlanningVisualizationPreset (every arrangement change, an
    /// accepted focus change) and the jaw-ridge spline controller (which holds an
    /// ImplantPlanningView) need WPF and are not run here.
    /// </summary>
    public class ImplantPlanningViewTests : IDisposable
    {
        /// <summary>
        /// Captured for each test instance, so Dispose can restore the static setting.
        /// </summary>
        private readonly bool _inspection = ApplicationSettingsProviderImplantPlanning.Instance.StartImplantPlanningInInspectionMode;

        public void Dispose()
        {
            ApplicationSettingsProviderImplantPlanning.Instance.StartImplantPlanningInInspectionMode = _inspection;
        }

        [Fact]
        public void MainWindowButtons_OfferFourPresets_StandardCADSecond()
        {
            // Inspection mode is switched off before the button set is read, so the normal default
            // set is the one checked.
            ApplicationSettingsProviderImplantPlanning.Instance.StartImplantPlanningInInspectionMode = false;

            var buttons = ImplantPlanningVisualizationPresetSet.DefaultMainWindowPresetButtonsSet4;

            Assert.Equal(4, buttons.Count);
            // Compared with == rather than Assert.Equal; the second button is StandardCAD, a
            // single-view layout with the main viewer open.
            Assert.True(buttons[1] == ImplantPlanningVisualizationPreset.StandardCAD);
            Assert.Equal(ImplantPlanningViewArrangement.Singular, buttons[1].Arrangement);
            Assert.True(buttons[1].IsMainViewerOpened);
        }

        [Fact]
        public void Constructor_SingularWithOneView_ClosesMainViewer_FocusNotOpenedFallsBack()
        {
            var preset = new ImplantPlanningVisualizationPreset(
                new ImplantPlanningViewTypeCollection(new[] { ImplantPlanningViewType.Top }),
                ImplantPlanningViewArrangement.Singular, ImplantPlanningViewType.Top, null, true);

            // A Singular layout whose one view is Top closes the main viewer and keeps Top as the
            // focus.
            Assert.False(preset.IsMainViewerOpened);
            Assert.Equal(ImplantPlanningViewType.Top, preset.ViewToSetFocusOn);

            var focused = new ImplantPlanningVisualizationPreset(
                new ImplantPlanningViewTypeCollection(new[] { ImplantPlanningViewType.Front }),
                ImplantPlanningViewArrangement.Focused, ImplantPlanningViewType.Top, null, true);
            // Top is not among the opened views (only Front is), so the focus falls back to the
            // main viewer.
            Assert.Equal(ImplantPlanningViewType.MainViewer, focused.ViewToSetFocusOn);
        }

        [Fact]
        public void FocusChange_IsRefusedInPartitioned_AndPanoramaRefusedInPanoramaBelow()
        {
            var partitioned = ImplantPlanningVisualizationPreset.JawBoneSegmentationPreset;
            // The partitioned segmentation preset refuses the change, and the main viewer keeps
            // the focus.
            partitioned.ViewToSetFocusOn = ImplantPlanningViewType.Top;
            Assert.Equal(ImplantPlanningViewType.MainViewer, partitioned.ViewToSetFocusOn);

            var below = ImplantPlanningVisualizationPreset.JawRidgeDefinitionProcessorPanoramaBelowWithCurveCutAndTangent;
            // With the panorama below, the panorama cannot take the focus, and Top stays focused.
            below.ViewToSetFocusOn = ImplantPlanningViewType.Panorama;
            Assert.Equal(ImplantPlanningViewType.Top, below.ViewToSetFocusOn);
        }

        // An arrangement change keeps the layout consistent: PanoramaBelow moves the focus off the panorama
        // and adds it when a jaw-ridge spline exists; Singular keeps only the focused view.
        [Fact]
        public void ArrangementChangeKeepsTheLayoutConsistent()
        {
            var savedJaw = ImplantPlanningHelper.Jaw;
            // A planning jaw with a jaw-ridge spline is set on the static helper and restored in
            // the finally block.
            ImplantPlanningHelper.Jaw = new DentalData.Jaw { ImplantPlanningData = new DentalConfig.ImplantPlanningData { JawRidgeSplineCurveAvailable = true } };
            try
            {
                var below = new ImplantPlanningVisualizationPreset(
                    new ImplantPlanningViewTypeCollection(new[] { ImplantPlanningViewType.Top, ImplantPlanningViewType.Panorama }),
                    ImplantPlanningViewArrangement.Focused, ImplantPlanningViewType.Panorama, null, true);
                below.Arrangement = ImplantPlanningViewArrangement.PanoramaBelow;
                // The focus on Panorama moves to Top once Panorama sits below.
                Assert.Equal(ImplantPlanningViewType.Top, below.ViewToSetFocusOn);

                var added = new ImplantPlanningVisualizationPreset(
                    new ImplantPlanningViewTypeCollection(new[] { ImplantPlanningViewType.Top }),
                    ImplantPlanningViewArrangement.Focused, ImplantPlanningViewType.Top, null, true);
                added.Arrangement = ImplantPlanningViewArrangement.PanoramaBelow;
                // Only Top was open; the switch adds Panorama because the jaw has a spline.
                Assert.Contains(ImplantPlanningViewType.Panorama, added.OpenedViews);

                var singular = new ImplantPlanningVisualizationPreset(
                    new ImplantPlanningViewTypeCollection(new[] { ImplantPlanningViewType.Top, ImplantPlanningViewType.Front }),
                    ImplantPlanningViewArrangement.Focused, ImplantPlanningViewType.Front, null, true);
                singular.Arrangement = ImplantPlanningViewArrangement.Singular;
                Assert.False(singular.IsMainViewerOpened);
                // From Top and Front with Front focused, Singular leaves only Front and closes the
                // main viewer.
                Assert.Equal(ImplantPlanningViewType.Front, Assert.Single(singular.OpenedViews));
            }
            finally
            {
                ImplantPlanningHelper.Jaw = savedJaw;
            }
        }

        // The views draw the implant's axis from its apical centre over its length; on request also the
        // secondary connection's occlusal axis and the rotation marker from the implant's planning config.
        [Fact]
        public void ImplantDirections_AxisAndOnRequestConnectionAndMarker()
        {
            var tooth = new DentalData.Tooth(36);
            var implant = new PlanningImplant { ApicalCenterPoint = new Vec3(1, 0, 0), AxisUp = new Vec3(0, 0, 2), LengthCalculated = 10, DiameterCalculated = 4, MatrixToWorld = Matrix4.Translation(new Vec3(1, 0, 0)) };
            tooth.AddPart(implant);
            tooth.ImplantConfigs.ImplantForImplantPlanningConfig = new DentalData.ImplantConfig
            {
                SelectedMatrixToSecondaryConnection = Matrix4.Identity,
                SelectedSecondaryConnectionReferencePoint = new Vec3(0, 0, 10),
                SelectedSecondaryConnectionAxisOcclusal = new Vec3(0, 3, 0),
                SelectedAxisAsymmetric = new Vec3(2, 0, 0)
            };

            // Without the two flags, only the axis line comes back.
            ImplantDirection axis = Assert.Single(ImplantPlanningHelper.GetImplantDirectionsForImplant(implant, false, false));
            var all = ImplantPlanningHelper.GetImplantDirectionsForImplant(implant, true, true);

            Assert.Equal(new Vec3(1, 0, 0), axis.Start);
            // The axis runs from the apical centre (1,0,0) along the unit of AxisUp (0,0,2) for
            // the length 10, ending at (1,0,10).
            Assert.Equal(new Vec3(1, 0, 10), axis.End);
            Assert.Equal(3, all.Count);
            // The connection start equals the reference point (0,0,10) plus the implant's
            // translation (1,0,0). Its end lies 10 along the unit occlusal axis (0,1,0), and the
            // marker end lies 4 along the unit asymmetric axis (1,0,0) from (1,0,10).
            Assert.Equal(new Vec3(1, 0, 10), all[1].Start);
            Assert.Equal(new Vec3(1, 10, 10), all[1].End);
            Assert.Equal(new Vec3(5, 0, 10), all[2].End);
        }
    }
}
