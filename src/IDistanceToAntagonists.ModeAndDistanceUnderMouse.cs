/*
 * Computes and reports the distance under the mouse for the current distance visualization mode,
 * and keeps mode, false-color and cleanup state for an IDistanceToAntagonists instance. Scene
 * mouse events feed UpdateDistanceUnderMouse. Range-image modes sample the antagonist images of
 * the teeth that depend on the hovered part. Other special modes instead search for the nearest
 * point on the target objects from GetObjectsForVisualization, via FindNearestPoint. Property
 * setters such as Mode, MinValue or IsUpdateDistanceUnderMouse schedule recomputation unless
 * IgnoreUpdatesOnPropertyChange is set. Cleanup and Dispose undo the event subscriptions, and only
 * Dispose clears the static active-instance reference.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Windows.Threading;
using System.Drawing.Imaging;
using System.Collections.Concurrent;
using GalaSoft.MvvmLight;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalHelperLib;
using DentalServices;
using DentalProcessors.Models.Interface;
using System.Diagnostics;

namespace DentalHelperLib
{
    public partial class IDistanceToAntagonists : IDisposable
    {
        #region GlobalStateAccess
        /// <summary>
        /// Held through a WeakReference, so the static slot does not keep the instance alive; once
        /// the instance is collected the getter yields null, the same as when nothing was set.
        /// </summary>
        public static IDistanceToAntagonists? ActiveDistanceToAntagonists
		{
			get
			{
				WeakReference? r = m_ActiveDistanceToAntagonistsRef;
				if (r != null)
				{
					return r.Target as IDistanceToAntagonists;
				}
				return null;
			}
			private set
			{
				// Assigning null drops the WeakReference itself instead of wrapping null.
				if (value == null)
				{
					m_ActiveDistanceToAntagonistsRef = null;
				}
				else
				{
					m_ActiveDistanceToAntagonistsRef = new WeakReference(value);
				}
			}
		}
		#endregion


		#region <FalseColoring>
		//---------------------------------- false coloring ------------------------------------
		public Vec3 UserNormal
		{
			get
			{
				return _userNormal;
			}
			// Recolors only on an actual change and only when IgnoreUpdatesOnPropertyChange is
			// false; with the flag set, this setter does not refresh the colors. MinValue,
			// MaxValue and Inverted follow the same rule.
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
			get
			{
				return m_MinValue;
			}
			set
			{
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
			get
			{
				return m_MaxValue;
			}
			set
			{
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
			get
			{
				return m_Inverted;
			}
			set
			{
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
			get
			{
				return g_LastVisualizationModeWithActualColoredParts;
			}
		}

		/// <summary>
		/// Resets the static record of the last mode that produced colored parts, so a value from
		/// one project is not seen by the next.
		/// </summary>
		public static void ClearProjectRelatedStates()
		{
			g_LastVisualizationModeWithActualColoredParts = null;
		}

		public bool IsSpecialMode
		{
			get
			{
				// The helper returns null for no mode or None; "?? true" turns that into true and
				// the negation into false, so None is not special. The distance-to-antagonist and
				// distance-to-adjacent modes also give false; every other mode gives true.
				return !(VisualizationModeIsDistanceToAntagonistOrDistanceToAdjacent(m_VisualizationMode) ?? true);
			}
		}

		/// <summary>
		/// Tri-state result: null for no mode or None, true for DistanceToAdjacent and both
		/// DistanceToAntagonistIn modes, false for every other mode.
		/// </summary>
		public static bool? VisualizationModeIsDistanceToAntagonistOrDistanceToAdjacent(IDistanceToAntagonistVisualizationMode? m)
		{
			if (m == null || m == IDistanceToAntagonistVisualizationMode.None)
			{
				return null;
			}
			if (
				m == IDistanceToAntagonistVisualizationMode.DistanceToAdjacent
				|| m == IDistanceToAntagonistVisualizationMode.DistanceToAntagonistInUpper
				|| m == IDistanceToAntagonistVisualizationMode.DistanceToAntagonistInLower
				)
			{
				return true;
			}
			return false;
		}

		public bool ModeIsDistanceToAntagonistOrDistanceToAdjacent
		{
			get
			{
				return VisualizationModeIsDistanceToAntagonistOrDistanceToAdjacent(m_VisualizationMode) == true;
			}
		}

		public bool ModeUsesRangeImages
		{
			get
			{
				return ModeIsDistanceToAntagonistOrDistanceToAdjacent || IsInDistanceToScanDataModeAndUsingRangeImage;
			}
		}

		public bool ModeUsesDeformableAntagonistImage
		{
			get
			{
				return !IsSpecialMode;
			}
		}

		/// <summary>
		/// Signed distances apply only to special modes that have an entry in
		/// UseSignedDistanceInMode; a missing entry counts as unsigned.
		/// </summary>
		public bool ModeUsesSignedDistance
		{
			get
			{
				if (!IsSpecialMode)
				{
					return false;
				}

				if (!UseSignedDistanceInMode.ContainsKey(this.Mode))
				{
					return false;
				}

				return UseSignedDistanceInMode[this.Mode];
			}
		}

		// by default: ModeUsesSignedDistanceAndCanIgnoreGreenIfApplicable
		// Note: Must be set to "false" if the user decided to use range images in that mode.
		// If the visualization is done in the first mode with actual colored parts, this setting must not be read but be set to "true"
		public bool DistanceToAntagonistUseRangeImageInDistanceToScanData { get; set; }

		public bool IsInDistanceToScanDataModeAndUsingRangeImage
		{
			get
			{
				return Mode == IDistanceToAntagonistVisualizationMode.DistanceToScanData && DistanceToAntagonistUseRangeImageInDistanceToScanData;
			}
		}

		public bool ModeUsesFalseColorBarWithoutGreen
		{
			get
			{
				bool ModeUsesSignedDistanceAndCanIgnoreGreenIfApplicable = false;
				// This looks up the DistanceToAbutment entry whatever the current mode is; the
				// flag is only used in the DistanceToAbutment check below.
				UseSignedDistanceInMode.TryGetValue(IDistanceToAntagonistVisualizationMode.DistanceToAbutment, out ModeUsesSignedDistanceAndCanIgnoreGreenIfApplicable);

				// The checks run in order: the cyan-at-zero setting keeps green for
				// DistanceToAntagonistInLower, and for signed DistanceToAbutment. The bar modes
				// always drop green. Every other mode follows
				// DistanceToAntagonistUseFalseColorWithoutGreen.
				if (this.Mode == IDistanceToAntagonistVisualizationMode.DistanceToAntagonistInLower && Config.ApplicationSettings.DistanceToAntagonistVisualizationModeFreeFalseColorCyanMappedToZero)
				{
					return false;
				}
				if (this.Mode == IDistanceToAntagonistVisualizationMode.DistanceToAbutment && ModeUsesSignedDistanceAndCanIgnoreGreenIfApplicable && Config.ApplicationSettings.DistanceToAntagonistVisualizationModeFreeFalseColorCyanMappedToZero)
				{
					return false;
				}


				if (this.Mode == IDistanceToAntagonistVisualizationMode.BarDistanceToAnatomicInLower || this.Mode == IDistanceToAntagonistVisualizationMode.BarDistanceToAnatomicInUpper)
				{
					// third color red needed!
					return true;
				}
				return Config.ApplicationSettings.DistanceToAntagonistUseFalseColorWithoutGreen;
			}
		}



		public IDistanceToAntagonistVisualizationMode Mode
		{
			get
			{
				return m_VisualizationMode;
			}
			set
			{
				// Both flags are taken before the mode changes, so the comparisons below see old
				// against new.
				var old_value_gpu = GPUAccelerationEnabledAndUsedInCurrentMode;
				var old_value_special = IsSpecialMode;
				if (m_VisualizationMode != value)
				{
					m_VisualizationMode = value;
					// Any real mode change marks the textures of the current parts for update,
					// even when nothing else is reset.
					this._updateTextureOfCurrentPartsPending = true;

					var gpu_acc_changed_to_true_on_update = false;

					if (old_value_gpu != GPUAccelerationEnabledAndUsedInCurrentMode)
					{
						gpu_acc_changed_to_true_on_update = true;
					}

					// Staying inside the special modes still counts as a change, because each
					// special mode can need different data. A switch from Special to
					// DistanceToAdjacent resets too, because old_value_special differs.
					if (old_value_special != IsSpecialMode || IsSpecialMode)
					{
						gpu_acc_changed_to_true_on_update = true;
						// some property specific to the special visualization mode has "possibly" changed. Need updating.
						resetAllTexturesOnNextUpdate = true;
					}

					if (gpu_acc_changed_to_true_on_update && _antaTimer != null)
					{
						// kill! it will restart soon in UpdateEverthing
						_antaTimer.Stop();
						_antaTimer = null;
					}

					// The argument is true when the GPU usage or special state changed. In that
					// case _antaTimer was just dropped, and the check below recreates it right
					// after the mode-changed event.
					UpdateEverythingSoon(gpu_acc_changed_to_true_on_update);	// all means all!

					InvokeDistanceToAntagonistsModeChanged();

					if (gpu_acc_changed_to_true_on_update)
					{
						// to update the new _antaTimer
						updateByTimer_CheckChanged(null, null);
					}
				}
			}
		}


		public void updateFalseColors()
		{
			// The three-argument overload recomputes the colors; the texture-changed event follows
			// so listeners redraw with the new colors.
			updateFalseColors(false, false, false);
            InvokeTextureChanged();
        }
		#endregion


		private void ClearAdditionalPartsToRespectOnMeshChanging()
		{
			if (_additionalPartsToRespectOnMeshChanging != null)
			{
				// The lock on the dictionary guards against concurrent changes. Every viewer
				// object in every list is unsubscribed before the lists and then the dictionary
				// are emptied. A new delegate instance can remove the handler because delegate
				// equality compares target and method.
				lock (_additionalPartsToRespectOnMeshChanging)
				{
					foreach (ToothPart k in _additionalPartsToRespectOnMeshChanging.Keys)
					{
						foreach (ViewerObject m in _additionalPartsToRespectOnMeshChanging[k])
						{
							m.OnMeshChanged -= new OnMeshChangedEvent(_additionalPartsToRespectOnMeshChanging_part_OnMeshChanged);
						}
						_additionalPartsToRespectOnMeshChanging[k].Clear();
					}
					_additionalPartsToRespectOnMeshChanging.Clear();
				}
			}
		}

		/// <summary>
		/// Unsubscribes obj only when it is neither a key nor in any list of the tracked parts. It
		/// returns false for null or still-tracked objects, and true when the handler was removed.
		/// </summary>
		private bool RemoveAdditionalPartsToRespectOnMeshChangingEventHandlerIfNotNeccesaryAnyMore(ViewerObject? obj)
		{
			if (obj == null)
			{
				return false;
			}

			if (_additionalPartsToRespectOnMeshChanging != null)
			{
				lock (_additionalPartsToRespectOnMeshChanging)
				{
					foreach (ToothPart k in _additionalPartsToRespectOnMeshChanging.Keys)
					{
						if (k == obj)
						{
							// do nothing
							return false;
						}

						if (_additionalPartsToRespectOnMeshChanging[k].Contains(obj))
						{
							// do nothing
							return false;
						}
					}
				}
			}

			obj.OnMeshChanged -= new OnMeshChangedEvent(_additionalPartsToRespectOnMeshChanging_part_OnMeshChanged);
			return true;
		}


		#region destruction
		public void Cleanup(bool for_dispose)
        {
            try
            {
                bool active = false;
                // Remembers whether the timer was running so it can be restarted at the end when
                // this is not a dispose.
                if (_Timer != null)
                {
                    active = _Timer.IsEnabled;
                    _Timer.Stop();
                }


                DestroyAllAntagonistImages();

                DestroySegmentedInlayCaches();

                if (m_ToothPartsToDo != null)
                {
                    lock (m_ToothPartsToDo)
                    {
                        // A copy of the keys is enumerated, so removing each part cannot disturb
                        // enumeration of the dictionary; the dictionary is cleared afterwards.
                        foreach (ToothPart tp in new List<ToothPart>(m_ToothPartsToDo.Keys))
                        {
                            this.removeObject(tp);
                        }
                        m_ToothPartsToDo.Clear();
                    }
                    _HasVisualizations = false;
                }

                ClearAdditionalPartsToRespectOnMeshChanging();

                if (ApplicationSettingsProviderCAD.CustomerID == 0)
                {
                    // RestoreAndRemoveAll runs in both branches. Only when CustomerID is 0 does
                    // Trace.Assert also check that it returned 0.
                    Trace.Assert(_textureModeBackup.RestoreAndRemoveAll() == 0);
                }
                else
                {
                    _textureModeBackup.RestoreAndRemoveAll();
                }

                Scene = null;
                
                // Passing null clears the distance display; the method returns early when
                // under-mouse updates are off.
                UpdateDistanceUnderMouse(null);

                if (_Timer != null)
                {
                    // Restart only if the timer was running before and the object lives on;
                    // Dispose passes true and also nulls _Timer first.
                    if (active && !for_dispose)
                    {
                        _Timer.Start();
                    }
                }
            }
            finally
            {
                // The finally detaches the jaw and part events even if the cleanup steps above
                // throw, so the jaw no longer calls back into this instance.
                if (m_Jaw != null)
                {
                    m_Jaw.OnArticulatorResultChanged -= new ArticulatorChangedEventHandler(m_Jaw_OnArticulatorResultChanged);
                    m_Jaw.OnToothChanged -= new ToothChangedEventHandler(m_Jaw_OnToothChanged);
                    m_Jaw.OnToothPartChanged -= new ToothPartChangedEventHandler(m_Jaw_OnToothChanged);
                    m_Jaw.OnTreatmentPlanOptionsChanged -= this.M_Jaw_OnTreatmentPlanOptionsChanged;
	                
	                foreach (ToothPart tp in GetAllPossibleAntagonistScanDataParts(m_Jaw))
	                {
		                tp.OnMeshChanged -= new OnMeshChangedEvent(antagonist_OnMeshChanged);
	                }
                    AttachOrDetachVisibilityChangedEventForAllPartsInJaw(false);
                }
            }
        } // void Cleanup()

        public static List<ToothPart> GetAllPossibleAntagonistScanDataParts(Jaw jaw)
        {
	        return GetAllPossibleAntagonistScanDataParts(jaw, null);
        }

        public ToothPartTypeCollection SituPreOpTo
        {
            get
            {
                return PartsForVisualizationOfVisibleReconstructionsInThatOrder;
            }
        }



        public ToothPartTypeCollection AnglesToAxisVisualizeFrom
        {
			get
			{
				// Order of the joined collections: bottoms, then the reconstruction parts in their
				// configured order, then preparations.
				return ToothPartTypeCollection.Bottoms.Join(PartsForVisualizationOfVisibleReconstructionsInThatOrder).Join(ToothPartTypeCollection.Preparations);
			}
        }
        
        public ToothPartTypeCollection DistanceToScanDataVisualizeFrom
        {
	        get
	        {
		        return _NonDeformableToothPartTypesInStaticImages_For_DistanceToScanData;
	        }
        }

        public ToothPartTypeCollection DistanceToScanDataVisualizeTo
        {
            // scan data with color texture as dependency! 
            get
            {
                // A new collection is built on every read.
                return new ToothPartTypeCollection(
                        ToothPartTypeCollection.Reconstructions,
                        ToothPartTypeCollection.BarPartsWithMerged,
                        ToothPartTypeCollection.MergedParts,
                        ToothPartTypeCollection.PartsWithSecondaryInsertionAxis
                    );
            }
        }

		public ToothPartTypeCollection BarDistanceToAnatomicVisualizeFrom
		{
		    get
		    {
			    return _BarDistanceToAnatomicVisualizeFrom;
		    }
		}
		
		public ToothPartTypeCollection BarDistanceToAnatomicVisualizeTo
		{
			get
			{
			    return ToothPartTypeCollection.BarPartsWithMerged;
			}
        }


        public ToothPartTypeCollection DistanceToAbutmentVisualizeFrom
        {
	        get
	        {
		        return new ToothPartTypeCollection(ToothPartType.InsertionAxis);
	        }
        }

        public ToothPartTypeCollection DistanceToAbutmentVisualizeTo
        {
            get
            {
                return ToothPartTypeCollection.AnatomicParts;
            }
        }

		public static ToothPartTypeCollection NonDeformableToothPartTypesInStaticImages { get; set; }

		/// <summary>
		/// A non-null argument keeps only upper (true) or lower (false) teeth, and skips teeth
		/// whose IsUpper is unknown; null takes all teeth. Parts of the
		/// NonDeformableToothPartTypesInStaticImages types are added once each. Treatment plan
		/// options can exclude a part, and a null answer from that check counts as not excluded. A
		/// null jaw gives an empty list.
		/// </summary>
		public static List<ToothPart> GetAllPossibleAntagonistScanDataParts(Jaw jaw, bool? upper_true_lower_false_both_null)
		{
			List<ToothPart> dependsOn = new List<ToothPart>();

            if (jaw == null)
			{
				return dependsOn;
			}

			TreatmentPlanOptions opt = jaw.TreatmentPlanOptions;

			foreach (Tooth t in jaw.Teeth)
            {
				if (upper_true_lower_false_both_null != null)
                {
	                if (t.IsUpper==null)
	                {
		                continue;
	                }

	                if (t.IsUpper.Value != upper_true_lower_false_both_null.Value)
	                {
		                continue;
	                }
                }

                foreach (ToothPart p in t.GetAllPartsByType(NonDeformableToothPartTypesInStaticImages))
                {
	                if (p != null)
	                {
		                if (!dependsOn.Contains(p))
		                {
			                if (!(IsPartExcludeDueToTreatmentPlanOptions(opt, p, false) ?? false))
			                {
				                dependsOn.Add(p);
			                }
		                }
	                }
                }
            }
            return dependsOn;
		}

        #endregion


        public bool IsUpdateDistanceUnderMouse
        {
            get
            {
                // The application setting overrides the stored flag: when the feature is disabled
                // the getter reports false, and the setter forces the flag off.
                if (!Config.ApplicationSettings.DistanceToAntagonistShowDistanceUnderMouse)
                {
	                return false;
                }
                return _IsUpdateDistanceUnderMouse;
            }
            set
            {
                if (!Config.ApplicationSettings.DistanceToAntagonistShowDistanceUnderMouse)
                {
	                this._IsUpdateDistanceUnderMouse = false;
	                return;
                }

                if (_IsUpdateDistanceUnderMouse != value)
                {
                    _IsUpdateDistanceUnderMouse = value;
                    // Only switching on triggers a recomputation, shown with an hourglass;
                    // switching off just stops later mouse updates.
                    if (_IsUpdateDistanceUnderMouse)
                    {
						if (!IgnoreUpdatesOnPropertyChange)
						{
		                    using (new HourGlassHolder())
		                    {
			                    UpdateEverythingSoon(false);
		                    }
						}
                    }
                }
            }
        }


        /// <summary>
        /// Returns the distance at the hovered point, or null. Each return inside the try still
        /// runs the finally, which raises the under-mouse event whenever info is non-null by then.
        /// That includes the catch path, which returns null while the event still carries whatever
        /// result held.
        /// </summary>
        public double? UpdateDistanceUnderMouse(ObjectPartInfo? info, bool isExternalEventOrPossiblyFromSecondaryScene = false)
        {
	        if (!_IsUpdateDistanceUnderMouse)
	        {
		        return null;
	        }

	        if (OnDistanceToAntagonistsUpdatedDistanceUnderMouseEvent == null)
	        {
		        return null;
	        }

	        if (!Config.ApplicationSettings.DistanceToAntagonistShowDistanceUnderMouse)
	        {
		        return null;
	        }
            
	        double? result = null;
            try
            {
	            // A missing or non-finite hit, or no jaw, returns null without the finally raising
	            // anything. For external or secondary-scene calls an empty event is sent here
	            // instead so listeners can clear their display.
	            if (info == null || info.LocationGlobal.isNaN_Or_Infinity || m_Jaw == null)
	            {
		            if (isExternalEventOrPossiblyFromSecondaryScene)
		            {
			            OnDistanceToAntagonistsUpdatedDistanceUnderMouseEvent.Invoke(this, null, null, null, null);
		            }
		            return null;
	            }

	            ToothPart? tp = info.obj as ToothPart;
	            if (tp == null || tp.Tooth == null)
	            {
		            return null;
	            }


	            if (GPUAccelerationEnabled && ModeUsesRangeImages)
	            {
		            // With GPU range images, a pending collision-info action for the hovered part
		            // is run once under the lock. It is reset to null even if it throws, so a
		            // failing action is not retried.
		            lock (m_ToothPartsToDo)
		            {
			            if (tp != null && m_ToothPartsToDo != null && m_ToothPartsToDo.ContainsKey(tp))
			            {
				            ToothPartToDoInfo? mi = m_ToothPartsToDo[tp];
				            if (mi != null && mi.DoCollectCParamCollisonInfoPendingAction != null)
				            {
					            try
					            {
						            try
						            {
							            mi.DoCollectCParamCollisonInfoPendingAction();
						            }
						            catch (Exception ex)
						            {
							            ErrorReporting.HandleException(
								            new Exception("GPUAccelerationEnabled.DoCollectCParamCollisonInfoPendingAction error", ex),
								            for_statistics_only: false);
						            }
					            }
					            finally
					            {
						            mi.DoCollectCParamCollisonInfoPendingAction = null;
					            }
				            }
			            }
		            }
	            }


	            // In distance modes a hit on a preparation is moved to the nearest other surface
	            // along the mouse direction. The new ray starts at the preparation hit, and every
	            // part except ignored types, preparations and artifacts is tested.
	            if (tp.PartType == ToothPartType.Preparation && ModeIsDistanceToAntagonistOrDistanceToAdjacent)
	            {
		            Ray r = ((Viewer)tp.Scene).MouseRay;
		            r = new Ray(info.LocationGlobal, r.Direction);

		            info = null;

		            List<ToothPart> checked_parts2 = new List<ToothPart>();
		            foreach (Tooth t in m_Jaw.Teeth)
		            {
			            foreach (ToothPart p in t.Parts)
			            {
				            if (AlwaysIgnoreParts.Contains(p.PartType))
				            {
					            continue;
				            }
				            if (p.PartType == ToothPartType.Preparation || p.PartType == ToothPartType.Artifacts)
				            {
					            continue;
				            }
				            if (p != null)
				            {
					            if (!checked_parts2.Contains(p))
					            {
						            checked_parts2.Add(p);

						            ObjectPartInfo? point = ((ViewerObject)p).findRayIntersection(r);
						            if (point != null)
						            {
							            if (point.LocationGlobal.isNaN_Or_Infinity)
							            {
							            }
							            else
							            {
								            if (info == null)
								            {
									            info = point;
								            }
								            else
								            {
									            // A smaller ray parameter means closer to the ray
									            // origin; for hits at parameters 3 and 1.5 the one
									            // at 1.5 wins.
									            if (r.GetParameter(info.LocationGlobal, true) > r.GetParameter(point.LocationGlobal, true))
									            {
										            info = point;
									            }
								            }
							            }
						            }
					            }
				            }
			            }
		            }
		            if (info == null)
		            {
			            return null;
		            }
		            tp = info.obj as ToothPart;
	            }

	            List<RangeImageObject> antagonist = new List<RangeImageObject>();

                List<ToothList> dependsOn = new List<ToothList>();

                // A part that is itself being visualized depends on its own teeth; otherwise every
                // visualized part that shares a tooth with it contributes its teeth.
                if (m_ToothPartsToDo != null && m_ToothPartsToDo.ContainsKey(tp))
                {
	                dependsOn.Add(new ToothList(tp.Teeth));
                }
                else
                {
	                foreach (ToothPart t2 in m_ToothPartsToDo.Keys)
	                {
		                if (t2.ToothSharedWith(tp) != null)
		                {
			                dependsOn.Add(new ToothList(t2.Teeth));
		                }
	                }
                }

                if (ModeUsesRangeImages)
                {
	                foreach (ToothList check_tl in dependsOn)
	                {
		                // Images from all dependent tooth lists are merged, and duplicates are
		                // skipped so each image is sampled once.
		                List<RangeImageObject>? images = GetAntagonistImagesForToothNumber(check_tl, true, true, false, false);
		                if (images != null)
		                {
			                if (images.Count > 0)
			                {
				                foreach (RangeImageObject add_ri in images)
				                {
					                if (!antagonist.Contains(add_ri))
					                {
						                antagonist.Add(add_ri);
					                }
				                }
			                }
		                }
	                }
                }

                if (antagonist == null || antagonist.Count == 0)
                {
                    return null;
                }

                if (GPUAccelerationEnabled)
                {
	                foreach (RangeImageObject ri in antagonist)
	                {
		                // GPU-side range images are synced first, so GetDistance reads current
		                // data.
		                ri.RangeImageGPURendererAutoSyncToGPUVersionIfRequired();
					}
                }

                double result_value = double.MinValue;
                foreach (RangeImageObject o in antagonist)
                {
                    double dist = o.GetDistance(info.LocationGlobal);
                    // Values outside (-10000, 10000) are skipped and the largest remaining one
                    // wins; for 0.3, -0.1 and 20000 the result is 0.3. If nothing is in range,
                    // result stays null.
                    if ((dist > -10000) && (dist < 10000))
                    {
                        if (result_value < dist)
                        {
                            result = dist;
                            result_value = dist;
                        }
                    }
                }
               
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
	            List<ViewerObject>? vos = null;

	            if (info != null)
	            {
		            ToothPartToDoInfo? mi = null;
		            // The part comes from info after the preparation redirect, so it can differ
		            // from tp.
		            ToothPart? tpi = (info == null) ? null : info.ViewerObject as ToothPart;
		            lock (m_ToothPartsToDo)
		            {
			            if (tpi != null && m_ToothPartsToDo != null)
			            {
				            if (m_ToothPartsToDo.ContainsKey(tpi))
				            {
					            mi = m_ToothPartsToDo[tpi];
				            }
			            }

			            // Special modes without range images compute the distance here, replacing
			            // result. The target part is taken from info for external calls when that
			            // part is visualized, otherwise it is the first visualized part under the
			            // cursor.
			            if (IsSpecialMode && !ModeUsesRangeImages)
			            {
				            ToothPart? ti = null;
				            List<ViewerObject> visualization_from_objs = null;

				            List<ToothPart> tps = new List<ToothPart>(m_ToothPartsToDo.Keys);
				            if (isExternalEventOrPossiblyFromSecondaryScene && info != null && tps.Contains(info.ViewerObject as ToothPart))
				            {
					            ti = (info.ViewerObject as ToothPart);
				            }
				            else
				            {
					            foreach (ToothPart t2 in tps)
					            {
						            if (Scene.IsObjectUnderCursor(t2) != -1)
						            {
							            ti = t2;
							            break;
						            }
					            }
				            }

									
				            GetObjectsForVisualization(ti, out visualization_from_objs, out vos);


				            int SignedDistanceMode = GetSignedDistanceMode(Mode, ti);

				            if (vos != null && vos.Count > 0)
				            {
					            if (visualization_from_objs != null && visualization_from_objs.Count > 0)
					            {
						            ObjectPartInfo hitInfo = info;
						            // If the hit object is not a source object, the same ray is
						            // re-cast against visible source objects and the hit closest
						            // to the ray origin is used.
						            if (visualization_from_objs.Contains(hitInfo.ViewerObject) == false)
						            {
							            hitInfo = null;
							            foreach (ViewerObject t in visualization_from_objs)
							            {
								            if (t.Visible)
								            {
									            ObjectPartInfo point = t.findRayIntersection(info.RayGlobal);
									            if (point != null)
									            {
										            if (hitInfo == null || (hitInfo.DistanceToRayOriginIfApplicable > point.DistanceToRayOriginIfApplicable))
										            {
											            hitInfo = point;
										            }
									            }
								            }
							            }
						            }

						            if (hitInfo != null)
						            {
							            double distance;
							            Vec3 nearestP;
							            // find mode is important for "abs" problems" 
							            if (FindNearestPoint(vos, hitInfo.LocationGlobal, this.ModeUsesSignedDistance, out nearestP, out distance, SignedDistanceMode))
							            {
								            result = distance;
							            }
						            }
					            }
				            }
				            else
				            {
					            // Without target objects no distance is reported in this mode,
					            // even if one was computed earlier.
					            result = null;
				            }

				            // No to-do info is passed to listeners for these modes.
				            mi = null;
			            }
		            }

		            OnDistanceToAntagonistsUpdatedDistanceUnderMouseEvent(this, info, result, mi, vos);
	            }
            }
            return result;

        }

        /// <summary>
        /// SignedDistanceMode 0 means unsigned, -1 signed with smallest signed value winning, and 1
        /// signed with smallest absolute value winning. For candidates -2 and 1, modes 0 and -1
        /// pick -2 and mode 1 picks 1. Returns false when the list is empty or no candidate beat
        /// the start value.
        /// </summary>
        private static bool FindNearestPoint(List<ViewerObject> lst, Vec3 clickedPoint, bool signedDistance, out Vec3 nearestPoint, out double distance, int SignedDistanceMode)
        {
	        bool result = false;
	        nearestPoint = Vec3.Zero;
	        distance = double.MaxValue;
	        if (lst == null || lst.Count == 0)
	        {
		        return result;
	        }

	        double distanceTmp = double.MaxValue;
	        double distanceTmpAbs = double.MaxValue;

	        // For modes 0 and 1, objects are sorted by the distance of their Location to the
	        // point. The nearest ones come first and set a tight search bound early.
	        if (SignedDistanceMode >= 0)
	        {
		        if (lst.Count > 1)
		        {
			        // make it work with the solid-inner mode actually :)
			        lst = lst.OrderBy(vo => vo.Location.distanceTo(clickedPoint)).ToList();
		        }
	        }
            

	        foreach (ViewerObject v in lst)
	        {
		        // Performance issue!  Do not allow findNearestPoint beyond the previous nearest ViewerObject!
		        double d = PointSearch.find_nearest_point(v, clickedPoint, signedDistance, distanceTmpAbs, out Vec3 NP);

		        // distanceTmpAbs is passed as the search bound and only shrinks in modes 0 and 1;
		        // in mode -1 it stays at double.MaxValue, so every object is searched fully.
		        if (SignedDistanceMode <= 0)
		        {
			        if (d < distanceTmp)
			        {
                        if (SignedDistanceMode >= 0)
                        {
                            distanceTmpAbs = Math.Min(distanceTmpAbs, Math.Abs(d));
                        }

                        nearestPoint = NP;
				        distance = d;
                        distanceTmp = d;
                        result = true;
			        }
		        }
		        else
		        {
                    if (Math.Abs(d) < Math.Abs(distanceTmp))
			        {
                        if (SignedDistanceMode >= 0)
                        {
                            distanceTmpAbs = Math.Min(distanceTmpAbs, Math.Abs(d));
                        }

                        nearestPoint = NP;
				        distance = d;
                        distanceTmp = d;
                        result = true;
			        }
		        }
	        }

	        return result;
        }

        /// <summary>
        /// Leaving the scene sends an empty event so listeners clear the shown distance, under the
        /// same conditions that gate UpdateDistanceUnderMouse.
        /// </summary>
        void m_Scene_MouseLeave(object? sender, EventArgs? argsMayBeNull)
        {
	        if (!_IsUpdateDistanceUnderMouse)
	        {
		        return;
	        }

	        if (OnDistanceToAntagonistsUpdatedDistanceUnderMouseEvent == null)
	        {
		        return;
	        }

	        if (!Config.ApplicationSettings.DistanceToAntagonistShowDistanceUnderMouse)
	        {
		        return;
	        }
			
	        if (OnDistanceToAntagonistsUpdatedDistanceUnderMouseEvent != null)
	        {
		        OnDistanceToAntagonistsUpdatedDistanceUnderMouseEvent(this, null, null, null, null);
	        }
        }

        /// <summary>
        /// Events without arguments or while IgnoreEvents is set are dropped; otherwise the hovered
        /// part info is evaluated. The mouse-down handler below behaves the same way.
        /// </summary>
        void m_Scene_OnMouseMoveOverObject(ViewerMouseEventArgs? argsMayBeNull)
        {
	        if (argsMayBeNull == null)
	        {
		        return;
	        }
	        if (this.IgnoreEvents)
	        {
		        return;
	        }
	        UpdateDistanceUnderMouse(argsMayBeNull.ObjectPartInfo);
        }

        void m_Scene_OnMouseDownObject(ViewerMouseEventArgs? argsMayBeNull)
        {
	        if (argsMayBeNull == null)
	        {
		        return;
	        }
	        if (this.IgnoreEvents)
	        {
		        return;
	        }
	        UpdateDistanceUnderMouse(argsMayBeNull.ObjectPartInfo);
        }

        /// <summary>
        /// Static event handlers are removed first, so they are detached even when no jaw is
        /// attached and the method returns early.
        /// </summary>
        public void Dispose()
        {
            // UnRegister Events
            UndoRedoControlInformation.OnUndoRedoActionSuccessEventForGlobalControlsOnlyThatAreActiveAllTheTime -= UndoRedoControlInformation_OnUndoRedoActionSuccessEventForGlobalControlsOnlyThatAreActiveAllTheTime;

            IJawMovementControl.JawMovementControlLaunchedOrFinishedEvent -=IJawMovementControl_JawMovementControlLaunchedOrFinishedEvent; 
	        IJawMovementControl.ApplyJawMovementStepEvent -=IJawMovementControl_ApplyJawMovementStepEvent; 
	        RenderEffectProvider.OnRenderEffectProviderTemporaryDisabled -=RenderEffectProvider_OnRenderEffectProviderTemporaryDisabled; 


            if (m_Jaw == null)
            {
	            return;
            }

	        // The timer is stopped and dropped before Cleanup, so Cleanup cannot restart it.
	        if (_Timer!= null)
	        {
		        _Timer.Stop();
		        _Timer = null;
	        }

			Cleanup(for_dispose: true);
	        try
	        {
		        // The global reference is cleared only if it still points to this instance, so
		        // another active instance is kept.
		        if (IDistanceToAntagonists.ActiveDistanceToAntagonists == this)
		        {
			        IDistanceToAntagonists.ActiveDistanceToAntagonists = null;
		        }
	        }
	        catch (Exception)
	        {
	        }

	        m_Jaw = null;

	        Scene = null;

            // Listeners learn that this instance no longer has a jaw or scene.
            InvokeDistanceToAntagonistsModeChanged();
        }

        private void UndoRedoControlInformation_OnUndoRedoActionSuccessEventForGlobalControlsOnlyThatAreActiveAllTheTime(UndoRedoControlInformation sender, bool undo_otherwise_redo)
        {
	        if (sender != null)
	        {
		        if (sender.Parts != null)
		        {
			        if (sender.Parts.Count > 0)
			        {
				        // Only ToothPart objects of the undo/redo action are collected; if there
				        // are none, nothing is marked as changed.
				        List<ToothPart> pp = new List<ToothPart>();
				        foreach (ViewerObject v in sender.Parts)
				        {
					        ToothPart t = v as ToothPart;
					        if (t != null)
					        {
						        pp.Add(t);
					        }
				        }
				        if (pp.Count > 0)
				        {
                            MarkAsChanged(pp, false);
				        }
			        }
		        }
	        }
        } // void UndoRedoControlInformation_OnUndoRedoActionSuccessEventForGlobalControlsOnlyThatAreActiveAllTheTime(UndoRedoControlInformation sender)

        private void RenderEffectProvider_OnRenderEffectProviderTemporaryDisabled(Jaw jaw, Scene scene, bool isTruSmileTemporaryDisabled)
        {
	        // Disabling the render effect provider forces a full update, the same flag as a GPU or
	        // special-mode change in the Mode setter.
	        UpdateEverythingSoon(true);
        }


		private int GetSignedDistanceMode(IDistanceToAntagonistVisualizationMode Mode, ToothPart? part/* mayBeNull*/)
		{
			// Uses ModeUsesSignedDistance, which reads the instance's current mode. The Mode
			// argument only chooses between -1 for DistanceToScanData and 1 for the other signed
			// modes; 0 means unsigned.
			if (!ModeUsesSignedDistance)
			{
				return 0;
			}

			if (Mode == IDistanceToAntagonistVisualizationMode.DistanceToScanData)
			{
				return -1;
			}

			return 1;
		}
	}
} // namespace
