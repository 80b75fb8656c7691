/*
 * Describes one layout of the planning screen: which auxiliary views are open, how they are
 * arranged, which view has focus, whether the main viewer is shown, and optional per-view display
 * settings. The constructor normalizes the requested values and copies the settings entry by
 * entry. Focus falls back to the main viewer, and an unsatisfiable Singular layout falls back to
 * another arrangement. The Arrangement and ViewToSetFocusOn setters re-apply these rules on later
 * changes, and only when this instance is ImplantPlanningHelper's current preset do they ask the
 * helper to reapply it and report the change. Equality compares arrangement, focus, the set of
 * opened views and the main-viewer flag, but not the settings.
 */
using static DentalBaseDotNet.VoxelationObject;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DentalHelperLib
{
    /// <summary>
    /// Every static preset property below builds a new instance, and new settings dictionaries, on
    /// each access, so changing a returned preset leaves later ones unaffected.
    /// </summary>
    public class ImplantPlanningVisualizationPreset
    {
        /// <summary>
        /// Backing store for Arrangement; the constructor writes it directly, so construction never
        /// triggers the setter's view adjustments, reapply or change notification.
        /// </summary>
        ImplantPlanningViewArrangement _arrangement;
        /// <summary>
        /// The reference is readonly, so the constructor and the Arrangement setter add to and
        /// clear this collection in place instead of replacing it.
        /// </summary>
        readonly ImplantPlanningViewTypeCollection _openedViews = ImplantPlanningViewTypeCollection.None;

        /// <summary>
        /// The constructor always overwrites this initial value according to its focus rules.
        /// </summary>
        ImplantPlanningViewType _viewToSetFocusOn = ImplantPlanningViewType.MainViewer;

        /// <summary>
        /// Stays null when the constructor receives no settings; otherwise holds one copied
        /// settings object per key of the dictionary passed in.
        /// </summary>
        Dictionary<ImplantPlanningViewType, ImplantPlanningViewSettingsCollection> _implantPlanningViewSettings;


        /// <summary>
        /// Builds a new collection on every read, so adding to or clearing the result does not open
        /// or close a view; code that must change the opened views works on _openedViews. A value
        /// such as Count is a snapshot taken at the time of the read.
        /// </summary>
        public ImplantPlanningViewTypeCollection OpenedViews
        {
            get
            {
                ImplantPlanningViewTypeCollection ret = new ImplantPlanningViewTypeCollection();
                foreach (ImplantPlanningViewType vtype in _openedViews)
                {
                    ret.Add(vtype);
                }
                return ret;
            }
        }


        /// <summary>
        /// Changing the arrangement can also move the focus, close or open the main viewer, trim
        /// the opened views and add the panorama, in that order, before the change is pushed to the
        /// helper.
        /// </summary>
        public ImplantPlanningViewArrangement Arrangement
        {
            get => _arrangement;

            set
            {
                // Assigning the current value returns before any adjustment, so the helper is not
                // asked to reapply or report a change that did not happen.
                if (_arrangement == value)
                {
                    return;
                }
                else
                {
                    _arrangement = value;

                    // Arrangements other than Focused, PanoramaBelow and Singular show several
                    // views side by side, so focus returns to the main viewer, but only while the
                    // main viewer is open; otherwise the old focus is kept.
                    if (_arrangement != ImplantPlanningViewArrangement.Focused
                        && _arrangement != ImplantPlanningViewArrangement.PanoramaBelow
                        && _arrangement != ImplantPlanningViewArrangement.Singular
                    )
                    {
                        if (IsMainViewerOpened)
                        {
                            _viewToSetFocusOn = ImplantPlanningViewType.MainViewer;
                        }
                    }
                    // PanoramaBelow does not let the panorama be the focus, matching the rejection
                    // in ViewToSetFocusOn's setter. Focus moves to the first opened view other
                    // than the panorama, in the collection's enumeration order. If no such view
                    // exists, the main viewer is opened and focused.
                    if (_arrangement == ImplantPlanningViewArrangement.PanoramaBelow
                        && _viewToSetFocusOn == ImplantPlanningViewType.Panorama
                    )
                    {
                        if (OpenedViews.Any(ipv => ipv != ImplantPlanningViewType.Panorama))
                        {
                            _viewToSetFocusOn = OpenedViews.First(ipv => ipv != ImplantPlanningViewType.Panorama);
                        }
                        else
                        {
                            IsMainViewerOpened = true;
                            _viewToSetFocusOn = ImplantPlanningViewType.MainViewer;
                        }
                    }

                    // Singular shows one view. If focus is MainViewer and any views are open, for
                    // example Top and Side, all opened views are cleared. If focus is Top with Top
                    // and Side open, the main viewer is closed and only Top is kept. If focus is
                    // Top and nothing is open, nothing changes.
                    if (_arrangement == ImplantPlanningViewArrangement.Singular)
                    {
                        if (_viewToSetFocusOn == ImplantPlanningViewType.MainViewer
                            && OpenedViews.Count != 0)
                        {
                            // Only the collection is cleared here; IsMainViewerOpened keeps
                            // whatever value it had.
                            _openedViews.Clear();
                        }
                        else if (_viewToSetFocusOn != ImplantPlanningViewType.MainViewer
                            && OpenedViews.Count >= 1)
                        {
                            IsMainViewerOpened = false;

                            // With exactly one opened view the collection is left as it is, which
                            // is already the single view that Singular needs.
                            if (OpenedViews.Count > 1)
                            {
                                _openedViews.Clear();
                                _openedViews.Add(_viewToSetFocusOn);
                            }
                        }
                    }

                    // The panorama is added only when the jaw ridge spline curve is available.
                    // This runs after the focus adjustments above, so a panorama added here never
                    // becomes the focus in this call.
                    if (_arrangement == ImplantPlanningViewArrangement.PanoramaBelow
                        && ImplantPlanningHelper.Jaw.ImplantPlanningData.JawRidgeSplineCurveAvailable)
                    {
                        if (!OpenedViews.Contains(ImplantPlanningViewType.Panorama))
                        {
                            _openedViews.Add(ImplantPlanningViewType.Panorama);
                        }
                    }

                    // Only the helper's current preset pushes its state to the display. The layout
                    // is applied first and the change is reported afterwards; other instances only
                    // change their own fields.
                    if (ReferenceEquals(this, ImplantPlanningHelper.CurrentImplantPlanningVisualizationPreset))
                    {
                        ImplantPlanningHelper.ApplyCurrentImplantPlanningVisualizationPreset();
                        ImplantPlanningHelper.OnArrangementOrFocusChanged(null, _arrangement, _viewToSetFocusOn);
                    }
                }
            }
        }

        /// <summary>
        /// Focus requests that do not fit the current arrangement or the opened views are ignored
        /// without notice, so reading the property back is the only way to see whether an
        /// assignment took effect.
        /// </summary>
        public ImplantPlanningViewType ViewToSetFocusOn
        {
            get => _viewToSetFocusOn;

            set
            {
                // Focus is accepted only in arrangements that show a single focused view: Focused,
                // Singular, SecondDICOMViewFocused and PanoramaBelow. Under PanoramaBelow, the
                // panorama itself is refused.
                if (
                    (
                        _arrangement != ImplantPlanningViewArrangement.Focused
                        && _arrangement != ImplantPlanningViewArrangement.Singular
                        && _arrangement != ImplantPlanningViewArrangement.SecondDICOMViewFocused
                        && _arrangement != ImplantPlanningViewArrangement.PanoramaBelow
                    ) || (
                        _arrangement == ImplantPlanningViewArrangement.PanoramaBelow
                        && value == ImplantPlanningViewType.Panorama
                    )
                )
                {
                    return;
                }

                // The target must be an opened view or the main viewer. The main viewer passes
                // this check even while IsMainViewerOpened is false.
                if (!OpenedViews.Contains(value) && value != ImplantPlanningViewType.MainViewer)
                {
                    return;
                }

                if (_viewToSetFocusOn == value)
                {
                    // Don't break preset singleton equality, when focused on old view again

                    return;
                }

                // Changing focus here does not alter the opened views or IsMainViewerOpened, even
                // in Singular; only the Arrangement setter trims them.
                _viewToSetFocusOn = value;

                // Same reapply-then-notify step as in the Arrangement setter, again limited to the
                // helper's current preset.
                if (ReferenceEquals(this, ImplantPlanningHelper.CurrentImplantPlanningVisualizationPreset))
                {
                    ImplantPlanningHelper.ApplyCurrentImplantPlanningVisualizationPreset();
                    ImplantPlanningHelper.OnArrangementOrFocusChanged(null, _arrangement, _viewToSetFocusOn);
                }
            }
        }

        /// <summary>
        /// The setter stores the given dictionary reference unchanged, unlike the constructor,
        /// which copies each entry; later edits to that dictionary therefore show through this
        /// preset.
        /// </summary>
        public Dictionary<ImplantPlanningViewType, ImplantPlanningViewSettingsCollection> ImplantPlanningViewSettings
        {
            get => _implantPlanningViewSettings;
            set => this._implantPlanningViewSettings = value;
        }

        /// <summary>
        /// Written only by the constructor and by the PanoramaBelow and Singular branches of the
        /// Arrangement setter; it is one of the values compared by the equality operator.
        /// </summary>
        public bool IsMainViewerOpened { get; private set; }
        /// <summary>
        /// Settings for spline cut and panorama: both show secondary intersection markers, and the
        /// spline cut also shows the cut texture. Each entry is keyed by its own target view type.
        /// </summary>
        static Dictionary<ImplantPlanningViewType, ImplantPlanningViewSettingsCollection> SettingsForMandibularCanalDefinitionPresets
        {
            get
            {
                ImplantPlanningViewSettingsCollection spineSplineCutViewSettings = new ImplantPlanningViewSettingsCollection();
                spineSplineCutViewSettings.TargetImplantPlanningViewType = ImplantPlanningViewType.SplineCut;
                spineSplineCutViewSettings.ShowViewIntersectionMarkersSecondary = true;
                spineSplineCutViewSettings.ShowCutTexture = true;

                ImplantPlanningViewSettingsCollection panoramicViewSettings = new ImplantPlanningViewSettingsCollection();
                panoramicViewSettings.TargetImplantPlanningViewType = ImplantPlanningViewType.Panorama;
                panoramicViewSettings.ShowViewIntersectionMarkersSecondary = true;

                return new Dictionary<ImplantPlanningViewType, ImplantPlanningViewSettingsCollection>()
                {
                    { spineSplineCutViewSettings.TargetImplantPlanningViewType, spineSplineCutViewSettings },
                    { panoramicViewSettings.TargetImplantPlanningViewType, panoramicViewSettings }
                };
            }
        }

        /// <summary>
        /// Single panorama entry that hides all indicator frames; used by the surgical guide
        /// preset.
        /// </summary>
        static Dictionary<ImplantPlanningViewType, ImplantPlanningViewSettingsCollection> SettingsForSurgicalGuideKitAndSleeveProcessorPresets
        {
            get
            {
                ImplantPlanningViewSettingsCollection panoramicViewSettings = new ImplantPlanningViewSettingsCollection();
                panoramicViewSettings.TargetImplantPlanningViewType = ImplantPlanningViewType.Panorama;
                panoramicViewSettings.HideAllIndicatorFrames = true;

                return new Dictionary<ImplantPlanningViewType, ImplantPlanningViewSettingsCollection>()
                {
                    { panoramicViewSettings.TargetImplantPlanningViewType, panoramicViewSettings }
                };
            }
        }
        /// <summary>
        /// The returned dictionary holds four entries: SplineCut and Panorama with secondary
        /// intersection markers off, and ImplantCrossSection and ImplantAxial with them on.
        /// </summary>
        static Dictionary<ImplantPlanningViewType, ImplantPlanningViewSettingsCollection> SettingsForImplantPositioningProcessorPresets
        {
            get
            {
                ImplantPlanningViewSettingsCollection spineSplineCutViewSettings = new ImplantPlanningViewSettingsCollection();
                spineSplineCutViewSettings.TargetImplantPlanningViewType = ImplantPlanningViewType.SplineCut;
                spineSplineCutViewSettings.ShowViewIntersectionMarkersSecondary = false;

                ImplantPlanningViewSettingsCollection spineSplineTangentViewSettings = new ImplantPlanningViewSettingsCollection();
                spineSplineTangentViewSettings.TargetImplantPlanningViewType = ImplantPlanningViewType.SplineTangent;
                spineSplineTangentViewSettings.ShowViewIntersectionMarkersSecondary = false;

                ImplantPlanningViewSettingsCollection panoramicViewSettings = new ImplantPlanningViewSettingsCollection();
                panoramicViewSettings.TargetImplantPlanningViewType = ImplantPlanningViewType.Panorama;
                panoramicViewSettings.ShowViewIntersectionMarkersSecondary = false;

                ImplantPlanningViewSettingsCollection implantViewSettings = new ImplantPlanningViewSettingsCollection();
                implantViewSettings.TargetImplantPlanningViewType = ImplantPlanningViewType.ImplantCrossSection;
                implantViewSettings.ShowViewIntersectionMarkersSecondary = true;

                ImplantPlanningViewSettingsCollection implantViewSettings2 = new ImplantPlanningViewSettingsCollection();
                implantViewSettings2.TargetImplantPlanningViewType = ImplantPlanningViewType.ImplantCrossSection2;
                implantViewSettings2.ShowViewIntersectionMarkersSecondary = true;

                ImplantPlanningViewSettingsCollection implantAxialViewSettings = new ImplantPlanningViewSettingsCollection();
                implantAxialViewSettings.TargetImplantPlanningViewType = ImplantPlanningViewType.ImplantAxial;
                implantAxialViewSettings.ShowViewIntersectionMarkersSecondary = true;

                return new Dictionary<ImplantPlanningViewType, ImplantPlanningViewSettingsCollection>()
                {
                    { spineSplineCutViewSettings.TargetImplantPlanningViewType, spineSplineCutViewSettings },
                    { panoramicViewSettings.TargetImplantPlanningViewType, panoramicViewSettings },
                    { implantViewSettings.TargetImplantPlanningViewType, implantViewSettings },
                    { implantAxialViewSettings.TargetImplantPlanningViewType, implantAxialViewSettings },
                };
            }
        }

        /// <summary>
        /// Builds one entry for each value of the view type enum except MainViewer. Each entry has
        /// secondary markers and cut texture off, so every auxiliary view starts from the same
        /// baseline.
        /// </summary>
        static Dictionary<ImplantPlanningViewType, ImplantPlanningViewSettingsCollection> DefaultSettingsForRegisterDicomProcessorViews
        {
            get
            {
                var ret = new Dictionary<ImplantPlanningViewType, ImplantPlanningViewSettingsCollection>();
                foreach (
                            ImplantPlanningViewType type
                            in
                            Enum.GetValues(typeof(ImplantPlanningViewType))
                        )
                {
                    // MainViewer gets no entry, so lookups for it in these settings find nothing.
                    if (type == ImplantPlanningViewType.MainViewer)
                    {
                        continue;
                    }

                    ImplantPlanningViewSettingsCollection settingsCollection = new ImplantPlanningViewSettingsCollection();
                    settingsCollection.TargetImplantPlanningViewType = type;
                    settingsCollection.ShowViewIntersectionMarkersSecondary = false;
                    settingsCollection.ShowCutTexture = false;

                    // The panorama uses the curved visualization mode; every other view type uses
                    // constabc.
                    if (type == ImplantPlanningViewType.Panorama)
                    {
                        settingsCollection.VisualizationMode = VisualizationMode.curved;
                    }
                    else
                    {
                        settingsCollection.VisualizationMode = VisualizationMode.constabc;
                    }

                    ret.Add(settingsCollection.TargetImplantPlanningViewType, settingsCollection);
                }
                return ret;
            }
        }

        /// <summary>
        /// One entry per view type in DirectionAligned, each with its indicator frame shown.
        /// </summary>
        static Dictionary<ImplantPlanningViewType, ImplantPlanningViewSettingsCollection> SettingsForLoadSecondDicomDatasetAndExtractMeshProcessorPresets
        {
            get
            {
                var ret = new Dictionary<ImplantPlanningViewType, ImplantPlanningViewSettingsCollection>();
                foreach (
                            ImplantPlanningViewType type
                            in
                            ImplantPlanningViewTypeCollection.DirectionAligned
                        )
                {
                    ImplantPlanningViewSettingsCollection settingsCollection = new ImplantPlanningViewSettingsCollection();
                    settingsCollection.TargetImplantPlanningViewType = type;
                    settingsCollection.ShowIndicatorFrame = true;

                    ret.Add(settingsCollection.TargetImplantPlanningViewType, settingsCollection);
                }
                return ret;
            }
        }

        /// <summary>
        /// Single panorama entry switched to the fbdtde visualization mode.
        /// </summary>
        static Dictionary<ImplantPlanningViewType, ImplantPlanningViewSettingsCollection> SettingsForJawRidgeDefinitionProcessorPresets
        {
            get
            {
                ImplantPlanningViewSettingsCollection panoramaSettings = new ImplantPlanningViewSettingsCollection();
                panoramaSettings.TargetImplantPlanningViewType = ImplantPlanningViewType.Panorama;
                panoramaSettings.VisualizationMode = VisualizationMode.fbdtde;

                return new Dictionary<ImplantPlanningViewType, ImplantPlanningViewSettingsCollection>()
                {
                    { panoramaSettings.TargetImplantPlanningViewType, panoramaSettings },
                };
            }
        }

        /// <summary>
        /// Panorama, Top, SplineCut and Front all show secondary intersection markers; the panorama
        /// also uses the fbdtde mode.
        /// </summary>
        static Dictionary<ImplantPlanningViewType, ImplantPlanningViewSettingsCollection> SettingsForInspectionModePresets
        {
            get
            {
                ImplantPlanningViewSettingsCollection panoramaSettings = new ImplantPlanningViewSettingsCollection();
                panoramaSettings.TargetImplantPlanningViewType = ImplantPlanningViewType.Panorama;
                panoramaSettings.ShowViewIntersectionMarkersSecondary = true;
                panoramaSettings.VisualizationMode = VisualizationMode.fbdtde;

                ImplantPlanningViewSettingsCollection topSettings = new ImplantPlanningViewSettingsCollection();
                topSettings.TargetImplantPlanningViewType = ImplantPlanningViewType.Top;
                topSettings.ShowViewIntersectionMarkersSecondary = true;

                ImplantPlanningViewSettingsCollection splineCutSettings = new ImplantPlanningViewSettingsCollection();
                splineCutSettings.TargetImplantPlanningViewType = ImplantPlanningViewType.SplineCut;
                splineCutSettings.ShowViewIntersectionMarkersSecondary = true;

                ImplantPlanningViewSettingsCollection frontSettings = new ImplantPlanningViewSettingsCollection();
                frontSettings.TargetImplantPlanningViewType = ImplantPlanningViewType.Front;
                frontSettings.ShowViewIntersectionMarkersSecondary = true;

                return new Dictionary<ImplantPlanningViewType, ImplantPlanningViewSettingsCollection>()
                {
                    { panoramaSettings.TargetImplantPlanningViewType, panoramaSettings },
                    { topSettings.TargetImplantPlanningViewType, topSettings },
                    { splineCutSettings.TargetImplantPlanningViewType, splineCutSettings },
                    { frontSettings.TargetImplantPlanningViewType, frontSettings }
                };
            }
        }

        /// <summary>
        /// Normalizes the inputs rather than storing them as given. The main-viewer flag depends on
        /// arrangement and focus. Focus is kept only where it is valid. An unsatisfiable Singular
        /// request is downgraded. Settings are copied, so a preset never shares settings objects
        /// with its source dictionary.
        /// </summary>
        public ImplantPlanningVisualizationPreset(
            ImplantPlanningViewTypeCollection openedViews,
            ImplantPlanningViewArrangement arrangement,
            ImplantPlanningViewType viewToSetFocusOn,
            Dictionary<ImplantPlanningViewType, ImplantPlanningViewSettingsCollection> implantplanningViewSettings,
            bool isMainViewerOpened = true
        )
        {
            this._arrangement = arrangement;
            // Views are added one at a time to _openedViews rather than keeping the caller's
            // collection reference.
            foreach (ImplantPlanningViewType vtype in openedViews)
            {
                _openedViews.Add(vtype);
            }
            // Under Singular the main viewer stays open only when it is the requested focus. For
            // example, Singular with focus Top and isMainViewerOpened true yields false; Focused
            // with the same inputs yields true.
            IsMainViewerOpened = isMainViewerOpened &&
                (arrangement != ImplantPlanningViewArrangement.Singular ||
                    viewToSetFocusOn == ImplantPlanningViewType.MainViewer);

            // The requested focus survives only in Focused, Singular and PanoramaBelow, and only
            // if that view is in the opened list. For example, InspectionModeDefaultPreset asks
            // for Top under Partitioned and ends up focused on MainViewer. SecondDICOMViewFocused
            // also gets MainViewer here, although its setter later accepts other views.
            if (arrangement == ImplantPlanningViewArrangement.Focused ||
                arrangement == ImplantPlanningViewArrangement.Singular ||
                arrangement == ImplantPlanningViewArrangement.PanoramaBelow
            )
            {
                if (_openedViews.Contains(viewToSetFocusOn))
                {
                    _viewToSetFocusOn = viewToSetFocusOn;
                }
                else
                {
                    _viewToSetFocusOn = ImplantPlanningViewType.MainViewer;
                }
            }
            else
            {
                _viewToSetFocusOn = ImplantPlanningViewType.MainViewer;
            }

            // Singular is accepted with exactly one opened view, or with none while focused on the
            // main viewer; any other combination keeps Singular from holding.
            if (_arrangement == ImplantPlanningViewArrangement.Singular)
            {
                if (_openedViews.Count == 1)
                {
                    //ok
                }
                else if (_openedViews.Count == 0 && _viewToSetFocusOn == ImplantPlanningViewType.MainViewer)
                {
                    //ok
                }
                else
                {
                    // The fallback reads the helper's current preset, so that preset must already
                    // exist when this branch runs. Focus and IsMainViewerOpened are not
                    // recomputed. For example, Singular with focus Top and views Top and Side
                    // keeps focus Top and a closed main viewer under the new arrangement.
                    if (ImplantPlanningHelper.CurrentImplantPlanningVisualizationPreset.Arrangement != ImplantPlanningViewArrangement.Singular)
                    {
                        _arrangement = ImplantPlanningHelper.CurrentImplantPlanningVisualizationPreset.Arrangement;
                    }
                    else
                    {
                        _arrangement = ImplantPlanningViewArrangement.Focused;
                    }
                }

            }

            // A null dictionary leaves the settings field null; otherwise each entry becomes a new
            // settings object with its listed properties copied. Changing a settings object of the
            // source afterwards does not affect this preset.
            if (implantplanningViewSettings != null)
            {
                this._implantPlanningViewSettings = new Dictionary<ImplantPlanningViewType, ImplantPlanningViewSettingsCollection>();
                // Keys are taken from the source dictionary and kept as they are, independent of
                // each entry's TargetImplantPlanningViewType, which is copied separately.
                foreach (ImplantPlanningViewType implantPlanningViewType in implantplanningViewSettings.Keys)
                {
                    var newImplantPlanningViewSettings = new ImplantPlanningViewSettingsCollection();
                    newImplantPlanningViewSettings.TargetImplantPlanningViewType = implantplanningViewSettings[implantPlanningViewType].TargetImplantPlanningViewType;
                    newImplantPlanningViewSettings.ApplyCutPlane = implantplanningViewSettings[implantPlanningViewType].ApplyCutPlane;
                    newImplantPlanningViewSettings.DrawImplantDirections = implantplanningViewSettings[implantPlanningViewType].DrawImplantDirections;
                    newImplantPlanningViewSettings.InvertCutPlane = implantplanningViewSettings[implantPlanningViewType].InvertCutPlane;
                    newImplantPlanningViewSettings.ShowCutTexture = implantplanningViewSettings[implantPlanningViewType].ShowCutTexture;
                    newImplantPlanningViewSettings.ShowIndicatorFrame = implantplanningViewSettings[implantPlanningViewType].ShowIndicatorFrame;
                    newImplantPlanningViewSettings.ShowViewIntersectionMarkersSecondary = implantplanningViewSettings[implantPlanningViewType].ShowViewIntersectionMarkersSecondary;
                    newImplantPlanningViewSettings.VisualizationMode = implantplanningViewSettings[implantPlanningViewType].VisualizationMode;
                    newImplantPlanningViewSettings.ActivateOrientationPreview = implantplanningViewSettings[implantPlanningViewType].ActivateOrientationPreview;
                    newImplantPlanningViewSettings.ShowGrid = implantplanningViewSettings[implantPlanningViewType].ShowGrid;
                    newImplantPlanningViewSettings.HideAllIndicatorFrames = implantplanningViewSettings[implantPlanningViewType].HideAllIndicatorFrames;
                    newImplantPlanningViewSettings.OpenSpaceRuler = implantplanningViewSettings[implantPlanningViewType].OpenSpaceRuler;
                    newImplantPlanningViewSettings.ShowInvasivePartAs3DSurface = implantplanningViewSettings[implantPlanningViewType].ShowInvasivePartAs3DSurface;
                    newImplantPlanningViewSettings.AutomaticPanoramicCurveDetection = implantplanningViewSettings[implantPlanningViewType].AutomaticPanoramicCurveDetection;
                    newImplantPlanningViewSettings.Flip = implantplanningViewSettings[implantPlanningViewType].Flip;
                    _implantPlanningViewSettings.Add(implantPlanningViewType, newImplantPlanningViewSettings);
                }
            }
        }

        /// <summary>
        /// Takes arrangement and focus from the helper's current preset, which must exist, and
        /// pairs them with the new view list. The focus is then kept only if it appears in
        /// openedViews under the constructor's rules. No settings are attached, and the main viewer
        /// is requested open.
        /// </summary>
        public ImplantPlanningVisualizationPreset(
            ImplantPlanningViewTypeCollection openedViews
        ) : this(
                openedViews,
                ImplantPlanningHelper.CurrentImplantPlanningVisualizationPreset.Arrangement,
                ImplantPlanningHelper.CurrentImplantPlanningVisualizationPreset.ViewToSetFocusOn,
                null,
                true
            )
        {
        }

        /// <summary>
        /// Copy constructor. The values pass through the normalizing constructor again, and the
        /// settings are copied entry by entry, so the copy shares no settings objects with the
        /// source.
        /// </summary>
        public ImplantPlanningVisualizationPreset(ImplantPlanningVisualizationPreset ipvp) : this(
                ipvp.OpenedViews,
                ipvp.Arrangement,
                ipvp.ViewToSetFocusOn,
                ipvp.ImplantPlanningViewSettings,
                ipvp.IsMainViewerOpened
        )
        {

        }

        /// <summary>
        /// Value equality over arrangement, focus, opened views regardless of order, and the
        /// main-viewer flag. Settings are not compared, so
        /// SurgicalGuideKitAndSleeveProcessorDefaultPositioningPreset equals
        /// ImplantPositioningProcessorDefaultPositioningPreset.
        /// </summary>
        public static bool operator ==(ImplantPlanningVisualizationPreset a, ImplantPlanningVisualizationPreset b)
        {
            if (ReferenceEquals(a, b))
            {
                return true;
            }

            // Casting to object makes these null checks use reference comparison instead of
            // recursing into this operator.
            if ((object)a == null || (object)b == null)
            {
                return false;
            }

            if (a.Arrangement != b.Arrangement)
            {
                return false;
            }

            if (a.ViewToSetFocusOn != b.ViewToSetFocusOn)
            {
                return false;
            }

            // The count check plus containment in both directions makes order irrelevant: Top,Side
            // equals Side,Top, while Top versus Top,Front fails on the count.
            if (a.OpenedViews.Count != b.OpenedViews.Count)
            {
                return false;
            }

            foreach (ImplantPlanningViewType viewTypeFromOpenedViews in a.OpenedViews)
            {
                if (!b.OpenedViews.Contains(viewTypeFromOpenedViews))
                {
                    return false;
                }
            }

            foreach (ImplantPlanningViewType viewTypeFromOpenedViews in b.OpenedViews)
            {
                if (!a.OpenedViews.Contains(viewTypeFromOpenedViews))
                {
                    return false;
                }
            }

            if (a.IsMainViewerOpened != b.IsMainViewerOpened)
            {
                return false;
            }

            return true;
        }

        public static bool operator !=(ImplantPlanningVisualizationPreset a, ImplantPlanningVisualizationPreset b)
        {
            return !(a == b);
        }

        /// <summary>
        /// Delegates to the == operator after ruling out null and non-preset objects.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            ImplantPlanningVisualizationPreset objAsPoint = obj as ImplantPlanningVisualizationPreset;
            // Here == is the overloaded operator. When obj is not a preset, 'as' yields null, both
            // sides are null, ReferenceEquals returns true, and Equals returns false.
            if (objAsPoint == default(ImplantPlanningVisualizationPreset))
            {
                return false;
            }

            return this == objAsPoint as ImplantPlanningVisualizationPreset;
        }

        /// <summary>
        /// The hash depends only on arrangement, focus and the opened views, all of which equal
        /// presets share, so equal presets get equal hashes. The main-viewer flag and the settings
        /// are left out.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = 1;
            foreach (ImplantPlanningViewType vtype in _openedViews)
            {
                // Adding 2 keeps each factor at 2 or more for non-negative enum values, so a view
                // with value 0 does not zero the product and value 1 still contributes.
                // Multiplication makes the result independent of view order, matching the
                // operator.
                hash *= ((int)vtype + 2);
            }

            // For example, with arrangement value 1, focus value 2 and opened views with values 0
            // and 3, the hash is 1 * 2 * (2 * 5) = 20. The result is 0 whenever arrangement or
            // focus has the value 0, and large products wrap around unless checked arithmetic is
            // on.
            return (int)_arrangement * (int)_viewToSetFocusOn * hash;
        }

        #region default presets

        /// <summary>
        /// Focused layout on the main viewer with the Default view collection and no per-view
        /// settings.
        /// </summary>
        public static ImplantPlanningVisualizationPreset DefaultPreset
        {
            get
            {
                return new ImplantPlanningVisualizationPreset(
                    ImplantPlanningViewTypeCollection.Default,
                    ImplantPlanningViewArrangement.Focused,
                    ImplantPlanningViewType.MainViewer,
                    null,
                    true
                );
            }
        }

        /// <summary>
        /// SplitWithSecond3DView is not one of the focusable arrangements, so the focus is
        /// MainViewer regardless of the value passed.
        /// </summary>
        public static ImplantPlanningVisualizationPreset RegisterDicomProcessorDefault
        {
            get
            {
                return new ImplantPlanningVisualizationPreset(
                    ImplantPlanningViewTypeCollection.None,
                    ImplantPlanningViewArrangement.SplitWithSecond3DView,
                    ImplantPlanningViewType.MainViewer,
                    null,
                    true
                );
            }
        }

        /// <summary>
        /// Focus stays on SplineCut only if the RegisterDicomProcessorPanoramaFrontSplinecut
        /// collection contains it; otherwise the constructor falls back to MainViewer.
        /// </summary>
        public static ImplantPlanningVisualizationPreset RegisterDicomProcessorFocusedOnSplinecutPreset
        {
            get
            {
                return new ImplantPlanningVisualizationPreset(
                    ImplantPlanningViewTypeCollection.RegisterDicomProcessorPanoramaFrontSplinecut,
                    ImplantPlanningViewArrangement.Focused,
                    ImplantPlanningViewType.SplineCut,
                    DefaultSettingsForRegisterDicomProcessorViews,
                    true
                );
            }
        }

        /// <summary>
        /// Same views and settings as the spline-cut variant, but focused on the main viewer.
        /// </summary>
        public static ImplantPlanningVisualizationPreset RegisterDicomProcessorFocusedOnMainViewerPreset
        {
            get
            {
                return new ImplantPlanningVisualizationPreset(
                    ImplantPlanningViewTypeCollection.RegisterDicomProcessorPanoramaFrontSplinecut,
                    ImplantPlanningViewArrangement.Focused,
                    ImplantPlanningViewType.MainViewer,
                    DefaultSettingsForRegisterDicomProcessorViews,
                    true
                );
            }
        }

        /// <summary>
        /// PanoramaBelow built through the constructor does not run the setter's panorama
        /// insertion; the panorama appears only if the collection itself lists it.
        /// </summary>
        public static ImplantPlanningVisualizationPreset RegisterDicomProcessorPanoramaBelowFocusedOnSplinecutPreset
        {
            get
            {
                return new ImplantPlanningVisualizationPreset(
                    ImplantPlanningViewTypeCollection.RegisterDicomProcessorPanoramaFrontSplinecut,
                    ImplantPlanningViewArrangement.PanoramaBelow,
                    ImplantPlanningViewType.SplineCut,
                    DefaultSettingsForRegisterDicomProcessorViews,
                    true
                );
            }
        }

        /// <summary>
        /// Uses the implant-depending view collection and carries no per-view settings.
        /// </summary>
        public static ImplantPlanningVisualizationPreset RegisterDicomProcessorFocusedOnSplinecutImplantDependingPreset
        {
            get
            {
                return new ImplantPlanningVisualizationPreset(
                    ImplantPlanningViewTypeCollection.RegisterDicomProcessorImplantDependingSplinecut,
                    ImplantPlanningViewArrangement.Focused,
                    ImplantPlanningViewType.SplineCut,
                    null,
                    true
                );
            }
        }

        public static ImplantPlanningVisualizationPreset JawPlaneProcessorVisualizationDefaultPreset
        {
            get
            {
                return new ImplantPlanningVisualizationPreset(
                    ImplantPlanningViewTypeCollection.JawPlaneProcessorDefault,
                    ImplantPlanningViewArrangement.Focused,
                    ImplantPlanningViewType.MainViewer,
                    null,
                    true
                );
            }
        }

        /// <summary>
        /// The main viewer is requested closed, and focus Top is kept if the jaw ridge default
        /// collection opens Top; otherwise focus falls back to MainViewer.
        /// </summary>
        public static ImplantPlanningVisualizationPreset JawRidgeDefinitionProcessorVisualizationDefaultPreset
        {
            get
            {
                return new ImplantPlanningVisualizationPreset(
                    ImplantPlanningViewTypeCollection.JawRidgeDefinitionProcessorDefault,
                    ImplantPlanningViewArrangement.PanoramaBelow,
                    ImplantPlanningViewType.Top,
                    SettingsForJawRidgeDefinitionProcessorPresets,
                    false
                );
            }
        }

        /// <summary>
        /// Partitioned forces the focus to MainViewer, even though the main viewer is requested
        /// closed.
        /// </summary>
        public static ImplantPlanningVisualizationPreset InspectionModeDefaultPreset
        {
            get
            {
                return new ImplantPlanningVisualizationPreset(
                    ImplantPlanningViewTypeCollection.InspectionModeDefault,
                    ImplantPlanningViewArrangement.Partitioned,
                    ImplantPlanningViewType.Top,
                    SettingsForInspectionModePresets,
                    false
                );
            }
        }

        /// <summary>
        /// Focus on SplineCut, kept only if the mandibular canal collection opens it.
        /// </summary>
        public static ImplantPlanningVisualizationPreset MandibularCanalDefinitionProcessorDefaultPreset
        {
            get
            {
                return new ImplantPlanningVisualizationPreset(
                    ImplantPlanningViewTypeCollection.MandibularCanalDefinitionProcessorDefault,
                    ImplantPlanningViewArrangement.Focused,
                    ImplantPlanningViewType.SplineCut,
                    SettingsForMandibularCanalDefinitionPresets,
                    true
                );
            }
        }

        /// <summary>
        /// Adding and template placement presets share the implant positioning settings and differ
        /// only in their view collections.
        /// </summary>
        public static ImplantPlanningVisualizationPreset ImplantPositioningProcessorDefaultAddingPreset
        {
            get
            {
                return new ImplantPlanningVisualizationPreset(
                    ImplantPlanningViewTypeCollection.ImplantPositioningProcessorDefaultAdding,
                    ImplantPlanningViewArrangement.Focused,
                    ImplantPlanningViewType.MainViewer,
                    SettingsForImplantPositioningProcessorPresets,
                    true
                );
            }
        }

        public static ImplantPlanningVisualizationPreset ImplantPositioningProcessorTemplatePlacementPreset
        {
            get
            {
                return new ImplantPlanningVisualizationPreset(
                    ImplantPlanningViewTypeCollection.ImplantPositioningProcessoTemplatePlacement,
                    ImplantPlanningViewArrangement.Focused,
                    ImplantPlanningViewType.MainViewer,
                    SettingsForImplantPositioningProcessorPresets,
                    true
                );
            }
        }

        /// <summary>
        /// The jaw-plane and jaw-ridge variants differ only in the view collection they open.
        /// </summary>
        public static ImplantPlanningVisualizationPreset ChangeImplantTypeProcessorDefaultPresetWithJawPlaneDefined
        {
            get
            {
                return new ImplantPlanningVisualizationPreset(
                    ImplantPlanningViewTypeCollection.ChangeImplantTypeProcessorControlWithJawPlaneDefined,
                    ImplantPlanningViewArrangement.Focused,
                    ImplantPlanningViewType.MainViewer,
                    null,
                    true
                );
            }
        }

        public static ImplantPlanningVisualizationPreset ChangeImplantTypeProcessorDefaultPresetWithJawRidgeDefined
        {
            get
            {
                return new ImplantPlanningVisualizationPreset(
                    ImplantPlanningViewTypeCollection.ChangeImplantTypeProcessorControlWithJawRidgeDefined,
                    ImplantPlanningViewArrangement.Focused,
                    ImplantPlanningViewType.MainViewer,
                    null,
                    true
                );
            }
        }

        public static ImplantPlanningVisualizationPreset ImplantPositioningProcessorDefaultPositioningPreset
        {
            get
            {
                return new ImplantPlanningVisualizationPreset(
                    ImplantPlanningViewTypeCollection.ImplantPositioningProcessorDefaultPositioning,
                    ImplantPlanningViewArrangement.Focused,
                    ImplantPlanningViewType.MainViewer,
                    null,
                    true
                );
            }
        }

        /// <summary>
        /// Differs from ImplantPositioningProcessorDefaultPositioningPreset only in its settings,
        /// which equality ignores.
        /// </summary>
        public static ImplantPlanningVisualizationPreset SurgicalGuideKitAndSleeveProcessorDefaultPositioningPreset
        {
            get
            {
                return new ImplantPlanningVisualizationPreset(
                    ImplantPlanningViewTypeCollection.ImplantPositioningProcessorDefaultPositioning,
                    ImplantPlanningViewArrangement.Focused,
                    ImplantPlanningViewType.MainViewer,
                    SettingsForSurgicalGuideKitAndSleeveProcessorPresets,
                    true
                );
            }
        }

        /// <summary>
        /// Holds the same values as ImplantPositioningProcessorDefaultPositioningPreset, so the two
        /// compare equal.
        /// </summary>
        public static ImplantPlanningVisualizationPreset ImplantPlanningInfoGenerationProcessorDefault
        {
            get
            {
                return new ImplantPlanningVisualizationPreset(
                    ImplantPlanningViewTypeCollection.ImplantPositioningProcessorDefaultPositioning,
                    ImplantPlanningViewArrangement.Focused,
                    ImplantPlanningViewType.MainViewer,
                    null,
                    true
                );
            }
        }

        /// <summary>
        /// Focus on Panorama is allowed here because the arrangement is Focused; under
        /// PanoramaBelow the setter would refuse it.
        /// </summary>
        public static ImplantPlanningVisualizationPreset MandibularCanalDefinitionProcessorFocusedOnPanoramic
        {
            get
            {
                return new ImplantPlanningVisualizationPreset(
                    ImplantPlanningViewTypeCollection.MandibularCanalDefinitionProcessorDefault,
                    ImplantPlanningViewArrangement.Focused,
                    ImplantPlanningViewType.Panorama,
                    SettingsForMandibularCanalDefinitionPresets,
                    true
                );
            }
        }

        /// <summary>
        /// Uses the nerve-definition collection with axial view, focused on Top.
        /// </summary>
        public static ImplantPlanningVisualizationPreset MandibularCanalDefinitionProcessorFocusedOnAxial
        {
            get
            {
                return new ImplantPlanningVisualizationPreset(
                    ImplantPlanningViewTypeCollection.NerveDefinitionWithAxial,
                    ImplantPlanningViewArrangement.Focused,
                    ImplantPlanningViewType.Top,
                    SettingsForMandibularCanalDefinitionPresets,
                    true
                );
            }
        }

        public static ImplantPlanningVisualizationPreset MandibularCanalDefinitionProcessorFocusedOnMain
        {
            get
            {
                return new ImplantPlanningVisualizationPreset(
                    ImplantPlanningViewTypeCollection.MandibularCanalDefinitionProcessorDefault,
                    ImplantPlanningViewArrangement.Focused,
                    ImplantPlanningViewType.MainViewer,
                    SettingsForMandibularCanalDefinitionPresets,
                    true
                );
            }
        }

        /// <summary>
        /// Opens the spline-attached views with the main viewer focused.
        /// </summary>
        public static ImplantPlanningVisualizationPreset NoPanoramaSplineAttachedViewsFocusedOnMain
        {
            get
            {
                return new ImplantPlanningVisualizationPreset(
                    ImplantPlanningViewTypeCollection.SplineAttached,
                    ImplantPlanningViewArrangement.Focused,
                    ImplantPlanningViewType.MainViewer,
                    null,
                    true
                );
            }
        }

        /// <summary>
        /// The opened views are listed explicitly rather than taken from a named collection.
        /// </summary>
        public static ImplantPlanningVisualizationPreset CorrectPlacementForBackwardPlanningProcessorPreset
        {
            get
            {
                return new ImplantPlanningVisualizationPreset(
                    new ImplantPlanningViewTypeCollection(new ImplantPlanningViewType[]
                    {
                        ImplantPlanningViewType.Front,
                        ImplantPlanningViewType.SplineCut,
                        ImplantPlanningViewType.SplineTangent,
                    }),
                    ImplantPlanningViewArrangement.Focused,
                    ImplantPlanningViewType.MainViewer,
                    null,
                    true
                );
            }
        }

        /// <summary>
        /// Singular on the main viewer; this passes the constructor's Singular check only if the
        /// None collection holds no views.
        /// </summary>
        public static ImplantPlanningVisualizationPreset StandardCAD
        {
            get
            {
                return new ImplantPlanningVisualizationPreset(
                    ImplantPlanningViewTypeCollection.None,
                    ImplantPlanningViewArrangement.Singular,
                    ImplantPlanningViewType.MainViewer,
                    null,
                    true
                );
            }
        }

        public static ImplantPlanningVisualizationPreset DirectionalViewsDefault
        {
            get
            {
                return new ImplantPlanningVisualizationPreset(
                    ImplantPlanningViewTypeCollection.DefaultDirectionalViewTypes,
                    ImplantPlanningViewArrangement.Focused,
                    ImplantPlanningViewType.MainViewer,
                    null,
                    true
                );
            }
        }

        /// <summary>
        /// Sinus and jaw bone segmentation presets hold identical values and compare equal;
        /// Partitioned keeps the focus on MainViewer.
        /// </summary>
        public static ImplantPlanningVisualizationPreset SinusSegmentation
        {
            get
            {
                return new ImplantPlanningVisualizationPreset(
                    ImplantPlanningViewTypeCollection.DefaultDirectionalViewTypes,
                    ImplantPlanningViewArrangement.Partitioned,
                    ImplantPlanningViewType.MainViewer,
                    null,
                    true
                );
            }
        }

        public static ImplantPlanningVisualizationPreset JawBoneSegmentationPreset
        {
            get
            {
                return new ImplantPlanningVisualizationPreset(
                    ImplantPlanningViewTypeCollection.DefaultDirectionalViewTypes,
                    ImplantPlanningViewArrangement.Partitioned,
                    ImplantPlanningViewType.MainViewer,
                    null,
                    true
                );
            }
        }

        /// <summary>
        /// Same directional views as DirectionalViewsDefault and compares equal to it.
        /// </summary>
        public static ImplantPlanningVisualizationPreset BoneReductionProfilePreset
        {
            get
            {
                return new ImplantPlanningVisualizationPreset(
                    ImplantPlanningViewTypeCollection.DefaultDirectionalViewTypes,
                    ImplantPlanningViewArrangement.Focused,
                    ImplantPlanningViewType.MainViewer,
                    null,
                    true
                );
            }
        }

        /// <summary>
        /// Built with a collection initializer that opens SplineCut and Top.
        /// </summary>
        public static ImplantPlanningVisualizationPreset AnchorPinProcessorDefault
        {
            get
            {
                return new ImplantPlanningVisualizationPreset(
                    new ImplantPlanningViewTypeCollection()
                    {
                        ImplantPlanningViewType.SplineCut,
                        ImplantPlanningViewType.Top
                    },
                    ImplantPlanningViewArrangement.Focused,
                    ImplantPlanningViewType.MainViewer,
                    null,
                    true
                );
            }
        }

        #endregion default presets

        /// <summary>
        /// SecondDICOMView is not focusable, so the focus stays on the main viewer.
        /// </summary>
        public static ImplantPlanningVisualizationPreset LoadSecondDicomDatasetAndExtractMeshProcessorDefault
        {
            get
            {
                return new ImplantPlanningVisualizationPreset(
                      ImplantPlanningViewTypeCollection.None,
                    ImplantPlanningViewArrangement.SecondDICOMView,
                    ImplantPlanningViewType.MainViewer,
                    null,
                    true
                );
            }
        }


        /// <summary>
        /// Pairs the DirectionAligned views with settings built from the same collection. The
        /// constructor forces focus to MainViewer, but the setter can move it later because
        /// SecondDICOMViewFocused accepts focus changes.
        /// </summary>
        public static ImplantPlanningVisualizationPreset LoadSecondDicomDatasetAndExtractMeshProcessorFocused
        {
            get
            {
                return new ImplantPlanningVisualizationPreset(
                    ImplantPlanningViewTypeCollection.DirectionAligned,
                    ImplantPlanningViewArrangement.SecondDICOMViewFocused,
                    ImplantPlanningViewType.MainViewer,
                    SettingsForLoadSecondDicomDatasetAndExtractMeshProcessorPresets,
                    true
                );
            }
        }

        /// <summary>
        /// Splits the screen between the main viewer and the second data set; the focus is fixed to
        /// MainViewer by the constructor.
        /// </summary>
        public static ImplantPlanningVisualizationPreset RegisterDicomToDicomProcessorDefault
        {
            get
            {
                return new ImplantPlanningVisualizationPreset(
                    ImplantPlanningViewTypeCollection.None,
                    ImplantPlanningViewArrangement.SplitBetweenMainViewerAndSecondDICOM,
                    ImplantPlanningViewType.MainViewer,
                    null,
                    true
                );
            }
        }
        /// <summary>
        /// Holds the same values and settings as RegisterDicomProcessorFocusedOnMainViewerPreset,
        /// so the two compare equal.
        /// </summary>
        public static ImplantPlanningVisualizationPreset RegisterDicomToDicomProcessorFocusedOnMainViewerPreset
        {
            get
            {
                return new ImplantPlanningVisualizationPreset(
                    ImplantPlanningViewTypeCollection.RegisterDicomProcessorPanoramaFrontSplinecut,
                    ImplantPlanningViewArrangement.Focused,
                    ImplantPlanningViewType.MainViewer,
                    DefaultSettingsForRegisterDicomProcessorViews,
                    true
                );
            }
        }

        /// <summary>
        /// Opens Top, Side and Front explicitly with the main viewer focused.
        /// </summary>
        public static ImplantPlanningVisualizationPreset RemindToLoadDicomDataProcessorPreset
        {
            get
            {
                return new ImplantPlanningVisualizationPreset(
                    new ImplantPlanningViewTypeCollection(
                        new ImplantPlanningViewType[] {
                            ImplantPlanningViewType.Top,
                            ImplantPlanningViewType.Side,
                            ImplantPlanningViewType.Front,
                        }),
                    ImplantPlanningViewArrangement.Focused,
                    ImplantPlanningViewType.MainViewer,
                    null,
                    true
                );
            }
        }

        /// <summary>
        /// Main viewer requested closed, with focus on Top, which is in the explicit list, so the
        /// constructor keeps it.
        /// </summary>
        public static ImplantPlanningVisualizationPreset JawRidgeDefinitionProcessorFocusedWithCoronalAndSagittal
        {
            get
            {
                return new ImplantPlanningVisualizationPreset(
                    new ImplantPlanningViewTypeCollection(
                        new ImplantPlanningViewType[] {
                            ImplantPlanningViewType.Top,
                            ImplantPlanningViewType.Panorama,
                            ImplantPlanningViewType.Front,
                            ImplantPlanningViewType.Side,
                        }),
                    ImplantPlanningViewArrangement.Focused,
                    ImplantPlanningViewType.Top,
                    null,
                    false
                );
            }
        }
        /// <summary>
        /// Same as the previous preset but with curve cut and tangent views in place of Front and
        /// Side.
        /// </summary>
        public static ImplantPlanningVisualizationPreset JawRidgeDefinitionProcessorFocusedWithCurveCutAndTangent
        {
            get
            {
                return new ImplantPlanningVisualizationPreset(
                    new ImplantPlanningViewTypeCollection(
                        new ImplantPlanningViewType[] {
                            ImplantPlanningViewType.Top,
                            ImplantPlanningViewType.Panorama,
                            ImplantPlanningViewType.SplineCut,
                            ImplantPlanningViewType.SplineTangent,
                        }),
                    ImplantPlanningViewArrangement.Focused,
                    ImplantPlanningViewType.Top,
                    null,
                    false
                );
            }
        }
        /// <summary>
        /// PanoramaBelow with focus Top; the panorama is listed explicitly, since the constructor
        /// does not add it the way the Arrangement setter does.
        /// </summary>
        public static ImplantPlanningVisualizationPreset JawRidgeDefinitionProcessorPanoramaBelowWithCurveCutAndTangent
        {
            get
            {
                return new ImplantPlanningVisualizationPreset(
                    new ImplantPlanningViewTypeCollection(
                        new ImplantPlanningViewType[] {
                            ImplantPlanningViewType.Top,
                            ImplantPlanningViewType.Panorama,
                            ImplantPlanningViewType.SplineCut,
                            ImplantPlanningViewType.SplineTangent,
                        }),
                    ImplantPlanningViewArrangement.PanoramaBelow,
                    ImplantPlanningViewType.Top,
                    null,
                    false
                );
            }
        }
    }
}
