/*
 * Manages false-color distance textures on tooth parts, kept in texture unit 2. A static rule
 * decides from treatment-plan options which parts to leave out. updateTexture registers each
 * colored part in m_ToothPartsToDo under a lock, builds or reuses a named 1D false-color texture
 * for the current mode, and subscribes to the part's mesh and render events; removeObject undoes
 * all of this. Antagonist mesh changes and visibility changes are collected and coalesced by
 * DispatcherTimers, which later mark a jaw or everything as changed. Mode, range and inversion
 * properties trigger recoloring unless IgnoreUpdatesOnPropertyChange is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;
using DentalData;
using DentalConfig;
using System.Collections.Concurrent;
using System.Windows.Threading;
using Xceed.Wpf.Toolkit;
using Color = System.Drawing.Color;
using Point = System.Drawing.Point;
using System.Linq.Expressions;

namespace DentalHelperLib
{
	public partial class IDistanceToAntagonists : IDisposable
	{
		/// <summary>
		/// Returns null when either argument is null, and false in special mode; otherwise it
		/// returns true when the interactive-session options rule this part out. Example: with
		/// InteractiveSessionIncludeOrthoPlans set to false, a part whose type is in
		/// OrthoPartsForAnOrthoRestorativePlan returns true.
		/// </summary>
		public static bool? IsPartExcludeDueToTreatmentPlanOptions(TreatmentPlanOptions to, ToothPart tp, bool IsSpecialMode)
		{
			if (to == null || tp == null) return null;
			var tpt = tp.PartType;
			bool isOrthoTpt = ToothPartTypeCollection.OrthoPartsForAnOrthoRestorativePlan.Contains(tpt);
			if (to != null && !IsSpecialMode)
			{
				// An option left unset (null) counts as included, so only an explicit false can
				// exclude anything.
				bool includeOrthoPlans = to.InteractiveSessionIncludeOrthoPlans ?? true;
				bool includeInitialSituation = to.InteractiveSessionIncludeInitialSituation ?? true;
				bool includeCrown = to.InteractiveSessionIncludeCrown ?? true;
				bool includeVeneer = to.InteractiveSessionIncludeVeneer ?? true;
				bool includeRestorations = to.InteractiveSessionIncludeRestorations ?? true;
				if (!includeOrthoPlans && isOrthoTpt) return true;
				if (!includeRestorations && ToothPartTypeCollection.Reconstructions.Contains(tp.PartType)) return true;
				if (includeOrthoPlans)
				{
					// Only when ortho plans are shown but the initial situation is hidden: a
					// non-ortho part that belongs to the pre-ortho state is dropped in the cases
					// below.
					if (!includeInitialSituation && !isOrthoTpt)
					{
						if (ToothPartTypeCollection.AdaptedToothOnVirtualPreparations.Join(ToothPartTypeCollection.RestorativeToothModelsBeforeAdaptation).Contains(tpt) ||
							tp.Tooth.GetPartByType(ToothPartTypeCollection.AdaptedToothOnVirtualPreparations.Intersection(ToothPartTypeCollection.OrthoPartsForAnOrthoRestorativePlan).Join(ToothPartTypeCollection.OrthoPlanRestorativeToothModels))!=null)
						{
							// The tooth already carries an ortho-plan part, so this non-ortho part
							// is hidden.
							if (tp.Tooth.GetPartByType(ToothPartTypeCollection.OrthoPartsForAnOrthoRestorativePlan) != null) return true;
							// Scan data, mirror frames and adapted lingual brackets are hidden
							// once any of the part's teeth has a distal virtual ortho bracket;
							// plain lingual brackets are hidden once any tooth has an adapted
							// lingual bracket.
							if (ToothPartTypeCollection.ScanDataOfJaw.Contains(tpt)  || tpt == DentalData.ToothPartType.MirrorFrame || tpt == DentalData.ToothPartType.LingualBracketAdapted)
							{
								if (tp.Teeth.Any(t => t[DentalData.ToothPartType.OrthoBracketDistalVirtual] != null)) return true;
							}
							else if (tpt == DentalData.ToothPartType.LingualBracket)
							{
								if (tp.Teeth.Any(t => t[DentalData.ToothPartType.LingualBracketAdapted] != null)) return true;
							}
						}
					}
				}
				// When only one of veneer or crown is hidden, a part of the hidden kind is
				// excluded only if its tooth also has a part of the shown kind. A tooth with just
				// a veneer keeps it, and a part with no tooth is never excluded here.
				if (!includeVeneer && includeCrown && ToothPartTypeCollection.AnyPartTypesThatContain_Veneer.Contains(tpt) && (tp.Tooth?.GetPartByType(ToothPartTypeCollection.AnyPartTypesThatContain_Crown)!=null))
				{
					return true;
				}
				if (!includeCrown && includeVeneer && ToothPartTypeCollection.AnyPartTypesThatContain_Crown.Contains(tpt) && (tp.Tooth?.GetPartByType(ToothPartTypeCollection.AnyPartTypesThatContain_Veneer) != null))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Only parts that are already tracked get re-marked. The membership test and the mark
		/// happen inside one lock.
		/// </summary>
		private void part_OnRenderEffectChanged(ViewerObject vo)
		{
			var part = vo as ToothPart;
			if (part == null || m_ToothPartsToDo == null) return;
			lock (m_ToothPartsToDo)
			{
				if (!m_ToothPartsToDo.ContainsKey(part)) return;
				MarkAsChanged(part, true);
			}
		}

		/// <summary>
		/// Reverses updateTexture for a part: it drops dependent event handlers, unsubscribes,
		/// restores the texture mode, removes texture unit 2 and disposes the part's to-do info.
		/// Parts that are not tracked are left untouched.
		/// </summary>
		private void removeObject(ToothPart part)
		{
			if (part == null || m_ToothPartsToDo == null) return;
			// The lock is released here and taken again below, so membership is checked once more
			// before Dispose.
			lock (m_ToothPartsToDo) { if (!m_ToothPartsToDo.ContainsKey(part)) return; }
			lock (_additionalPartsToRespectOnMeshChanging)
			{
				if (_additionalPartsToRespectOnMeshChanging.ContainsKey(part))
				{
					// Each part registered as depending on this one gets a chance to drop its
					// handler before the entry goes. Then the part itself is checked.
					_additionalPartsToRespectOnMeshChanging[part].ForEach(v=>RemoveAdditionalPartsToRespectOnMeshChangingEventHandlerIfNotNeccesaryAnyMore(v));
					_additionalPartsToRespectOnMeshChanging.Remove(part);
				}
				RemoveAdditionalPartsToRespectOnMeshChangingEventHandlerIfNotNeccesaryAnyMore(part);
			}
			part.OnMeshChanged -= part_OnMeshChanged;
			part.OnRenderEffectChanged -= part_OnRenderEffectChanged;
			// The texture and shader flag are reset unless events are ignored and no visualization
			// exists.
			if (!IgnoreEvents || _HasVisualizations) { 
				_textureModeBackup.RestoreAndRemove(part);
				part.SetDistanceShaderVisualizationEnabledFlag(2, false, true);
				part.RemoveTexture(2);
			}
			lock (m_ToothPartsToDo)
			{
				if (m_ToothPartsToDo.ContainsKey(part))
				{
					m_ToothPartsToDo[part].Dispose();
				}
				// Dropping a part changes the tooth set behind the deformable antagonist image, so
				// that information is flagged for rebuilding.
				m_DeformableAntagonistImageToothListInformationDirty = true;
				m_ToothPartsToDo.Remove(part);
				// _HasVisualizations is cleared once the last tracked part is gone.
				if (m_ToothPartsToDo.Count == 0)
				{
					_HasVisualizations = false;
				}
			}
		}

		/// <summary>
		/// Debounces visibility changes. The part's teeth are queued and the timer is restarted, so
		/// a burst of changes yields one update after the timer interval. Nothing happens before
		/// the timer exists.
		/// </summary>
		private void part_OnVisibilityChanged(ViewerObject obj)
		{
			if (_updateTimerOnVisibilityChanged == null) return;
			var part = obj as ToothPart;
			if (part == null) return;
			if (!IsVisualizationUpdateNecessaryOnVisibilityChanged(part)) return;
			var teeth=part.Teeth;
			if (teeth.Count > 0)
			{
				lock (_part_OnVisibilityChangedPendingTeeth)
				{
					foreach (var t in teeth) _part_OnVisibilityChangedPendingTeeth.Add(t);
				}
			}
			_updateTimerOnVisibilityChanged.Stop();
			_updateTimerOnVisibilityChanged.Start();
		}

		/// <summary>
		/// With the default true, every tracked part is retextured. With false, only parts that
		/// already have a texture in unit 2 are refreshed. The keys are copied under the lock so
		/// the loop does not enumerate the dictionary while updateTexture changes it.
		/// </summary>
		private void updateTextureOfCurrentParts(bool forceUpdateAllTexturesEvenThoseThatDoNotExistYet=true)
		{
			if (m_ToothPartsToDo == null) return;
			List<ToothPart> checkParts = null;
			lock (m_ToothPartsToDo)
			{
				checkParts = m_ToothPartsToDo.Keys.ToList();
			}
			foreach (var part in checkParts)
			{
				if (forceUpdateAllTexturesEvenThoseThatDoNotExistYet || part.GetTexture(2) != null)
				{
					updateTexture(part);
				}
			}
			_updateTextureOfCurrentPartsPending = false;
		}

		/// <summary>
		/// Chooses a texture variant for the current mode and writes every parameter into the
		/// texture name. The part's existing unit-2 texture is reused when its name matches
		/// exactly; otherwise a new texture is created. forceToResetGPUData becomes true when the
		/// old texture is missing, disabled or foreign, or when the variant family changes; the
		/// distance shader flag is then turned off and, with GPU acceleration, the part is marked
		/// changed.
		/// </summary>
		private void CreateAndSetNewFalseColorTextureForCurrentModeAndPart(ToothPart partToColor, bool forceToResetGPUData)
		{
			// The zero color is the part's diffuse material color with alpha 0. When CustomerID is
			// 0 it is black with alpha 0 instead.
			Color colorZero = Color.FromArgb(0, partToColor.RenderMaterial.ColorDiffuse);
			if (ApplicationSettingsProviderCAD.CustomerID == 0)
			{
				colorZero = Color.FromArgb(0, Color.Black);
			}
			string name = null;
			string oldTextureName = null;
			ITexture texWithoutGreen = null;
			var tex = partToColor.GetTexture(2);
			// Inversion applies only in special mode when neither GPU acceleration nor the range
			// image for scan data is in use.
			bool invert = IsSpecialMode && !GPUAccelerationEnabledAndUsedInCurrentMode && !IsInDistanceToScanDataModeAndUsingRangeImage;
			bool guseSignedDistanceInCurrentMode = false;
			// This reads the IncisalGuidance_Post entry whatever the current Mode is, and falls
			// back to false when the entry is missing.
			UseSignedDistanceInMode.TryGetValue(IDistanceToAntagonistVisualizationMode.IncisalGuidance_Post, out guseSignedDistanceInCurrentMode);
			if (tex != null)
			{
				oldTextureName = tex.Name;
				// A texture that has no name, has a zero dimension or width, or has a name not
				// starting with "DTA(" was not built by this method. It is treated as absent.
				if (string.IsNullOrEmpty(oldTextureName) || tex.Dimension == 0 || tex.Width == 0 || !oldTextureName.StartsWith("DTA("))
				{
					tex = null;
					oldTextureName = null;
					forceToResetGPUData = true;
				}
			}
			if (tex == null || !partToColor.IsTextureEnabled(2)) forceToResetGPUData = true;
			if (Mode == IDistanceToAntagonistVisualizationMode.FreeMode && DentalData.Config.ApplicationSettings.DistanceToAntagonistVisualizationModeFreeFalseColorCyanMappedToZero)
			{
				// The free range is negated and swapped. Example: _freeModeRange (-0.5, 0.3) gives
				// MinX -0.3 and MaxX 0.5, and the texture is created over that span.
				name = "DTA(FreeMode, Inv=" + invert + ", Color" + colorZero + ", TooFarAboveColor=" + TooFarAboveColor + ", MinX =" + (-_freeModeRange.Item2) + ",  MaxX=" + (-_freeModeRange.Item1) + ")";
				if (tex != null && oldTextureName==name)
				{
					texWithoutGreen = tex;
				}
				else
				{
					texWithoutGreen = ITexture.CreateFalseColorTexture1D(Scene, invert, colorZero, TooFarAboveColor, 0, true, -_freeModeRange.Item2, -_freeModeRange.Item1);
					if (texWithoutGreen != null) texWithoutGreen.Name = name;
					if (oldTextureName == null || !oldTextureName.StartsWith("DTA(FreeMode")) forceToResetGPUData = true;
				}
			}
			else if (Mode == IDistanceToAntagonistVisualizationMode.IncisalGuidance_Post && guseSignedDistanceInCurrentMode && DentalData.Config.ApplicationSettings.DistanceToAntagonistVisualizationModeFreeFalseColorCyanMappedToZero)
			{
				name = "DTA(SituPreOp, Inv=" + invert + ", Color" + colorZero + ", TooFarAboveColor=" + TooFarAboveColor + ", MinX =" + (-MinValue) + ",  MaxX=" + MaxValue + ")";
				if (tex != null && oldTextureName==name)
				{
					texWithoutGreen = tex;
				}
				else
				{
					// Unlike the free mode, this variant passes MinValue and MaxValue to the
					// texture unchanged.
					texWithoutGreen = ITexture.CreateFalseColorTexture1D(Scene, invert, colorZero, TooFarAboveColor, 0, true, MinValue, MaxValue);
					if (texWithoutGreen != null) texWithoutGreen.Name=name;
					if (oldTextureName == null || !oldTextureName.StartsWith("DTA(SituPreOp")) forceToResetGPUData = true;
				}
			}
			else if (Mode == IDistanceToAntagonistVisualizationMode.ToothReductionJoint || Mode== IDistanceToAntagonistVisualizationMode.ToothReductionJointFlipped)
			{
				// Ortho-reduced parts, virtual preparations and their base segmentation parts get
				// the opposite inversion from the other parts. Because the flag is part of the
				// name, both versions of the texture can exist side by side.
				if (ToothPartTypeCollection.OrthoReducedParts.Contains(partToColor.PartType) || ToothPartTypeCollection.VirtualPreparations.Contains(partToColor.PartType) || ToothPartTypeCollection.VirtualPreparationBaseSegmentationParts.Contains(partToColor.PartType)) { invert = !invert; }
				name = "DTA(ToothReductionWithoutGreen, Inv=" + invert + ", Color" + colorZero + ", TooFarAboveColor=" + TooFarAboveColor + ")";
				if (tex != null && oldTextureName==name)
				{
					texWithoutGreen = tex;
				}
				else
				{
					texWithoutGreen = ITexture.CreateFalseColorWithoutGreenTexture1D(Scene, invert, colorZero, TooFarAboveColor, 0, true);
					if (texWithoutGreen != null) texWithoutGreen.Name = name;
					if (oldTextureName == null || !oldTextureName.StartsWith("DTA(ToothReductionWithoutGreen")) forceToResetGPUData = true;
				}
			}
			else if (ModeUsesFalseColorBarWithoutGreen)
			{
				name = "DTA(WithoutGreen, Inv=" + invert + ", Color" + colorZero + ", TooFarAboveColor=" + TooFarAboveColor + ")";
				if (tex != null && oldTextureName==name)
				{
					texWithoutGreen = tex;
				}
				else
				{
					texWithoutGreen = ITexture.CreateFalseColorWithoutGreenTexture1D(Scene, invert, colorZero, TooFarAboveColor, 0, true);
					if (texWithoutGreen != null) texWithoutGreen.Name = name;
					if (oldTextureName == null || !oldTextureName.StartsWith("DTA(WithoutGreen")) forceToResetGPUData = true;
				}
			}
			else 
			{
				name = "DTA(Standard, Inv=" + invert + ", Color" + colorZero + ", TooFarAboveColor=" + TooFarAboveColor + ")";
				if (tex != null && oldTextureName == name)
				{
					texWithoutGreen = tex;
				}
				else
				{
					texWithoutGreen = ITexture.CreateFalseColorTexture1D(Scene, invert, colorZero, TooFarAboveColor, 0, true);
					if (texWithoutGreen != null) texWithoutGreen.Name = name;
					if (oldTextureName == null || !oldTextureName.StartsWith("DTA(Standard")) forceToResetGPUData = true;
				}
			}
			// The texture mode is backed up before the first texture is set, so removeObject can
			// restore it.
			_textureModeBackup.AddIfNeeded(partToColor);
			_HasVisualizations=true;
			// The texture is enabled in unit 2, blended with the material, clamped at the ends,
			// and does not override the material.
			partToColor.SetTexture(2, true,texWithoutGreen);
			partToColor.SetTextureMaterialMode(2, TextureMaterialMode.Blend);
			partToColor.SetTextureClamping(2, 0, true);
			partToColor.SetMaterialOverrideForTextures(2, false);
			if (forceToResetGPUData)
			{
				partToColor.SetDistanceShaderVisualizationEnabledFlag(2, false, true);
				if (GPUAccelerationEnabledAndUsedInCurrentMode) MarkAsChanged(partToColor, false);
			}
		}

		/// <summary>
		/// Does nothing while events are ignored or there is no scene. A new part gets fresh to-do
		/// info and flags the tooth list dirty; a known part is marked changed instead. The texture
		/// is built only when the DistanceToAntagonistsUseTextures setting is on.
		/// </summary>
		private void updateTexture(ToothPart partToColor)
		{
			if (IgnoreEvents|| Scene == null) return;
			if (partToColor == null || m_ToothPartsToDo == null) return;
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
			if(DentalData.Config.ApplicationSettings.DistanceToAntagonistsUseTextures)CreateAndSetNewFalseColorTextureForCurrentModeAndPart(partToColor, false);
			// Removing each handler before adding it keeps a single subscription even when this
			// method runs many times for the same part.
			partToColor.OnMeshChanged -= part_OnMeshChanged;
			partToColor.OnMeshChanged += part_OnMeshChanged;
			partToColor.OnRenderEffectChanged -= part_OnRenderEffectChanged;
			partToColor.OnRenderEffectChanged += part_OnRenderEffectChanged;
			InvokeTextureChanged();
		}

		/// <summary>
		/// The range is stored only when it differs; the first call always stores it. Textures are
		/// rebuilt only in FreeMode with the cyan-at-zero setting, because only that variant
		/// encodes the range. While updates or events are suppressed, only the pending flag is set.
		/// </summary>
		public void SetFreeModeRange(double min, double max)
		{
			if (_freeModeRange == null || _freeModeRange.Item1 != min || _freeModeRange.Item2 != max)
			{
				_freeModeRange = Tuple.Create(min, max);
				if (m_ToothPartsToDo == null) return;
				if (Mode == IDistanceToAntagonistVisualizationMode.FreeMode && DentalData.Config.ApplicationSettings.DistanceToAntagonistVisualizationModeFreeFalseColorCyanMappedToZero)
				{
					_updateTextureOfCurrentPartsPending = true;
					if (!IgnoreUpdatesOnPropertyChange && !IgnoreEvents)
					{
						// false limits the rebuild to parts that are already textured.
						updateTextureOfCurrentParts(false);
					}
				}
			}
		}
		/// <summary>
		/// Creates the render-priority timer on first use. Its interval is 1 ms with GPU
		/// acceleration and otherwise the configured delay in milliseconds. With fast updates on, a
		/// changed part only "moved" when just its transform changed and its pose relative to its
		/// jaw still equals the one stored at the last generation of the static antagonist images;
		/// otherwise it makes its jaw "dirty". Each call counts a request and restarts the timer,
		/// so bursts of changes coalesce.
		/// </summary>
		private void antagonist_OnMeshChanged(ViewerObject objThatChanged, bool MeshCoordinateSystemTransformationChanged, bool VertexPositionDataChanged, bool TriangleIndexDataChanged, int MeshChangeIdentifier, ref bool sendLaterAgainPlease)
		{
			if (m_Jaw == null || m_ToothPartsToDo == null) return;
			if (_antaTimer == null)
			{
				_antaTimer = new DispatcherTimer(DispatcherPriority.Render);
				_antaTimer.Interval = new TimeSpan(0, 0, 0, 0, GPUAccelerationEnabledAndUsedInCurrentMode ? 1 : DentalData.Config.ApplicationSettings.DistanceToAntagonistUpdateOnAntagonistDelay);
				_antaTimer.Tick += _antaTimer_Tick;
			}
			if (DentalData.Config.ApplicationSettings.DistanceToAntagonistFastUpdateOnAntagonistMovement)
			{
				var part = objThatChanged as ToothPart;
				if (part!=null && part.Tooth!=null )
				{
					bool forceAlreadyUpdateNOW = DentalData.Config.ApplicationSettings.DistanceToAntagonistFastUpdateOnAntagonistMovementPreserveInitialImages && !VertexPositionDataChanged && !TriangleIndexDataChanged;
					if (forceAlreadyUpdateNOW)
					{
						// A part with an unknown side, a disposed part or a part with no triangles
						// cannot be compared, so it takes the dirty path.
						if (!part.IsLower.HasValue || part.IsDisposedViewerObject || part.TriangleCount==0)
						{
							forceAlreadyUpdateNOW = false;
						}
						else
						{
							var matrix = part.MatrixToWorld;
							bool isLower = part.IsLower.Value;
							Matrix4 matrixRelToJawOld = Matrix4.Zero;
							// A lower part is looked up in the dictionary and lock named for the
							// upper jaw, and an upper part in those named for the lower jaw. A
							// missing entry counts as identity.
							lock (isLower ? _GetStaticAntagonistImagesForJawUpperLock : _GetStaticAntagonistImagesForJawLowerLock)
							{
								var dic = isLower ? m_NonDeformableAntagonistMatricesOnLastGenerationRelativeToCurrentJawMatrixUpperJaw : m_NonDeformableAntagonistMatricesOnLastGenerationRelativeToCurrentJawMatrixLowerJaw;
								if (dic==null || !dic.TryGetValue(part.ViewerObjectID,out matrixRelToJawOld))
								{
									matrixRelToJawOld = Matrix4.Identity;
								}
							}
							if (forceAlreadyUpdateNOW)
							{
								// The part's world matrix is made relative to its current jaw. A
								// near-equal matrix becomes exact identity, which avoids rounding
								// from the inverse. Example: a part that only moved together with
								// its jaw keeps the same relative matrix and takes the moved path.
								var jawMatrix = part.CurrentJawTransformation;
								var invJawMatrix = jawMatrix.isIdentity ? Matrix4.Identity : jawMatrix.Inverse();
								if (matrix.isAlmostEqual_SinglePrecision(jawMatrix))
								{
									matrix = Matrix4.Identity;
								}
								else
								{
									matrix *= invJawMatrix;
								}
								if (!matrix.isAlmostEqual_SinglePrecision(matrixRelToJawOld))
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
					if (forceAlreadyUpdateNOW)
					{
						// A part not known to be lower flags the lower jaw, and one not known to
						// be upper flags the upper jaw. A part whose side is unknown flags
						// neither.
						if (!part.IsLower.GetValueOrDefault(true))
						{
							_antaTimerLowerMovedOrDirty = true;
							m_NonDeformableAntagonistImageLowerMoved = true;
						}
						if (!part.IsUpper.GetValueOrDefault(true))
						{
							_antaTimerUpperMovedOrDirty = true;
							m_NonDeformableAntagonistImageUpperMoved = true;
						}
					}
					else
					{
						if (!part.IsLower.GetValueOrDefault(true))
						{
							m_NonDeformableAntagonistImageLowerDirty = true;
							_antaTimerLowerMovedOrDirty = true;
						}
						if (!part.IsUpper.GetValueOrDefault(true))
						{
							m_NonDeformableAntagonistImageUpperDirty = true;
							_antaTimerUpperMovedOrDirty = true;
						}
					}
				}
			}
			
			// Every call raises the request count and restarts the timer, so the tick runs only
			// after the changes stop for one interval.
			_antaTimerToDo++; _antaTimer.Stop(); _antaTimer.Start();
		}

		private DispatcherTimer _antaTimer = null;
		/// <summary>
		/// _antaTimerToDo counts requests, and _antaTimerDone holds the count that the last tick
		/// handled.
		/// </summary>
		private uint _antaTimerToDo = 0;
		private uint _antaTimerDone = 0;
		/// <summary>
		/// These per-jaw flags collect the movement and dirty notices between ticks and are cleared
		/// after a tick processes them.
		/// </summary>
		private bool _antaTimerLowerMovedOrDirty = false;
		private bool _antaTimerUpperMovedOrDirty = false;
		/// <summary>
		/// Runs once per burst because it stops the timer. It returns early when no new request
		/// arrived and no side flag is set. Without fast updates it schedules a full update;
		/// otherwise, under the lock and only if parts are tracked, it marks both jaws (null), the
		/// lower jaw only (false) or the upper jaw only (true).
		/// </summary>
		private void _antaTimer_Tick(object sender, EventArgs e)
		{
			if (m_Jaw == null || m_ToothPartsToDo == null) return;
			if (_antaTimer == null) return;
			_antaTimer.Stop();
			if (m_Jaw == null) return;
			if (_antaTimerToDo == _antaTimerDone && !_antaTimerLowerMovedOrDirty && !_antaTimerUpperMovedOrDirty) return;
			_antaTimerDone = _antaTimerToDo;

			if (!DentalData.Config.ApplicationSettings.DistanceToAntagonistFastUpdateOnAntagonistMovement)
			{
				UpdateEverythingSoon(false);
			}
			else if (m_ToothPartsToDo != null)
			{
				if (m_NonDeformableAntagonistImageLowerDirty == true || m_NonDeformableAntagonistImageLowerMoved == true || _antaTimerLowerMovedOrDirty || m_NonDeformableAntagonistImageUpperDirty == true || m_NonDeformableAntagonistImageUpperMoved == true || _antaTimerUpperMovedOrDirty)
				{
					lock (m_ToothPartsToDo)
					{
						var checkParts = new List<ToothPart>(m_ToothPartsToDo.Keys);
						if (checkParts.Count > 0)
						{
							// Keeps the request counter exactly one ahead of the done counter.
							// Example: m_ToDo 7 and m_ToDoDone 5 give m_ToDo 6; a lower m_ToDo is
							// left as it is.
							if (m_ToDo >= m_ToDoDone) m_ToDo = m_ToDoDone + 1;
							if ((m_NonDeformableAntagonistImageLowerDirty == true || m_NonDeformableAntagonistImageLowerMoved == true || _antaTimerLowerMovedOrDirty) && (m_NonDeformableAntagonistImageUpperDirty == true || m_NonDeformableAntagonistImageUpperMoved == true || _antaTimerUpperMovedOrDirty))
							{
								MarkAsChangedJaw(null, true);
							}
							else if (m_NonDeformableAntagonistImageLowerDirty == true || m_NonDeformableAntagonistImageLowerMoved == true || _antaTimerLowerMovedOrDirty)
							{
								MarkAsChangedJaw(false, true);
							}
							else if (m_NonDeformableAntagonistImageUpperDirty == true || m_NonDeformableAntagonistImageUpperMoved == true || _antaTimerUpperMovedOrDirty)
							{
								MarkAsChangedJaw(true, true);
							}
						}
					}
				}
			}
			_antaTimerUpperMovedOrDirty = false;
			_antaTimerLowerMovedOrDirty = false;
		}
		/// <summary>
		/// Any change in the articulator result triggers a full update.
		/// </summary>
		private void m_Jaw_OnArticulatorResultChanged(object sender, ArticulatorEventArgs e)
		{
			UpdateEverythingSoon(true);

		}

		/// <summary>
		/// True while this instance ignores events or while the global counter is positive.
		/// Switching it back to false, with no global suppression in effect, schedules a full
		/// update so that changes missed in the meantime are picked up.
		/// </summary>
		public bool IgnoreEvents
		{
			get { return m_IgnoreEvents || g_IgnoreEventsGlobalCounter > 0; }
			set
			{
				if (m_IgnoreEvents == value) return;
				m_IgnoreEvents = value;
				if (!m_IgnoreEvents && g_IgnoreEventsGlobalCounter<=0)
				{
					UpdateEverythingSoon(true);
				}
			}
		}
		public bool IsTemporaryDisabled
		{
			get { return IsGloballyTemporaryDisabled; }
		}
		public static bool IsGloballyTemporaryDisabled
		{
			get { return g_IgnoreEventsGlobalCounter > 0; }
		}

		/// <summary>
		/// A weak reference is held, so this static does not keep the instance alive; the getter
		/// returns null once the instance is collected.
		/// </summary>
		public static IDistanceToAntagonists ActiveDistanceToAntagonists
		{
			get { return m_ActiveDistanceToAntagonistsRef?.Target as IDistanceToAntagonists; }
			private set
			{
				if (value == null)
				{
					m_ActiveDistanceToAntagonistsRef = null;
					return;
				}
				m_ActiveDistanceToAntagonistsRef = new WeakReference(value);
			}
		}

		/// <summary>
		/// Like MinValue, MaxValue and Inverted below, this recolors only on a real change and only
		/// when IgnoreUpdatesOnPropertyChange is off.
		/// </summary>
		public Vec3 UserNormal {
			get
			{
				return _userNormal;
			}
			set
			{
				if (_userNormal != value)
				{
					_userNormal = value;
					if (!IgnoreUpdatesOnPropertyChange)
					{
						updateFalseColors();
					}
				}
			}
		}

		public double MinValue
		{
			get { return m_MinValue; }
			set {
				if (m_MinValue != value)
				{ 
					m_MinValue = value;
					if (!IgnoreUpdatesOnPropertyChange)
					{
						updateFalseColors();
					}
				}
			}
		}
		public double MaxValue
		{
			get { return m_MaxValue; }
			set {
				if (m_MaxValue != value)
				{
					m_MaxValue = value;
					if (!IgnoreUpdatesOnPropertyChange)
					{
						updateFalseColors();
					}
				}
			}
		}

		public bool Inverted
		{
			get { return m_Inverted; }
			set {
				if (m_Inverted != value)
				{
					m_Inverted = value;
					if (!IgnoreUpdatesOnPropertyChange)
					{
						updateFalseColors();
					}
				}
			}
		}

		public static IDistanceToAntagonistVisualizationMode? LastVisualizationModeWithActualColoredParts
		{
			get { return g_LastVisualizationModeWithActualColoredParts; }
		}
		/// <summary>
		/// Forgets the mode of the last visualization that actually colored parts.
		/// </summary>
		public static void ClearProjectRelatedStates()
		{
			g_LastVisualizationModeWithActualColoredParts = null;

		}
		/// <summary>
		/// True only for a set mode other than NoVisualization that is not one of the three
		/// antagonist or adjacent modes. A null or NoVisualization mode gives null, which compares
		/// unequal to false, so it counts as neither special nor antagonist.
		/// </summary>
		public bool IsSpecialMode
		{
			get { return VisualizationModeIsDistanceToAntagonistOrDistanceToAdjacent(m_VisualizationMode) == false; }
		}
		public static bool? VisualizationModeIsDistanceToAntagonistOrDistanceToAdjacent(IDistanceToAntagonistVisualizationMode? m)
		{
			//distance to adjacent also regarded as antagonist
			if ((m == null || m == IDistanceToAntagonistVisualizationMode.NoVisualization)) return null;
			// The two adjacent frequency modes and FreeMode count as antagonist or adjacent; every
			// other real mode returns false.
			if (m == IDistanceToAntagonistVisualizationMode.DistanceToAdjacentDeepFrequencyFree || m == IDistanceToAntagonistVisualizationMode.DistanceToAdjacentFrequencyFree || m == IDistanceToAntagonistVisualizationMode.FreeMode) return true;
			return false;
		}
		public bool ModeIsDistanceToAntagonistOrDistanceToAdjacent
		{
			get { return VisualizationModeIsDistanceToAntagonistOrDistanceToAdjacent(m_VisualizationMode) == true; }
		}
		public bool ModeUsesRangeImages
		{
			get { return ModeIsDistanceToAntagonistOrDistanceToAdjacent || IsInDistanceToScanDataModeAndUsingRangeImage; }
		}
		public bool ModeUsesDeformableAntagonistImage
		{
			get { return !IsSpecialMode; }
		}
		/// <summary>
		/// Outside special mode this is always false. In special mode the per-mode table decides,
		/// and a missing entry means unsigned.
		/// </summary>
		public bool ModeUsesSignedDistance
		{
			get
			{
				if (!IsSpecialMode) return false;
				return UseSignedDistanceInMode.ContainsKey(Mode) ? UseSignedDistanceInMode[Mode] : false; 
			}
		}

		public bool DistanceToAntagonistUseRangeImageInDistanceToScanData
		{
			get;
			set;
		}
		public bool IsInDistanceToScanDataModeAndUsingRangeImage { 
			get { return Mode == IDistanceToAntagonistVisualizationMode.DistanceToScanData && DistanceToAntagonistUseRangeImageInDistanceToScanData; } 
		}

		/// <summary>
		/// Follows the branch order of CreateAndSetNewFalseColorTextureForCurrentModeAndPart. The
		/// two cyan-at-zero cases use the green palette, tooth-reduction modes always go without
		/// green, and every other mode follows the application setting.
		/// </summary>
		public bool ModeUsesFalseColorBarWithoutGreen { get {
				bool guseSignedDistanceInCurrentMode = false;
				UseSignedDistanceInMode.TryGetValue(IDistanceToAntagonistVisualizationMode.IncisalGuidance_Post, out guseSignedDistanceInCurrentMode);
				if (Mode == IDistanceToAntagonistVisualizationMode.FreeMode && DentalData.Config.ApplicationSettings.DistanceToAntagonistVisualizationModeFreeFalseColorCyanMappedToZero) return false;
				if (Mode == IDistanceToAntagonistVisualizationMode.IncisalGuidance_Post && guseSignedDistanceInCurrentMode && DentalData.Config.ApplicationSettings.DistanceToAntagonistVisualizationModeFreeFalseColorCyanMappedToZero) return false;
				if (Mode == IDistanceToAntagonistVisualizationMode.ToothReductionJoint || Mode == IDistanceToAntagonistVisualizationMode.ToothReductionJointFlipped) return true;
				return DentalData.Config.ApplicationSettings.DistanceToAntagonistUseFalseColorWithoutGreen;
			} }
	}
}
