using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DentalBaseDotNet;
using DentalServices;
using DentalConfigControl;
using DentalData;

using System.Diagnostics;
using DentalConfig;

namespace DentalHelperLib
{
    public partial class IDistanceToAntagonists : IDisposable
    {
        /// <summary>
        /// Recolours one part of the to-do list: a disposed part, or a hidden one when only
        /// visible parts are asked for, is left as it is (false). Otherwise the part's pending flag
        /// is cleared, its change numbers are recorded, and the colouring runs now or, when a list
        /// of pending actions is given, is added to it.
        /// </summary>
        private bool updateFalseColorsForPart(ToothPart part, ToothPartToDoInfo toDoInfo, bool onlyVisible, bool forceRedraw, List<Action> pendingActions)
        {
            if (part == null || toDoInfo == null || part.IsDisposedViewerObject)
                return false;
            if (onlyVisible && !part.Visible)
                return false;
            toDoInfo.UpdateColorsPendingFlag = false;
            toDoInfo.ViewerObjectChangeNumbers = part.ViewerObjectChangeNumbers;
            if (pendingActions != null)
            {
                pendingActions.Add(() => updateFalseColorsOfDesignedLayers(part, onlyVisible, forceRedraw, false));
                return true;
            }
            return updateFalseColorsOfDesignedLayers(part, onlyVisible, forceRedraw, false);
        }

        /// <summary>
        /// generic function that handles all visualizations
        /// </summary>
        private bool updateFalseColorsOfDesignedLayers(ToothPart part, bool onlyVisible, bool forceRedraw, bool promiseThat1DTextureWasAlreadyCreated)
        {
            // Returns false, with nothing changed, when the part is null or when either object
            // list is null or empty; true means the pass ran, even if no colours were drawn.
            if (part == null)
                return false;
            List<ViewerObject> toObjs = null;
            List<ViewerObject> vObjs = null;
            GetObjectsForVisualization(part, out toObjs, out vObjs);
            if (toObjs == null || vObjs == null)
                return false;
            if (toObjs.Count == 0 || vObjs.Count == 0 )
                return false;
            // The signed distance mode is worked out once from the mode and the part; most
            // branches below pass it on, while the step, cliff and thickness branches use fixed
            // modes instead.
            int signedDistanceMode = GetSignedDistanceMode(Mode, part);

            bool _debugIt7 = DentalData.Config.ApplicationSettings.DistanceToAntagonistDebugMode;
            Stopwatch sw = null;
            if (_debugIt7)
            {
                sw = new Stopwatch();
                sw.Start();
            }
            // Set before any drawing is tried, so it stays true even when no branch colours the
            // part.
            _HasVisualizations = true;
            bool visualized = false;
            if (this.Mode == IDistanceToAntagonistVisualizationMode.AngleToAxis)
            {
                visualized = true;
                toObjs.ForEach(v =>
                {
                    // The current texture mode of each target is saved before texture slot 2 is
                    // overwritten, so the display can be restored later.
                    _textureModeBackup.AddIfNeeded(v);
                });
                // Angles need no reference objects, so this branch runs even though distance modes
                // compare against vObjs.
                ViewerObject.VisualizeAnglesToAxisWithFalseColorsInTexture(
                    toObjs,
                    UserNormal,
                    2,
                    MinValue,
                    MaxValue,
                    DentalData.Config.ApplicationSettings.SpaceRulerSurfaceAngleMaxEdges,
                    DentalData.Config.ApplicationSettings.SpaceRulerSurfaceAngleNormalRadius,
                    true,
                    VisualizeAnglesToAxisWithFalseColorsInTextureAccordingToRightAngle,
                    promiseThat1DTextureWasAlreadyCreated);
            }
            else if (vObjs.Count > 0)
            {
                toObjs.ForEach(v =>
                {
                    _textureModeBackup.AddIfNeeded(v);
                });

                if (this.Mode == IDistanceToAntagonistVisualizationMode.SpaceToJawToBarRestorationDeliveryDirection)
                {
                    if (BarDistanceToAnatomicVisualizeTo.Contains(part.PartType))
                    {
                        if (this.ModeUsesSignedDistance)
                        {
                            // For bar targets in the signed case the scale runs from zero to
                            // MaxValue and MinValue is ignored.
                            ViewerObject.VisualizeDistancesWithFalseColorsInTexture(toObjs, vObjs, 2, MaxValue, 0, 0, false, signedDistanceMode, 0, double.NaN, double.NaN, promiseThat1DTextureWasAlreadyCreated, false);
                            visualized = true;
                        }
                        else
                        {
                            // The usual scale spans MaxValue - MinValue, offset by MinValue; for
                            // example Min 0.2 and Max 1.0 gives a span of 0.8 starting at 0.2.
                            ViewerObject.VisualizeDistancesWithFalseColorsInTexture(toObjs, vObjs, 2, MaxValue - MinValue, 0, MinValue, true, signedDistanceMode, 0, double.NaN, double.NaN, promiseThat1DTextureWasAlreadyCreated);
                            visualized = true;
                        }
                    }
                    else
                    {
                        if (this.ModeUsesSignedDistance)
                        {
                            ViewerObject.VisualizeDistancesWithFalseColorsInTexture(toObjs, vObjs, 2, MaxValue - MinValue, 0, MinValue, true, signedDistanceMode, 0, double.NaN, double.NaN, promiseThat1DTextureWasAlreadyCreated);
                            visualized = true;
                        }
                        else
                        {
                            ViewerObject.VisualizeDistancesWithFalseColorsInTexture(toObjs, vObjs, 2, MaxValue - MinValue, 0, MinValue, true, signedDistanceMode, 0, double.NaN, double.NaN, promiseThat1DTextureWasAlreadyCreated);
                            visualized = true;
                        }
                    }
                }
                else if (this.Mode == IDistanceToAntagonistVisualizationMode.SpaceDistanceToAbutment)
                {
                    // Only part types in the abutment from or to sets get colours; any other part
                    // falls through with visualized false and its false colours removed below.
                    if (DistanceToAbutmentVisualizeFrom.Contains(part.PartType) || DistanceToAbutmentVisualizeTo.Contains(
                            part.PartType))
                    {
                        ViewerObject.VisualizeDistancesWithFalseColorsInTexture(toObjs, vObjs, 2, MaxValue - MinValue, 0, MinValue, true, signedDistanceMode, double.NaN, double.NaN, double.NaN, promiseThat1DTextureWasAlreadyCreated);
                        visualized = true;
                    }
                }
                else if (this.Mode == IDistanceToAntagonistVisualizationMode.SpaceSurfaceSurfaceToJaw)
                {
                    if (ModeUsesSignedDistance)
                    {
                        // The signed surface case keeps the scale from zero and passes MinValue
                        // and MaxValue as extra limits.
                        ViewerObject.VisualizeDistancesWithFalseColorsInTexture(toObjs, vObjs, 2, MaxValue, 0, 0, true, signedDistanceMode, MinValue, MinValue, MaxValue, promiseThat1DTextureWasAlreadyCreated, this.Inverted);
                        visualized = true;
                    }
                    else
                    {
                        ViewerObject.VisualizeDistancesWithFalseColorsInTexture(toObjs, vObjs, 2, MaxValue - MinValue, 0, MinValue, true, signedDistanceMode, double.NaN, double.NaN, double.NaN, promiseThat1DTextureWasAlreadyCreated, this.Inverted);
                        visualized = true;
                    }
                }
                else if (this.Mode == IDistanceToAntagonistVisualizationMode.ClearanceSegmentAutoLimited)
                {
                    if (ModeUsesSignedDistance)
                    {
                        ViewerObject.VisualizeDistancesWithFalseColorsInTexture(toObjs, vObjs, 2, MaxValue - MinValue, 0, MinValue, true, signedDistanceMode, 0, double.NaN, double.NaN, promiseThat1DTextureWasAlreadyCreated);
                        visualized = true;
                    }
                    else
                    {
                        ViewerObject.VisualizeDistancesWithFalseColorsInTexture(toObjs, vObjs, 2, MaxValue - MinValue, 0, MinValue, true, signedDistanceMode, 0, double.NaN, double.NaN, promiseThat1DTextureWasAlreadyCreated);
                        visualized = true;
                    }
                }
                else if (this.Mode == IDistanceToAntagonistVisualizationMode.StepDistanceToCliffEdge ||
                    this.Mode == IDistanceToAntagonistVisualizationMode.StepDistanceWidthOfCliff)
                {
                    // Zero is the fallback cliff distance when neither the ortho data nor the
                    // tooth gives a positive value, so a missing or negative width never shifts
                    // the colour scale.
                    double cliffDistance = 0.0;
                    var tooth = part.Tooth;
                    if (part.PartType == ToothPartType.StepFullRest || part.PartType == ToothPartType.ToothAbutment || part.PartType == ToothPartType.ToothAbutmentPrep || ToothPartTypeCollection.MapVirtualPreparationToCutAwayPart.Values.Contains(part.PartType))
                    {
                        // Only the first reference object is checked; if it is an ortho-reduced
                        // part or a virtual preparation, the fixed mode -102 is used and no cliff
                        // distance is looked up.
                        ToothPart preparation = vObjs[0] as ToothPart;
                        if ((preparation != null) && (((ToothPartTypeCollection.OrthoReducedParts).Contains(preparation.PartType)) || (ToothPartTypeCollection.VirtualPreparations).Contains(preparation.PartType)))
                        {
                            ViewerObject.VisualizeDistancesWithFalseColorsInTexture(toObjs, vObjs, 2, MaxValue, cliffDistance, MinValue, true, -102, 0, MinValue, MaxValue, promiseThat1DTextureWasAlreadyCreated, Inverted);
                        }
                        else
                        {
                            cliffDistance = Ortho.DataManager.GetOrthoReducedToothTargetRestorativePartRequiredDistance(tooth, part);
                            // The crown cliff distance is a fallback only for the width-of-cliff
                            // mode, and never for a full rest step.
                            if (double.IsNaN(cliffDistance) && this.Mode == IDistanceToAntagonistVisualizationMode.StepDistanceWidthOfCliff && part.PartType != ToothPartType.StepFullRest)
                            {
                                cliffDistance = tooth.GetConstructionParam(ConstructionParam.CrownCliffDistance);
                            }
                            if (double.IsNaN(cliffDistance) || cliffDistance <= 0)
                                cliffDistance = 0;
                            ViewerObject.VisualizeDistancesWithFalseColorsInTexture(toObjs, vObjs, 2, MaxValue, cliffDistance, MinValue, true, -103, 0, MinValue, MaxValue, promiseThat1DTextureWasAlreadyCreated, Inverted);
                        }
                        visualized = true;
                    }
                    else if ((ToothPartTypeCollection.OrthoReducedParts).Contains(part.PartType) ||
                        (ToothPartTypeCollection.VirtualPreparations).Contains(part.PartType))
                    {
                        // Reduced parts and virtual preparations take the negated maximum as their
                        // limits; the unsigned flag here differs from the other branches.
                        ViewerObject.VisualizeDistancesWithFalseColorsInTexture(toObjs, vObjs, 2, MaxValue - MinValue, 0, MinValue, false,
                            signedDistanceMode, -MaxValue, -MaxValue, MinValue, promiseThat1DTextureWasAlreadyCreated, Inverted);
                        visualized = true;
                    }
                }
                else if (this.Mode == IDistanceToAntagonistVisualizationMode.SpaceSurfaceThickness)
                {
                    // Reversed thickness colours need both the application setting and Inverted;
                    // otherwise the default colour order is used.
                    if (DentalData.Config.ApplicationSettings.DistanceToAntagonistVisualizeThicknessAllowReverseColors && this.Inverted)
                    {
                        ViewerObject.VisualizeDistancesWithFalseColorsInTexture(toObjs, vObjs, 2, MaxValue - MinValue, 0, MinValue, true, -300, double.NaN, double.NaN, double.NaN, promiseThat1DTextureWasAlreadyCreated, Inverted);
                    }
                    else
                    {
                        ViewerObject.VisualizeDistancesWithFalseColorsInTexture(toObjs, vObjs, 2, MaxValue - MinValue, 0, MinValue, true, -300, double.NaN, double.NaN, double.NaN, promiseThat1DTextureWasAlreadyCreated);
                    }
                    visualized = true;
                }
                else
                {
                    ViewerObject.VisualizeDistancesWithFalseColorsInTexture(toObjs, vObjs, 2, MaxValue - MinValue, 0, MinValue, true, signedDistanceMode, double.NaN, double.NaN, double.NaN, promiseThat1DTextureWasAlreadyCreated);
                    visualized = true;
                }
            }
            // The stopwatch exists only in debug mode, and the trace below reads it under the same
            // flag, so it is never null there.
            if (sw != null)
            {
                sw.Stop();
            }
            if (_debugIt7)
            {
                // The per-run counter is raised with Interlocked, so concurrent passes still get
                // distinct numbers in the trace.
                var numInRun = Interlocked.Increment(ref _updateFalseColorsOfDesignedLayers_count_per_run);
                string runInfo = "{RunNum="
                    + _updateFalseColorsActuallyWorkDoneCount
                    + ", NumInRun=" + numInRun
                    + ", jawUpdateToDo = " + _jawUpdateToDo
                    + ", ToDo=" + m_ToDo
                    + ", m_ToDoDone=" + m_ToDoDone
                    + "}";
                Trace.WriteLine("VisualizeSpecialDistance(Run=" + runInfo
                    + ", Mode = " + this.Mode
                    + ", AnythingVisualized=" + visualized
                    + ", On ={" + String.Join(";", toObjs.Select(p => p.Name)) + "}"
                    + ", ToThisObjects={" + String.Join(";", vObjs.Select(p => p.Name)) + "}"
                    + ", SignedDistanceMode=" + signedDistanceMode
                    + " ,EllapsedTime = " + sw.ElapsedMilliseconds + "ms)");
            }
            if (visualized)
            {
                foreach (var viewerObject in toObjs)
                {
                    // Texture slot 2 is the one filled by every visualize call above; switching
                    // the material mode shows it, and the custom area is copied into the second
                    // user area.
                    viewerObject.SetTextureMaterialMode(2, TextureMaterialMode.VisualizeDistanceToAntagonistsMode);
                    var diffTexture = viewerObject.GetTexture(2);
                    if (diffTexture != null)
                        diffTexture.CustomUserArea2 = diffTexture.CustomUserArea;
                }
            }
            else
            {
                // When no branch drew anything, old false colours are removed so that stale values
                // are not left on screen.
                foreach (var viewerObject in toObjs)
                {
                    DestroyFalseColorDisplayForPart(viewerObject, false);
                }
            }

            // Redraw is forced only when asked, so callers updating many parts can draw once at
            // the end.
            if (forceRedraw)
                this.Scene.EnforceDrawNow();
            return true;
        }
    }
}
