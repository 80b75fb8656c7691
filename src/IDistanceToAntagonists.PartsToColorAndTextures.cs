/*
 * Chooses which tooth parts of the jaw get a false-color distance texture, builds or reuses those
 * textures, and keeps them current as parts, antagonists and settings change. FindPartsToColor
 * selects the parts per tooth, by the current Mode and the treatment plan options, and
 * updateTexture registers each one in m_ToothPartsToDo, gives it a texture and subscribes to its
 * mesh and render-effect events. Mesh changes on antagonist scan data and visibility changes are
 * coalesced through timers, which restart on every event, before marking jaws or parts as changed.
 * removeObject undoes what updateTexture set up, restoring the saved texture mode and disposing
 * the part's to-do entry. m_ToothPartsToDo and _additionalPartsToRespectOnMeshChanging are shared
 * with other threads and are read or changed only under their own locks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using DentalBaseDotNet;
using DentalConfig;
using DentalConfigControl;
using DentalData;
using DentalServices;
using DentalHelperLib;
using DentalProcessors.Models.Interface;
using System.IO;
using System.Xml.Linq;

using DentalHelperLib.Ortho;

namespace DentalHelperLib
{
	public partial class IDistanceToAntagonists : IDisposable
	{

        /// <summary>
        /// Decides whether a visibility change of tp calls for a redraw. Without a jaw, for a null
        /// or disposed part, or for a type in AlwaysIgnoreParts the answer is false. Types in the
        /// ordered reconstruction map or in _additionalParts are always relevant. Otherwise each
        /// Mode block below returns true only for its own type sets, and any part that no block
        /// accepts falls through to false. AlwaysIgnoreParts is tested first, so an ignored type
        /// never triggers an update even if it also appears in the reconstruction map.
        /// </summary>
        bool IsVisualizationUpdateNecessaryOnVisibilityChanged(ToothPart tp)
        {
            if (m_Jaw == null)
                return false;

            if (tp == null)
                return false;

            if (tp == null)
                return false;

            if (tp.IsDisposedViewerObject)
                return false;

            if (AlwaysIgnoreParts.Contains(tp.PartType))
            {
                return false;
            }

            if (PartsForVisualizationOfVisibleReconstructionsWithTheirOrder.ContainsKey(tp.PartType) || _additionalParts.Contains(tp.PartType))
            {
                return true;
            }

            // In tooth model reduction mode both the reduced parts and the merged parts count,
            // because either one can carry the reduced surface.
            if (this.Mode == IDistanceToAntagonistVisualizationMode.ToothModelReductionMode)
            {
                if (ToothPartTypeCollection.ReducedParts.Contains(tp.PartType))
                {
                    return true;
                }
                if (ToothPartTypeCollection.MergedParts.Contains(tp.PartType))
                {
                    return true;
                }

            }
            // The two reduction test modes accept three fixed types, the ortho reduced parts, and
            // every cut-away type that a virtual preparation maps to.
            if (this.Mode == IDistanceToAntagonistVisualizationMode.TestModeReductionVS_OnlyShrinkedParts || this.Mode == IDistanceToAntagonistVisualizationMode.TestModeReductionVS_Inverted)
            {
                if (tp.PartType == ToothPartType.VirtualPrep || tp.PartType == ToothPartType.CutAwayModelLower || tp.PartType == ToothPartType.JawLowerInitial)
                {
                    return true;
                }
                if (ToothPartTypeCollection.OrthoReducedParts.Contains(tp.PartType))
                {
                    return true;
                }
                else if (ToothPartTypeCollection.MapVirtualPreparationToCutAwayPart.Values.Contains(tp.PartType))
                {
                    return true;
                }
            }
            if (this.Mode == IDistanceToAntagonistVisualizationMode.TestModeVirtualPreparationToCutAwayPartMode)
            {
                if (ToothPartTypeCollection.Bottoms.Contains(tp.PartType))
                {
                    return true;
                }
                if (ToothPartTypeCollection.Preparations.Contains(tp.PartType))
                {
                    return true;
                }
            }
            if (this.Mode == IDistanceToAntagonistVisualizationMode.OrthoModePreviewOfReducedParts)
            {
                // ModeReducedPartsVisualizeOnShrinkedParts acts as a three-way switch: null
                // accepts both anatomic and reduced sources, false only anatomic ones, true only
                // reduced ones. A merged part counts when at least one of its source parts has an
                // accepted type. For example, with the value true, a merged part built only from
                // anatomic parts falls through both blocks and returns false.
                if (ModeReducedPartsVisualizeOnShrinkedParts.HasValue == false || ModeReducedPartsVisualizeOnShrinkedParts.Value == false)
                {
                    if (ToothPartTypeCollection.AnatomicParts.Contains(tp.PartType))
                    {
                        return true;
                    }
                    else if (ToothPartTypeCollection.MergedParts.Contains(tp.PartType))
                    {
                        if (tp.MergedPartSourceToothPartsGetByType(ToothPartTypeCollection.AnatomicParts).Count > 0)
                        {
                            return true;
                        }
                    }
                }
                if (ModeReducedPartsVisualizeOnShrinkedParts.HasValue == false || ModeReducedPartsVisualizeOnShrinkedParts.Value == true)
                {
                    if (ToothPartTypeCollection.ReducedParts.Contains(tp.PartType))
                    {
                        return true;
                    }
                    else if (ToothPartTypeCollection.MergedParts.Contains(tp.PartType))
                    {
                        if (tp.MergedPartSourceToothPartsGetByType(ToothPartTypeCollection.ReducedParts).Count > 0)
                        {
                            return true;
                        }
                    }
                }
            }
            if (this.Mode == IDistanceToAntagonistVisualizationMode.DistanceBarAnatomicMode)
            {
                if (BarDistanceToAnatomicVisualizeTo.Contains(tp.PartType))
                {
                    return true;
                }
            }
            if (this.Mode == IDistanceToAntagonistVisualizationMode.BarDistanceToAbutmentModel)
            {
                if (DistanceToAbutmentVisualizeFrom.Contains(tp.PartType))
                {
                    return true;
                }
                if (DistanceToAbutmentVisualizeTo.Contains(tp.PartType))
                {
                    return true;
                }
            }
            if (this.Mode == IDistanceToAntagonistVisualizationMode.BarDistanceToScanData)
            {
                if (DistanceToScanDataVisualizeTo.Contains(tp.PartType))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Tells whether the treatment plan options exclude tp from coloring. It returns null when
        /// either argument is null, true when a rule below excludes the part, and false otherwise.
        /// In special mode none of the rules run, so the result is false. FindPartsToColor skips a
        /// part only on true, which means null and false both keep it.
        /// </summary>
        public static bool? IsPartExcludeDueToTreatmentPlanOptions(TreatmentPlanOptions to, ToothPart tp, bool IsSpecialMode)
        {
            if (to == null || tp == null)
                return null;

            ToothPartType tpt = tp.PartType;

            // Computed once because several of the rules below depend on whether the part belongs
            // to an ortho plan.
            bool IsOrthoPart = ToothPartTypeCollection.OrthoPartsForAnOrthoRestorativePlan.Contains(tpt);

            if (to != null && IsSpecialMode == false)
            {
                // With ortho plans off, every ortho-plan part is excluded. With restorations off,
                // every reconstruction type is excluded. These two checks run first and return at
                // once.
                if (to.InteractiveSessionIncludeOrthoPlans == false && IsOrthoPart)
                {
                    return true;
                }

                if (to.InteractiveSessionIncludeRestorations == false && ToothPartTypeCollection.Reconstructions.Contains(tp.PartType))
                {
                    return true;
                }

                // When ortho plans are shown but the initial situation is not, a non-ortho part
                // gives way to the ortho versions. This applies when its type is an
                // adapted-on-preparation or pre-adaptation restorative type, or when its tooth
                // holds a part of the ortho-plan restorative types built in the second condition.
                // Such a part is excluded outright if its tooth has any ortho-plan part.
                if ((to.InteractiveSessionIncludeOrthoPlans == true && to.InteractiveSessionIncludeInitialSituation == false && IsOrthoPart == false))
                {
                    if (ToothPartTypeCollection.AdaptedToothOnVirtualPreparations.Join(ToothPartTypeCollection.RestorativeToothModelsBeforeAdaptation).Contains(tpt)
                        || (tp.Tooth?.GetPartByType(ToothPartTypeCollection.AdaptedToothOnVirtualPreparations.Intersection(ToothPartTypeCollection.OrthoPartsForAnOrthoRestorativePlan).Join(ToothPartTypeCollection.OrthoPlanRestorativeToothModels)) != null))
                    {

                        if (tp.Tooth?.GetPartByType(ToothPartTypeCollection.OrthoPartsForAnOrthoRestorativePlan) != null)
                        {
                            return true;
                        }

                        // Without an ortho-plan part on the tooth, scan data and cut-away parts
                        // are still excluded when any tooth of tp carries a combined-with-crown
                        // virtual preparation. An abutment preparation is excluded when any tooth
                        // of tp carries a virtual preparation abutment.
                        if (ToothPartTypeCollection.ScanDataOfJaw.Contains(tpt) || tpt == ToothPartType.VirtualPrepFinishDestinationCombinedWithCrown || tpt == ToothPartType.CutAwayModelLower)
                        {
                            if (tp.Teeth.Any(t => t[ToothPartType.VirtualPrepFinishDestinationCombinedWithCrown] != null))
                            {
                                return true;
                            }
                        }
                        else if (tpt == ToothPartType.VirtualPreparationWithAbutment)
                        {
                            if (tp.Teeth.Any(t => t[ToothPartType.VirtualPreparationAbutment] != null))
                            {
                                return true;
                            }
                        }
                    }
                }

                // When veneers are off but crowns are on, a veneer-type part is dropped only if
                // its tooth also has a crown-type part. A veneer on a tooth without a crown stays.
                // The next block mirrors this rule for crowns.
                if (to.InteractiveSessionIncludeVeneer == false && to.InteractiveSessionIncludeCrown == true)
                {
                    if (ToothPartTypeCollection.AnyPartTypesThatContain_Veneer.Contains(tpt))
                    {
                        if (tp.Tooth?.GetPartByType(ToothPartTypeCollection.AnyPartTypesThatContain_Crown) != null)
                        {
                            return true;
                        }
                    }
                }

                if (to.InteractiveSessionIncludeCrown == false && to.InteractiveSessionIncludeVeneer == true)
                {
                    if (ToothPartTypeCollection.AnyPartTypesThatContain_Crown.Contains(tpt))
                    {
                        if (tp.Tooth?.GetPartByType(ToothPartTypeCollection.AnyPartTypesThatContain_Veneer) != null)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }


        /// <summary>
        /// A render-effect change only matters for parts already tracked in m_ToothPartsToDo.
        /// MarkAsChanged runs inside the lock, so the part cannot be removed between the
        /// ContainsKey check and the marking.
        /// </summary>
        void part_OnRenderEffectChanged(ViewerObject vo)
        {
            ToothPart part = vo as ToothPart;
            if (part == null)
                return;

            if (m_ToothPartsToDo == null)
                return;

            lock (m_ToothPartsToDo)
            {
                if (!m_ToothPartsToDo.ContainsKey(part))
                {
                    return;
                }
                MarkAsChanged(part, true);
            }
        }

        /// <summary>
        /// Stops visualizing a part; an untracked part is left alone. The steps run in this order:
        /// release the extra mesh-dependency handlers recorded for the part, unsubscribe the part's
        /// own handlers, restore its texture state, then dispose and drop its to-do entry.
        /// </summary>
        void removeObject(ToothPart part)
        {
            if (part == null)
                return;

            if (m_ToothPartsToDo == null)
                return;

            lock (m_ToothPartsToDo)
            {
                if (!m_ToothPartsToDo.ContainsKey(part))
                    return;
            }

            // Each object recorded as an extra mesh dependency of part goes through the helper,
            // which may detach its handler. The entry is then removed, and the part itself is
            // passed to the same helper.
            lock (_additionalPartsToRespectOnMeshChanging)
            {
                if (_additionalPartsToRespectOnMeshChanging.ContainsKey(part))
                {
                    _additionalPartsToRespectOnMeshChanging[part].ForEach(v =>
                    {
                        RemoveAdditionalPartsToRespectOnMeshChangingEventHandlerIfNotNeccesaryAnyMore(v);
                    });
                    _additionalPartsToRespectOnMeshChanging.Remove(part);
                }
                RemoveAdditionalPartsToRespectOnMeshChangingEventHandlerIfNotNeccesaryAnyMore(part);
            }
	
			// Removing handlers through new delegate instances works because delegate removal
			// compares the target and method, not the delegate instance.
			part.OnMeshChanged -= new OnMeshChangedEvent(part_OnMeshChanged);
            part.OnRenderEffectChanged -= new OnRenderEffectChangedEventHandler(part_OnRenderEffectChanged);

            // The texture is restored while events are active or while any visualization exists.
            // This way a part that was colored before IgnoreEvents was switched on still gets its
            // saved texture mode back and loses the FIRST_USER texture.
            if (IgnoreEvents == false || _HasVisualizations)
            {
                _textureModeBackup.RestoreAndRemove(part);
                part.SetDistanceShaderVisualizationEnabledFlag(ViewerObject.TextureRegion.FIRST_USER, false, invalidateGPUData: true);
                part.RemoveTexture(ViewerObject.TextureRegion.FIRST_USER);
            }

            // The lock was released above, so the entry may have been removed meanwhile, which is
            // why ContainsKey is checked again before Dispose. When the last tracked part leaves,
            // _HasVisualizations is cleared.
            lock (m_ToothPartsToDo)
            {
                if (m_ToothPartsToDo.ContainsKey(part))
                {
                    m_ToothPartsToDo[part].Dispose();
                }
                m_DeformableAntagonistImageToothListInformationDirty = true;
                m_ToothPartsToDo.Remove(part);
                if (m_ToothPartsToDo.Count == 0)
                {
                    _HasVisualizations = false;
                }
            }
		}



        /// <summary>
        /// Debounces visibility changes. The teeth of a relevant part are collected in a shared
        /// pending set, and the timer is restarted. A burst of changes therefore produces one tick,
        /// and that tick sees every affected tooth. Nothing happens until the timer has been
        /// created.
        /// </summary>
        void part_OnVisibilityChanged(ViewerObject obj)
        {
            if (_updateTimerOnVisibilityChanged == null)
                return;

            ToothPart part = obj as ToothPart;
            if (part == null)
                return;

            if (IsVisualizationUpdateNecessaryOnVisibilityChanged(part) == false)
                return;

            var teeth = part.Teeth;
            if (teeth.Count > 0)
            {
                lock (_part_OnVisibilityChangedPendingTeeth)
                {
                    foreach (var t in teeth)
                    {
                        _part_OnVisibilityChangedPendingTeeth.Add(t);
                    }
                }
            }
            // Stopping and starting the DispatcherTimer resets its interval, so the tick fires
            // only after the interval passes with no further change.
            _updateTimerOnVisibilityChanged.Stop();
            _updateTimerOnVisibilityChanged.Start();
        }


        /// <summary>
        /// Reapplies textures to every tracked part. The keys are copied under the lock because
        /// updateTexture locks m_ToothPartsToDo again and may add entries, so the loop must not run
        /// over the live dictionary. With the argument false, only parts that already have a
        /// FIRST_USER texture are refreshed. The pending flag is cleared at the end in either case.
        /// </summary>
        void updateTextureOfCurrentParts(bool forceUpdateAllTexturesEvenThoseThatDoNotExistYet=true)
		{
            if (m_ToothPartsToDo == null)
                return;

            List<ToothPart> l = null;
            lock(m_ToothPartsToDo)
            {
                l = m_ToothPartsToDo.Keys.ToList();
            }

            foreach (ToothPart part in l)
            {
                if (!forceUpdateAllTexturesEvenThoseThatDoNotExistYet)
                {
                    if (part.GetTexture(ViewerObject.TextureRegion.FIRST_USER) == null)
                    {
                        continue;
                    }
                }
                updateTexture(part);
            }
            _updateTextureOfCurrentPartsPending = false;
        }

        /// <summary>
        /// Builds or reuses the one-dimensional false-color texture on FIRST_USER for a part. Each
        /// branch encodes the texture kind and all its parameters in the name, so an equal name
        /// means the current texture can stay. GPU distance data is reset when there was no valid
        /// texture before, when texturing was disabled, or when the kind prefix of the name
        /// changes.
        /// </summary>
        private void CreateAndSetNewFalseColorTextureForCurrentModeAndPart(ToothPart partToColor, bool forceToResetGPUData)
        {
            // The base color is the part's diffuse color with alpha 0. When CustomerID is 0 it
            // becomes black with alpha 0.
            System.Drawing.Color col = System.Drawing.Color.FromArgb(0, partToColor.RenderMaterial.ColorDiffuse);

            if (ApplicationSettingsProviderCAD.CustomerID == 0)
            {
                col = System.Drawing.Color.FromArgb(0, System.Drawing.Color.Black);
            }
            System.Drawing.Color colTooFarAbove = TooFarAboveColor;




            string newTextureName = null;
            string oldTextureName = null;
            ITexture newTexture = null;
            ITexture oldTexture = partToColor.GetTexture(ViewerObject.TextureRegion.FIRST_USER);

            // The ramp is inverted only in special mode, without GPU acceleration, and when no
            // range image is used for the distance to scan data.
            bool invert = this.IsSpecialMode && this.GPUAccelerationEnabledAndUsedInCurrentMode == false && IsInDistanceToScanDataModeAndUsingRangeImage == false;

            bool isPreOp = false;
            // TryGetValue leaves isPreOp false when the mode has no entry, which disables the
            // SituPreOp branch below.
            UseSignedDistanceInMode.TryGetValue(IDistanceToAntagonistVisualizationMode.DistanceToSituPreOp, out isPreOp);

            // An existing texture is kept as a candidate only if its name starts with "DTA(" and
            // its dimension and width are non-zero. Otherwise it counts as absent and GPU data is
            // reset, so a texture set by other code is always replaced.
            if (oldTexture != null)
            {
                oldTextureName = oldTexture.Name;
                if (string.IsNullOrEmpty(oldTextureName) || oldTexture.Dimension == 0 || oldTexture.Width == 0 || oldTextureName.StartsWith("DTA(") == false)
                {
                    oldTexture = null;
                    oldTextureName = null;
                    forceToResetGPUData = true;
                }
            }

            if (oldTexture == null || partToColor.IsTextureEnabled(ViewerObject.TextureRegion.FIRST_USER) == false)
            {
                forceToResetGPUData = true;
            }

            // In free mode the range is negated and swapped for the texture axis. For example, a
            // range of (-0.2, 0.5) gives the texture bounds -0.5 to 0.2.
            if (Mode == IDistanceToAntagonistVisualizationMode.TooFarAboveAbsoluteGreatestPositiveMapedTo0Mode
                && DentalData.Config.ApplicationSettings.DistanceToAntagonistVisualizationModeFreeFalseColorCyanMappedToZero)
            {
                newTextureName = "DTA(FreeMode, Inv=" + invert.ToString() + ", Color" + col.ToString() + ", TooFarAboveColor=" + colTooFarAbove.ToString() + ", MinX =" + ((-_freeModeRange.Item2).ToString()) + ",  MaxX=" + ((-_freeModeRange.Item1).ToString()) + ")";

                if (oldTexture != null && oldTextureName == newTextureName)
                {
                    newTexture = oldTexture;
                }
                else
                {
                    newTexture = ITexture.CreateFalseColorTexture1D(Scene, invert, col, colTooFarAbove, 0, true, -_freeModeRange.Item2, -_freeModeRange.Item1);
                    if (newTexture != null)
                    {
                        newTexture.Name = newTextureName;
                    }
                    // GPU data is reset only when the previous texture was of another kind. A new
                    // free-mode texture that differs only in its parameters does not force a reset
                    // by itself.
                    if (oldTextureName == null || oldTextureName.StartsWith("DTA(FreeMode") == false)
                    {
                        forceToResetGPUData = true;
                    }
                }
            }
            else if (Mode == IDistanceToAntagonistVisualizationMode.DistanceToSituPreOp
                 && isPreOp
                 && DentalData.Config.ApplicationSettings.DistanceToAntagonistVisualizationModeFreeFalseColorCyanMappedToZero)

            {
                // SituPreOp applies only when that mode is marked as signed in
                // UseSignedDistanceInMode and the cyan-to-zero setting is on. Its texture spans
                // MinValue to MaxValue.
                newTextureName = "DTA(SituPreOp, Inv=" + invert.ToString() + ", Color" + col.ToString() + ", TooFarAboveColor=" + colTooFarAbove.ToString() + ", MinX =" + ((-MinValue).ToString()) + ",  MaxX=" + ((MaxValue).ToString()) + ")";

                if (oldTexture != null && oldTextureName == newTextureName)
                {
                    newTexture = oldTexture;
                }
                else
                {
                    newTexture = ITexture.CreateFalseColorTexture1D(Scene, invert, col, colTooFarAbove, 0, true, MinValue, MaxValue);
                    if (newTexture != null)
                    {
                        newTexture.Name = newTextureName;
                    }
                    if (oldTextureName == null || oldTextureName.StartsWith("DTA(SituPreOp") == false)
                    {
                        forceToResetGPUData = true;
                    }
                }
            }
            else
            {
                // In the reduction test modes, reduced, virtual-preparation and base-segmentation
                // parts get the inversion flipped and a base color taken from the setting. A value
                // of 0 gives transparent. A value of 1 gives the opaque color of the ortho part
                // paired with this virtual preparation, or the part's own color when there is
                // none. A value of 2 or more gives the configured reduced-tooth color, opaque.
                // Other parts in these modes keep the color and inversion computed above.
                if (this.Mode == IDistanceToAntagonistVisualizationMode.TestModeReductionVS_OnlyShrinkedParts || this.Mode == IDistanceToAntagonistVisualizationMode.TestModeReductionVS_Inverted)
                {
                    if (ToothPartTypeCollection.OrthoReducedParts.Contains(partToColor.PartType) ||
                        ToothPartTypeCollection.VirtualPreparations.Contains(partToColor.PartType) ||
                        ToothPartTypeCollection.VirtualPreparationBaseSegmentationParts.Contains(partToColor.PartType)
                        )
                    {

                        invert = !invert;


                        var colMode = DentalData.Config.ApplicationSettings.DistanceToAntagonistVisualizeReductionNonReducedPartsColorMode;

                        if (colMode == 0)
                        {
                            col = System.Drawing.Color.Transparent;
                        }
                        else if (colMode >= 2)
                        {
                            var customColOnShrinkedTooth = DentalData.Config.ColorParams.GetColor("VirtualPreparationReducedToothAboveSurface");
                            col = System.Drawing.Color.FromArgb(255, customColOnShrinkedTooth);
                        }
                        else if (colMode == 1)
                        {
                            var p = DentalHelperLib.Ortho.DataManager.GetOrthoPartOfVirtualPreparationPart(partToColor);
                            if (p != null)
                            {
                                col = p.RenderMaterial.ColorDiffuse;
                            }
                            else
                            {
                                col = partToColor.RenderMaterial.ColorDiffuse;
                            }
                            col = System.Drawing.Color.FromArgb(255, col);
                        }
                    }

                    // Color and inversion are part of the name, so parts that need different
                    // colors get separate textures rather than sharing one.
                    newTextureName = "DTA(ToothReductionWithoutGreen, Inv=" + invert.ToString() + ", Color" + col.ToString() + ", TooFarAboveColor=" + colTooFarAbove.ToString() + ")";
                    if (oldTexture != null && oldTextureName == newTextureName)
                    {
                        newTexture = oldTexture;
                    }
                    else
                    {
                        newTexture = ITexture.CreateFalseColorWithoutGreenTexture1D(Scene, invert, col, colTooFarAbove, 0, true);
                        if (newTexture != null)
                        {
                            newTexture.Name = newTextureName;
                        }
                        if (oldTextureName == null || oldTextureName.StartsWith("DTA(ToothReductionWithoutGreen") == false)
                        {
                            forceToResetGPUData = true;
                        }
                    }
                }
                else if (ModeUsesFalseColorBarWithoutGreen)
                {
                    newTextureName = "DTA(WithoutGreen, Inv=" + invert.ToString() + ", Color" + col.ToString() + ", TooFarAboveColor=" + colTooFarAbove.ToString() + ")";
                    if (oldTexture != null && oldTextureName == newTextureName)
                    {
                        newTexture = oldTexture;
                    }
                    else
                    {
                        newTexture = ITexture.CreateFalseColorWithoutGreenTexture1D(Scene, invert, col, colTooFarAbove, 0, true);
                        if (newTexture != null)
                        {
                            newTexture.Name = newTextureName;
                        }
                        if (oldTextureName == null || oldTextureName.StartsWith("DTA(WithoutGreen") == false)
                        {
                            forceToResetGPUData = true;
                        }
                    }
                }
                else
                {
                    newTextureName = "DTA(Standard, Inv=" + invert.ToString() + ", Color" + col.ToString() + ", TooFarAboveColor=" + colTooFarAbove.ToString() + ")";
                    if (oldTexture != null && oldTextureName == newTextureName)
                    {
                        newTexture = oldTexture;
                    }
                    else
                    {
                        newTexture = ITexture.CreateFalseColorTexture1D(Scene, invert, col, colTooFarAbove, 0, true);
                        if (newTexture != null)
                        {
                            newTexture.Name = newTextureName;
                        }
                        if (oldTextureName == null || oldTextureName.StartsWith("DTA(Standard") == false)
                        {
                            forceToResetGPUData = true;
                        }
                    }
                }
            }

            // AddIfNeeded has to run before SetTexture, so the part's texture mode is saved before
            // it is overwritten. removeObject later restores it through RestoreAndRemove.
            if (newTexture != null)
            {
                newTexture.HackCustomUserAreaClamping = false;
            }
            _textureModeBackup.AddIfNeeded(partToColor);

            _HasVisualizations = true;
            partToColor.SetTexture(ViewerObject.TextureRegion.FIRST_USER, true, newTexture);
            partToColor.SetTextureMaterialMode(ViewerObject.TextureRegion.FIRST_USER, TextureMaterialMode.REPLACE_ALL_2);
            partToColor.SetTextureClamping(ViewerObject.TextureRegion.FIRST_USER, 0, true);
            partToColor.SetMaterialOverrideForTextures(ViewerObject.TextureRegion.FIRST_USER, false);
            // A reset turns the distance shader flag off and invalidates GPU data. Under GPU
            // acceleration the part is also marked changed, so its distances are computed again.
            if (forceToResetGPUData)
            {
                partToColor.SetDistanceShaderVisualizationEnabledFlag(ViewerObject.TextureRegion.FIRST_USER, false, invalidateGPUData: true);
                if (GPUAccelerationEnabledAndUsedInCurrentMode)
                {
                    MarkAsChanged(partToColor, false);
                }
            }
        }

        /// <summary>
        /// Registers a part for coloring and attaches its texture and handlers. A new part gets a
        /// fresh ToothPartToDoInfo and marks the deformable antagonist list dirty. A known part is
        /// only marked changed. The texture is built only when DistanceToAntagonistsUseTextures is
        /// on. Each handler is removed before it is added, so repeated calls leave exactly one
        /// subscription each. It does nothing while events are ignored or no scene exists.
        /// </summary>
        void updateTexture(ToothPart partToColor)
        {
            if (IgnoreEvents)
                return;

            if (this.Scene == null)
                return;

            if (partToColor == null)
                return;

            if (m_ToothPartsToDo == null)
                return;

            lock (m_ToothPartsToDo)
            {
                if (!m_ToothPartsToDo.ContainsKey(partToColor))
                {
                    m_ToothPartsToDo[partToColor] = new ToothPartToDoInfo();
                    m_DeformableAntagonistImageToothListInformationDirty = true;
                }
                else
                {
                    MarkAsChanged(partToColor, true);
                }
			}

			if (DentalData.Config.ApplicationSettings.DistanceToAntagonistsUseTextures)
			{
				CreateAndSetNewFalseColorTextureForCurrentModeAndPart(partToColor, false);
			}

            partToColor.OnMeshChanged -= new OnMeshChangedEvent(part_OnMeshChanged);
            partToColor.OnMeshChanged += new OnMeshChangedEvent(part_OnMeshChanged);

            partToColor.OnRenderEffectChanged -= new OnRenderEffectChangedEventHandler(part_OnRenderEffectChanged);
            partToColor.OnRenderEffectChanged += new OnRenderEffectChangedEventHandler(part_OnRenderEffectChanged);

            InvokeTextureChanged();
        }

        /// <summary>
        /// Stores the free-mode range when it differs; the first call always stores it because the
        /// field starts null. Only in free mode with the cyan-to-zero setting are textures
        /// refreshed, and only those that already exist. If property updates or events are ignored,
        /// the pending flag stays set so a later pass can pick it up.
        /// </summary>
        public void SetFreeModeRange(double min, double max)
        {
            if (_freeModeRange == null || _freeModeRange.Item1 != min || this._freeModeRange.Item2 != max)
            {
                _freeModeRange = Tuple.Create(min, max);

                if (m_ToothPartsToDo == null)
                    return;

                if (this.Mode == IDistanceToAntagonistVisualizationMode.TooFarAboveAbsoluteGreatestPositiveMapedTo0Mode
                    && DentalData.Config.ApplicationSettings.DistanceToAntagonistVisualizationModeFreeFalseColorCyanMappedToZero)
                {
                    _updateTextureOfCurrentPartsPending = true;

                    if (this.IgnoreUpdatesOnPropertyChange == false && this.IgnoreEvents == false)
                    {
                        updateTextureOfCurrentParts(false);
                    }
                }
            }
        }

        /// <summary>
        /// Reacts to mesh changes of antagonist scan data. On the first call it creates a
        /// render-priority timer with an interval of 1 ms under GPU acceleration, or the configured
        /// delay otherwise. That interval is fixed at creation and later mode changes do not alter
        /// it. In fast-update mode the change is classified per jaw as moved or dirty before the
        /// timer restarts.
        /// </summary>
        void antagonist_OnMeshChanged(ViewerObject objThatChanged, bool MeshCoordinateSystemTransformationChanged, bool VertexPositionDataChanged, bool TriangleIndexDataChanged, int MeshChangeIdentifier, ref bool sendLaterAgainPlease)
		{
            if (m_Jaw == null)
                return;

            if (m_ToothPartsToDo == null)
                return;

            if (_antaTimer == null)
            {
                _antaTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Render);
                _antaTimer.Interval = new TimeSpan(0, 0, 0, 0, GPUAccelerationEnabledAndUsedInCurrentMode ? 1 :  DentalData.Config.ApplicationSettings.DistanceToAntagonistUpdateOnAntagonistDelay);
                _antaTimer.Tick += new EventHandler(_antaTimer_Tick);
            }

            if (DentalData.Config.ApplicationSettings.DistanceToAntagonistFastUpdateOnAntagonistMovement == true)
            {
                var part = objThatChanged as ToothPart;
                if (part != null && part.Tooth != null)
                {
                    // The moved path is considered only when the preserve setting is on and
                    // neither vertex nor triangle data changed, so the change was a transformation
                    // alone.
                    bool forceAlreadyUpdateNOW = DentalData.Config.ApplicationSettings.DistanceToAntagonistFastUpdateOnAntagonistMovementPreserveInitialImages && VertexPositionDataChanged == false && TriangleIndexDataChanged == false;

                    if (forceAlreadyUpdateNOW)
                    {
                        // Parts with an unknown jaw side, disposed parts and empty parts cannot be
                        // compared and fall back to the dirty path.
                        if (part.IsLower == null  || part.IsDisposedViewerObject || part.TriangleCount == 0)
                        {
                            forceAlreadyUpdateNOW = false;
                        }
                        else
                        {
                            Matrix4 to = part.MatrixToWorld;
                            bool isLower = part.IsLower.Value;
                            Matrix4 oldMatrix = Matrix4.Zero;
                            // Reads the matrix stored under this part's id from the dictionary
                            // paired with the opposite jaw, under that dictionary's lock. A
                            // missing dictionary or entry yields identity.
                            lock (isLower? _GetStaticAntagonistImagesForJawUpperLock : _GetStaticAntagonistImagesForJawLowerLock)
                            {
                                Dictionary<int, Matrix4> d = isLower ? m_NonDeformableAntagonistMatricesOnLastGenerationRelativeToCurrentJawMatrixUpperJaw : m_NonDeformableAntagonistMatricesOnLastGenerationRelativeToCurrentJawMatrixLowerJaw;
                                if (d == null || d.TryGetValue(part.ViewerObjectID, out oldMatrix) == false)
                                {
                                    oldMatrix = Matrix4.Identity;
                                }
                            }

                            if (forceAlreadyUpdateNOW)
                            {
                                // The world matrix is expressed relative to the part's jaw
                                // transform. If the two are nearly equal the relative matrix is
                                // identity; otherwise the inverse of the jaw matrix is applied.
                                // For example, an antagonist that only moved along with its jaw
                                // gives identity. That matches a stored identity and takes the
                                // moved path, while any displacement relative to the jaw makes it
                                // dirty.
                                var jawMatrix = part.CurrentJawTransformation;

                                Matrix4 jawMatrixInv = jawMatrix.isIdentity ? Matrix4.Identity : jawMatrix.Inverse();
                                if (to.isAlmostEqual_SinglePrecision(jawMatrix))
                                {
                                    to = Matrix4.Identity;
                                }
                                else
                                {
                                    to = to * jawMatrixInv;
                                }

                                if (to.isAlmostEqual_SinglePrecision(oldMatrix) == false)
                                {
                                    forceAlreadyUpdateNOW = false;
                                }
                                else
                                {
                                    forceAlreadyUpdateNOW = true;
                                }
                            }
                        }
                    }
                    // A part that is not on the lower jaw flags the lower image, and one that is
                    // not on the upper jaw flags the upper image. Because IsLower and IsUpper are
                    // nullable, a part with an unknown side flags neither.
                    if (forceAlreadyUpdateNOW)
                    {
                        if (part.IsLower == false)
                        {
                            _antaTimerLowerMovedOrDirty = true;
                            m_NonDeformableAntagonistImageLowerMoved = true;
                        }
                        if (part.IsUpper == false)
                        {
                            _antaTimerUpperMovedOrDirty = true;
                            m_NonDeformableAntagonistImageUpperMoved = true;
                        }
                    }
                    else
                    {
                        if (part.IsLower == false)
                        {
                            m_NonDeformableAntagonistImageLowerDirty = true;
                            _antaTimerLowerMovedOrDirty = true;
                        }
                        if (part.IsUpper == false)
                        {
                            m_NonDeformableAntagonistImageUpperDirty = true;
                            _antaTimerUpperMovedOrDirty = true;
                        }
                    }
                }
            }

            // The event counter lets the tick tell whether anything arrived since the last run,
            // and the restart coalesces a burst of events into one tick.
            _antaTimerToDo++;
            _antaTimer.Stop();
            _antaTimer.Start();
		}

        /// <summary>
        /// Runs once per burst, since the timer is stopped on entry. It returns early when no new
        /// event arrived and no per-jaw flag is set. Without fast update it schedules a full
        /// update. With fast update it marks the affected jaws: null for both, false for lower,
        /// true for upper. The per-jaw timer flags are cleared at the end in every case that gets
        /// past the early returns.
        /// </summary>
        void _antaTimer_Tick(object sender, EventArgs e)
        {
            if (m_Jaw == null)
                return;

            if (m_ToothPartsToDo == null)
                return;

            if (_antaTimer == null)
            {
                return;
            }
            _antaTimer.Stop();

            if (this.m_Jaw == null)
                return;

            if (_antaTimerToDo == _antaTimerDone && !_antaTimerLowerMovedOrDirty && !_antaTimerUpperMovedOrDirty)
                return;

            _antaTimerDone = _antaTimerToDo;
            if (DentalData.Config.ApplicationSettings.DistanceToAntagonistFastUpdateOnAntagonistMovement == false)
            {
                UpdateEverythingSoon(false);
            }
            else
            {
                if (m_ToothPartsToDo != null)
                {
                    // The nullable image flags count as set only when they are true, so null means
                    // clean.
                    bool lowerDirty = m_NonDeformableAntagonistImageLowerDirty != null && m_NonDeformableAntagonistImageLowerDirty == true || m_NonDeformableAntagonistImageLowerMoved != null && m_NonDeformableAntagonistImageLowerMoved == true || _antaTimerLowerMovedOrDirty;
                    bool upperDirty = m_NonDeformableAntagonistImageUpperDirty != null && m_NonDeformableAntagonistImageUpperDirty == true || m_NonDeformableAntagonistImageUpperMoved != null && m_NonDeformableAntagonistImageUpperMoved == true || _antaTimerUpperMovedOrDirty;
                    if (lowerDirty || upperDirty)
                    {
                        lock (m_ToothPartsToDo)
                        {
                            List<ToothPart> l = new List<ToothPart>(m_ToothPartsToDo.Keys);
                            if (l.Count > 0)
                            {
                                // Moves m_ToDo back to one past m_ToDoDone when it is at or ahead
                                // of it. For example, 7 and 4 give 5, while 3 and 4 leave it at 3.
                                if (m_ToDo >= m_ToDoDone)
                                    m_ToDo = m_ToDoDone + 1;
                                
                                if (lowerDirty && upperDirty)
                                {
                                    MarkAsChangedJaw(null, true);
                                }
                                else if (lowerDirty)
                                {
                                    MarkAsChangedJaw(false, true);
                                }
                                else if (upperDirty)
                                {
                                    MarkAsChangedJaw(true, true);
                                }
                            }
                        }
                    }
                }
            }
            _antaTimerUpperMovedOrDirty = false;
            _antaTimerLowerMovedOrDirty = false;
        }
		
		/// <summary>
		/// A new articulator result can move either jaw, so a full update is scheduled.
		/// </summary>
		void m_Jaw_OnArticulatorResultChanged(object sender, ArticulatorEventArgs e)
		{
            UpdateEverythingSoon(true);
		}

		/// <summary>
		/// Events are ignored while the instance flag is set or while the global counter is
		/// positive. The setter acts only on a real change, and clearing the flag schedules a full
		/// update only when the global counter is also zero.
		/// </summary>
		public bool IgnoreEvents
		{
			get
			{
				return m_IgnoreEvents || g_IgnoreEventsGlobalCounter > 0;
			}
			set
			{
				if (m_IgnoreEvents != value)
				{
					m_IgnoreEvents = value;
                    if (m_IgnoreEvents == false && g_IgnoreEventsGlobalCounter <= 0)
                        UpdateEverythingSoon(true);
				}
			}
		}
        
        public bool IsTemporaryDisabled
        {
            get
            {
                return IsGloballyTemporaryDisabled;
            }
        }

        /// <summary>
        /// True while any code holds the global counter above zero, which also makes IgnoreEvents
        /// true on every instance.
        /// </summary>
        static public bool IsGloballyTemporaryDisabled
        {
            get
            {
                return (g_IgnoreEventsGlobalCounter > 0);
            }
        }
		

        /// <summary>
        /// Calculates which parts should be colored to visualize the distance to its anatomic parts.
        /// </summary>
        /// <returns>A list with parts.</returns>
        private List<ToothPart> FindPartsToColor()
        {
            // Returns null without a jaw; otherwise it returns a list in which each part appears
            // at most once, because every add is guarded by Contains.
            if (m_Jaw == null)
            {
                return null;
            }

            // When m_ignorePartVisibilityDuringUpdate is set, hidden parts are considered as well.
            bool requiresVisibleParts = !m_ignorePartVisibilityDuringUpdate;

            m_ColorHealthyTeethWasAutomaticallyDone = null;

            // Every possible antagonist scan data part gets the mesh handler, which is added only
            // if it is absent. Scene ends up taken from the last such part.
            foreach (ToothPart tp in GetAllPossibleAntagonistScanDataParts(m_Jaw))
            {
                tp.OnMeshChangedAddEventHandlerIfNotExists(antagonist_OnMeshChanged);
                Scene = tp.Scene;
            }

            TreatmentPlanOptions tpo = m_Jaw.TreatmentPlanOptions;
            bool isSpecialMode = IsSpecialMode;

            List<ToothPart> tpl = new List<ToothPart>();

            foreach (Tooth t in m_Jaw.Teeth)
            {
                bool visualizeAnatomicPartsAsWellIfReconstructionExists = DentalData.Config.ApplicationSettings.DistanceToAntagonistShouldAlwaysAlsoShowAnatomicParts || DentalData.Config.ApplicationSettings.DistanceToAntagonistShouldAlwaysAlsoShowAnatomicPartsIfFalseThenStillVisualizeOnAnatomicSurface;

                ToothPart tpBestHeight = null;
                ToothPart tpBestHeightAnatomic = null;
                int tpBestHeightPriority = int.MaxValue;
                int tpBestHeightAnatomicPriority = int.MaxValue;
                List<Tooth> hasTriedCalculationOnTooth = new List<Tooth>();
                int tbhVirtualPrepPriority = int.MaxValue;
                ToothPart tpBestHeightVirtualPrep = null;
                
                foreach (ToothPart tp in t.Parts)
                {
                    // A part is considered only if its type is not always ignored, it is visible
                    // or visibility is not required, and it is not disposed.
                    if (!AlwaysIgnoreParts.Contains(tp.PartType) && tp != null && (tp.Visible || !requiresVisibleParts) && !tp.IsDisposedViewerObject)
                    {
                        if (tpl.Contains(tp))
                        {
                            // already checked
                            continue;
                        }

                        // Only an explicit true excludes the part; a null result from missing
                        // options keeps it.
                        bool? treatmentPlanOptionExclude = IsPartExcludeDueToTreatmentPlanOptions(tpo, tp, isSpecialMode);
                        if (treatmentPlanOptionExclude == true)
                        {
                            continue;
                        }

                        List<ViewerObject> objectsToVisualize = null;
                        List<ViewerObject> objectsToVisualize_changing = null;


                        // In special mode the parts are chosen directly. In the four
                        // alternate-session modes, one part per tooth is picked by priority. In
                        // the other special modes each part is tried on its own.
                        if (isSpecialMode)
                        {
                            ToothPart choosenPart = tp;
                            bool alternateSession = Mode == IDistanceToAntagonistVisualizationMode.AngleToOcclusalSurface || Mode == IDistanceToAntagonistVisualizationMode.DistanceToAdjacentTeeth || Mode == IDistanceToAntagonistVisualizationMode.OrthoPlanDistanceToAntagonist || Mode == IDistanceToAntagonistVisualizationMode.OrthoPlanDistanceToAdjacentTeeth;
                            if (alternateSession)
                            {
                                // Get priority part
                                ToothPart pref = null;
                                // The first qualifying part of a tooth does the whole selection
                                // for that tooth, so later parts of the same tooth are skipped.
                                if (hasTriedCalculationOnTooth.Contains(t))
                                {
                                    continue;
                                }
                                hasTriedCalculationOnTooth.Add(t);

                                HashSet<ToothPart> properParts = new HashSet<ToothPart>();
                                // The angle mode ranks by the angle list and the others by the
                                // reconstruction order list. The two ortho modes then replace it
                                // with a newly built list, so the edits below never touch the
                                // shared collections.
                                ToothPartTypeCollection pl = Mode == IDistanceToAntagonistVisualizationMode.AngleToOcclusalSurface ? AnglesToAxisVisualizeFrom : PartsForVisualizationOfVisibleReconstructionsInThatOrder;
                                
                                if (Mode == IDistanceToAntagonistVisualizationMode.OrthoPlanDistanceToAntagonist || Mode == IDistanceToAntagonistVisualizationMode.OrthoPlanDistanceToAdjacentTeeth)
                                {
                                    bool isDistanceToAntagonist = Mode == IDistanceToAntagonistVisualizationMode.OrthoPlanDistanceToAntagonist;

                                    if (isDistanceToAntagonist)
                                    {
                                        // For the distance to the antagonist, the list starts with
                                        // the bracket and the initial contact points, followed by
                                        // the ortho reduced parts. VitiEGingivaStumpf2 is taken
                                        // out of that set and appended once at the end.
                                        pl = new ToothPartTypeCollection(new ToothPartType[]{ ToothPartType.OrthoTreatmentBracket, ToothPartType.InitialContactPoints })
                                            // block ToothPartType.VitiEGingivaStumpf2
                                            .Join(ToothPartTypeCollection.OrthoReducedParts.Minus(ToothPartType.VitiEGingivaStumpf2))
                                            .Join(ToothPartType.VitiEGingivaStumpf2);
                                    }
                                    else
                                    {
                                        pl = new ToothPartTypeCollection(new ToothPartType[] { ToothPartType.VirtualPreparationEmax, ToothPartType.InitialContactPoints })
                                            .Join(ToothPartTypeCollection.VirtualPreparations.Minus(ToothPartTypeCollection.OrthoPartsForAnOrthoRestorativePlan));
                                    }

                                    // Add condradict type/status parts

                                    if(tpo != null)
                                    {
                                        if (isDistanceToAntagonist)
                                        {
                                            // When tooth mass loss is included, the cut-away types
                                            // mapped from virtual preparations go in after the
                                            // first two entries. Veneer types are left out unless
                                            // veneers are on, and crown types unless crowns are
                                            // on.
                                            if (tpo.InteractiveSessionIncludeToothMassLossRelated == true)
                                            {
                                                ToothPartTypeCollection conflictTypes = new ToothPartTypeCollection(ToothPartTypeCollection.MapVirtualPreparationToCutAwayPart.Values);

                                                if (tpo.InteractiveSessionIncludeVeneer != true)
                                                {
                                                    conflictTypes.RemoveCollection(ToothPartTypeCollection.AnyPartTypesThatContain_Veneer);
                                                }

                                                if (tpo.InteractiveSessionIncludeCrown != true)
                                                {
                                                    conflictTypes.RemoveCollection(ToothPartTypeCollection.AnyPartTypesThatContain_Crown);
                                                }

                                                pl.InsertRange(2, conflictTypes);
                                            }

                                            // Without ortho plans, the bracket and its wing and
                                            // position types are removed.
                                            if (tpo.InteractiveSessionIncludeOrthoPlans == false)
                                            {
                                                pl.Remove(ToothPartType.OrthoTreatmentBracket);
                                                pl.RemoveAll(tpt => tpt == ToothPartType.OrthoTreatmentBracket_LeftWing || tpt == ToothPartType.OrthoTreatmentBracket_RightWing || tpt == ToothPartType.VitiEGingiva_LeftBracketPosition || tpt == ToothPartType.VitiEGingiva_RightBracketPosition);
                                            }
                                        }

                                        // Without the initial situation, the initial contact
                                        // points and the border and margin types are removed. When
                                        // ortho plans are also off, the ortho reduced parts are
                                        // removed as well.
                                        if (tpo.InteractiveSessionIncludeInitialSituation == false)
                                        {
                                            pl.Remove(ToothPartType.InitialContactPoints);
                                            pl.RemoveAll(tpt => tpt == ToothPartType.InitialFit_LeftBorder || tpt == ToothPartType.InitialFit_RightBorder || tpt == ToothPartType.Preparation_LeftMargin || tpt == ToothPartType.Preparation_RightMargin);

                                            if (tpo.InteractiveSessionIncludeOrthoPlans == false)
                                            {
                                                pl.RemoveAll(tpt => ToothPartTypeCollection.OrthoReducedParts.Contains(tpt));
                                            }
                                        }

                                        // The margin types need both veneers and restorations, and
                                        // the border types need both crowns and restorations.
                                        // Otherwise they leave the list.
                                        if (tpo.InteractiveSessionIncludeVeneer != true || tpo.InteractiveSessionIncludeRestorations != true)
                                        {
                                            pl.RemoveAll(tpt => tpt == ToothPartType.Preparation_LeftMargin || tpt == ToothPartType.Preparation_RightMargin);
                                        }

                                        if (tpo.InteractiveSessionIncludeCrown != true || tpo.InteractiveSessionIncludeRestorations != true)
                                        {
                                            pl.RemoveAll(tpt => tpt == ToothPartType.InitialFit_LeftBorder || tpt == ToothPartType.InitialFit_RightBorder);
                                        }
                                    }
                                }

                                // The candidates are the tooth's parts whose type is in pl,
                                // filtered by visibility when visibility is required.
                                foreach (ToothPart pl_part in t.Parts)
                                {
                                    if (!requiresVisibleParts || pl_part.Visible)
                                    {
                                        if (pl.Contains(pl_part.PartType))
                                        {
                                            properParts.Add(pl_part);
                                        }
                                    }
                                }

                                pref = t.PartPrioritiesGetHighestPart(properParts);

                                // The tooth is skipped when there is no candidate, or the winner
                                // is hidden while visibility matters, is disposed, or was already
                                // taken.
                                if (pref == null || (!pref.Visible && requiresVisibleParts) || pref.IsDisposedViewerObject || tpl.Contains(pref))
                                {
                                    continue;
                                }

                                choosenPart = pref;

                                GetObjectsForVisualization(choosenPart, out objectsToVisualize_changing, out objectsToVisualize);
                            }
                            else
                            {
                                GetObjectsForVisualization(tp, out objectsToVisualize_changing, out objectsToVisualize);
                            }

                            // A part is kept only when GetObjectsForVisualization returns two
                            // non-empty lists and the changing list contains the chosen part
                            // itself.
                            if (objectsToVisualize != null && objectsToVisualize_changing != null && (objectsToVisualize.Count > 0 && objectsToVisualize_changing.Count > 0 && objectsToVisualize_changing.Contains(choosenPart)))
                            {
                                if (objectsToVisualize != null && objectsToVisualize.Count > 0)
                                {
                                    List<ViewerObject> currentVisCopy = new List<ViewerObject>(objectsToVisualize);
                                    lock (_additionalPartsToRespectOnMeshChanging)
                                    {
                                        // The objects to visualize are stored as extra mesh
                                        // dependencies of the chosen part. A missing entry is
                                        // created. An existing non-empty list is brought into line
                                        // with the current objects, adding new ones and dropping
                                        // stale ones together with their handlers. An existing
                                        // empty list is replaced.
                                        if (!_additionalPartsToRespectOnMeshChanging.TryGetValue(choosenPart, out List<ViewerObject> oldList))
                                        {
                                            _additionalPartsToRespectOnMeshChanging[choosenPart] = currentVisCopy;
                                            oldList = currentVisCopy;
                                        }
                                        else if (oldList != null && oldList.Count > 0)
                                        {
                                            foreach (ViewerObject vo in currentVisCopy)
                                            {
                                                if (!oldList.Contains(vo))
                                                {
                                                    oldList.Add(vo);
                                                }
                                            }
                                            foreach (ViewerObject vo in oldList.ToList())
                                            {
                                                if (!currentVisCopy.Contains(vo))
                                                {
                                                    oldList.Remove(vo);
                                                    RemoveAdditionalPartsToRespectOnMeshChangingEventHandlerIfNotNeccesaryAnyMore(vo);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            _additionalPartsToRespectOnMeshChanging[choosenPart] = currentVisCopy;
                                        }

                                        // Each current object gets the handler removed and added
                                        // again, so it ends up with exactly one subscription.
                                        foreach (ViewerObject vo in currentVisCopy)
                                        {
                                            vo.OnMeshChanged -= _additionalPartsToRespectOnMeshChanging_part_OnMeshChanged;
                                            vo.OnMeshChanged += _additionalPartsToRespectOnMeshChanging_part_OnMeshChanged;
                                        }
                                    }
                                }

                                if (!tpl.Contains(choosenPart))
                                {
                                    tpl.Add(choosenPart);
                                }
                            }
                        }
                        else
                        {
                            // Outside special mode, parts are ranked through the priority map,
                            // where the lower number wins. For example, with priorities 3 and 1
                            // the part with 1 becomes tpBestHeight. Three winners are tracked: the
                            // best part overall, the best non-reduced part (only when anatomic
                            // parts should also show), and the best of InitialContactPoints and
                            // VirtualPreparationEmax.
                            int priority = -1;
                            if (PartsForVisualizationOfVisibleReconstructionsWithTheirOrder.TryGetValue(tp.PartType, out priority))
                            {
                                if (tpBestHeightPriority > priority)
                                {
                                    tpBestHeight = tp;
                                    tpBestHeightPriority = priority;
                                }

                                if (visualizeAnatomicPartsAsWellIfReconstructionExists && tpBestHeightAnatomicPriority > priority)
                                {
                                    if (!ToothPartTypeCollection.ReducedParts.Contains(tp.PartType))
                                    {
                                        tpBestHeightAnatomicPriority = priority;
                                        tpBestHeightAnatomic = tp;
                                    }
                                }

                                if (tp.PartType == ToothPartType.InitialContactPoints || tp.PartType == ToothPartType.VirtualPreparationEmax)
                                {
                                    if (tbhVirtualPrepPriority > priority)
                                    {
                                        tbhVirtualPrepPriority = priority;
                                        tpBestHeightVirtualPrep = tp;
                                    }
                                }
                            }
                        }
                    }
                }
                    
                // After the tooth is scanned, its virtual-preparation winner is added if it
                // differs from the overall winner. The anatomic winner comes before the overall
                // winner. A Bottom winner also brings in the tooth's visible initial gingiva shell
                // parts.
                if (isSpecialMode == false)
                {
                    if (tpBestHeight != null && tpBestHeightVirtualPrep != null && tpBestHeight != tpBestHeightVirtualPrep && !tpl.Contains(tpBestHeightVirtualPrep))
                    {
                        tpl.Add(tpBestHeightVirtualPrep);
                    }

                    if (tpBestHeight != null && !tpl.Contains(tpBestHeight))
                    {
                        if (visualizeAnatomicPartsAsWellIfReconstructionExists && tpBestHeightAnatomic != null && tpBestHeightAnatomic != tpBestHeight && !tpl.Contains(tpBestHeightAnatomic))
                        {
                            tpl.Add(tpBestHeightAnatomic);
                        }

                        if (!tpl.Contains(tpBestHeight))
                        {
                            tpl.Add(tpBestHeight);
                        }
                        // Extra scan data part
                        if (tpBestHeight != null && tpBestHeight.PartType == ToothPartType.Bottom)
                        {
                            foreach (ToothPart tp in t.GetAllPartsByType(ToothPartType.InitialGingivaShell))
                            {
                                if (!tpl.Contains(tp) && tp.Visible)
                                {
                                    tpl.Add(tp);
                                }
                            }
                        }
                    }
                }
            }

            // Whether the additional parts are added comes from ColorHealthyTeeth when it has a
            // value. When it is null, they are added only if no part was found. In that case
            // m_ColorHealthyTeethWasAutomaticallyDone becomes true once an additional part goes
            // into the empty list.
            if (ModeIsDistanceToAntagonistOrDistanceToAdjacent)
            {
                bool? lastDecision = ColorHealthyTeethWasAutomaticallyDone;
                if (ColorHealthyTeeth ?? tpl.Count == 0)
                {
                    bool previous = m_VisualizeDistanceToAntagonists;
                    m_ColorHealthyTeethWasAutomaticallyDone = false;

                    // Always include Bottom
                    foreach (ToothPart tp in m_Jaw.AllPartsOfTypes(_additionalParts))
                    {
                        if ((tp.Visible || !requiresVisibleParts) && !tp.IsDisposedViewerObject)
                        {
                            // Scan data types are skipped only when the distance visualization
                            // flag was off. InitialContactPoints and VirtualPreparationEmax parts
                            // are skipped in every case.
                            if (!previous && ModeIsDistanceToAntagonistOrDistanceToAdjacent && ToothPartTypeCollection.ScanDataOfJaw.Contains(tp.PartType) || tp.PartType == ToothPartType.InitialContactPoints || tp.PartType == ToothPartType.VirtualPreparationEmax)
                            {
                                // Scan data visualization is turned off and this is scan data
                                continue;
                            }
                            if (tpl.Count == 0)
                            {
                                m_ColorHealthyTeethWasAutomaticallyDone = true;
                            }
                            if (tp != null && !tpl.Contains(tp))
                            {
                                tpl.Add(tp);
                            }
                        }
                    }
                }
                else
                {
                    m_ColorHealthyTeethWasAutomaticallyDone = false;
                }

                // A changed decision with a non-empty list flags the range images to be cleared on
                // the next update.
                if (lastDecision != m_ColorHealthyTeethWasAutomaticallyDone && tpl.Count > 0)
                {
                    // clear false color data next time something renders, since we can reuse old data currently
                    clearRangeImagesOnNextUpdate = true;
                }
            }

            // In this mode Bottom parts are removed at the end, including any added through the
            // additional parts above.
            if (Mode == IDistanceToAntagonistVisualizationMode.BarDistanceToAnatomicShapes)
            {
                tpl.RemoveAll(v => v.PartType == ToothPartType.Bottom);
            }

            return tpl;
        }
	}
}
