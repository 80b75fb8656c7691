/*
 * Support library for ModelBuilder ConstructionParameters ValueSliders and Tooltips
 * This handles controls and tooltips for all construction parameters
 */

using DentalData;
using DentalBaseDotNet;
using DentalConfig;
using DentalGUIHelper;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows;
using System.Windows.Controls;
using static DentalData.ToothPartTypeCollection;
using static DentalBaseDotNet.FreeformSettings;

namespace DentalHelperLib
{
    /**
     * Contains the helper methods for the new Model Builder, in particular:
     * - The attached property methods for all construction parameters (includes all IConstructionParamChanger)
     * - Rotation and translation control(s)
     */
    public class ModelBuilderHelper
    {
        /// <summary>
        /// Captures a finished model-building session so it can be replayed.
        /// AutoTestPrepareAndCleanScene fills every field from the jaw's ModelBuilderSettings and
        /// from each tooth's construction parameters. It then writes the result with XmlSerialize
        /// to AutoRunDataFile inside the project directory.
        /// </summary>
        [Serializable]
        [welnodor.GenerateXmlSerializerInclude]
        public class AutoRunData
        {
            public const String AutoRunDataFile = "modelbuilderautorun.xml";

            /// <summary>
            /// keyword holds the model type keyword taken from ModelBuilderSettings.ModelType. The
            /// nullable matrix and modelHeight below come from the first Jaw part's
            /// ModelBuilderAlignmentMatrix mesh data and from GetModelHeight.
            /// </summary>
            public String keyword;
            public Matrix4? matrix;
            public double? modelHeight;
            public List<Vec3> pin_attachments;
            public List<ModelBuilderSettings.MeshAttachmentGroup> MeshAttachmentGroups;
            /// <summary>
            /// True when ModelBuilderSettings.lower_jaw_cuts was non-null at capture time, so a
            /// replay can tell an absent cut list from a present one. upper_jaw_cuts_defined
            /// follows the same rule for the upper jaw.
            /// </summary>
            public bool lower_jaw_cuts_defined;
            public List<ModelBuilderSettings.Cut> lower_jaw_cuts;
            public bool upper_jaw_cuts_defined;
            public List<ModelBuilderSettings.Cut> upper_jaw_cuts;

            /// <summary>
            /// One saved construction parameter value for one tooth. It is keyed by tooth number so
            /// the tooth can be looked up again through the jaw indexer on replay.
            /// </summary>
            public struct Parameters
            {
                public int tooth;
                public ConstructionParam param;
                public double value;
            };
            public List<Parameters> constructionParams;

            /// <summary>
            /// Pushes each stored value back onto the tooth with the stored number. Entries for
            /// which the jaw indexer returns null are skipped silently, so replaying onto a jaw
            /// with fewer teeth applies only the matching ones. constructionParams must be non-null
            /// or the loop throws.
            /// </summary>
            public void SetConstructionParams(Jaw jaw)
            {
                foreach (AutoRunData.Parameters p in constructionParams)
                {
                    Tooth t = jaw[p.tooth];
                    if (t is not null)
                    {
                        t.SetConstructionParam(p.param, p.value);
                    }
                }
            }
        };

        /// <summary>
        /// Contract for custom controls that respond to a ConstructionParam.
        /// ConfigureSlidersAndCheckboxesInsideProcessorControl collects any element implementing it
        /// and later calls one Configure overload. The checkbox overload is used when a CheckBox in
        /// the same processor control carries the same ConstructionParam; otherwise the
        /// single-argument one is used. The ConstructionParam property callback sets Description
        /// and Unit.
        /// </summary>
        public interface IConstructionParamChanger
        {
            string Description { get; set; }

            string Unit { get; set; }

            /// <summary>
            /// Used as the last dot-separated segment of the tooltip image gallery name. When null,
            /// the element's type name is used instead.
            /// </summary>
            string ImageGalleryEnding { get; }

            /// <summary>
            /// Element that receives the gallery tooltip. When null, the ConstructionParam callback
            /// falls back to the element carrying the attached property.
            /// </summary>
            FrameworkElement TooltipReceiver { get; }

            void Configure(IProcessorControl control);

            void Configure(CheckBox checkbox, IProcessorControl control);
        }

        /**
         * This is a class for configuring RotationControl.
         * Name : Name of the radio button that fires this instance.
         * FreeformSettings : FreeformingSettings that will be used by RotationControl.
         */
        public class FreeFormingRestrictions
        {
            /// <summary>
            /// Pairs a display name with a FreeformSettings preset for RotationControl. Every
            /// static factory below starts from GetDefaultSettings and changes only the fields it
            /// needs. Each looks its name up in the translation table, so the Name shown to the
            /// user is already localized.
            /// </summary>
            public FreeFormingRestrictions() { }

            public FreeFormingRestrictions(String name, FreeformSettings ffs) { Name = name; FreeformSettings = ffs; }

            public String Name { get; set; }

            public FreeformSettings FreeformSettings { get; set; }

            /// <summary>
            /// Lists and radio buttons that show the object as text display the translated Name.
            /// </summary>
            public override String ToString() { return Name; }

            /// <summary>
            /// Translation without a direction constraint (DirectionType None). MoveRotateScaleAll
            /// is switched on here, as in every preset except RotateNone.
            /// </summary>
            public static FreeFormingRestrictions TranslateFree()
            {
                FreeformSettings def = GetDefaultSettings();
                def.MoveRotateScaleAll = true;
                def.DirectionType = FreeformDirectionType.None;
                def.type = FreeformType.Translate;

                return new FreeFormingRestrictions(DentalConfig.ConfigBase.Translation["ModelCreator.MovementRestriction.TranslateFreely"], def);
            }

            /// <summary>
            /// Same as TranslateFree except that z (0,0,1) is the Direction, interpreted as
            /// PlaneNormal. TranslateZ uses the same vector with DirectionType Axis, so those two
            /// presets differ only in how the z vector is interpreted.
            /// </summary>
            public static FreeFormingRestrictions TranslateXY()
            {
                FreeformSettings def = GetDefaultSettings();
                def.MoveRotateScaleAll = true;
                def.DirectionType = FreeformDirectionType.PlaneNormal;
                def.Direction = new Vec3(0, 0, 1);
                def.type = FreeformType.Translate;

                return new FreeFormingRestrictions(DentalConfig.ConfigBase.Translation["ModelCreator.MovementRestriction.TranslateXY"], def);
            }

            public static FreeFormingRestrictions TranslateZ()
            {
                FreeformSettings def = GetDefaultSettings();
                def.MoveRotateScaleAll = true;
                def.DirectionType = FreeformDirectionType.Axis;
                def.Direction = new Vec3(0, 0, 1);
                def.type = FreeformType.Translate;

                return new FreeFormingRestrictions(DentalConfig.ConfigBase.Translation["ModelCreator.MovementRestriction.TranslateZ"], def);
            }

            /// <summary>
            /// Rotation without a direction constraint. As DefaultRotationSettings, this keeps all
            /// eight handles available, because ShowRotationControls hides handles 4 to 7 only when
            /// DirectionType is not None.
            /// </summary>
            public static FreeFormingRestrictions RotateFree()
            {
                FreeformSettings def = GetDefaultSettings();
                def.MoveRotateScaleAll = true;
                def.DirectionType = FreeformDirectionType.None;
                def.type = FreeformType.Rotate;

                return new FreeFormingRestrictions(DentalConfig.ConfigBase.Translation["ModelCreator.MovementRestriction.RotateFreely"], def);
            }

            /// <summary>
            /// Rotation with z as the PlaneNormal direction. As DefaultRotationSettings,
            /// ShowRotationControls uses this Direction as the ring axis, hides handles 4 to 7 and
            /// keeps only the four ring segments.
            /// </summary>
            public static FreeFormingRestrictions RotateZ()
            {
                FreeformSettings def = GetDefaultSettings();
                def.MoveRotateScaleAll = true;
                def.DirectionType = FreeformDirectionType.PlaneNormal;
                def.Direction = new Vec3(0, 0, 1);
                def.type = FreeformType.Rotate;

                return new FreeFormingRestrictions(DentalConfig.ConfigBase.Translation["ModelCreator.MovementRestriction.RotateZ"], def);
            }

            /// <summary>
            /// Sets only type None. ShowRotationControls and OnMouseUp compare
            /// DefaultRotationSettings.type with None, so assigning this preset keeps every
            /// rotation handle hidden.
            /// </summary>
            public static FreeFormingRestrictions RotateNone()
            {
                FreeformSettings def = GetDefaultSettings();
                def.type = FreeformType.None;

                return new FreeFormingRestrictions(DentalConfig.ConfigBase.Translation["ModelCreator.MovementRestriction.RotateNone"], def);
            }
        }


        /**
         * Helper class for adding RotationControl-stuff to the scene.
         */
        public class RotationControl : IDisposable
        {
            /// <summary>
            /// Builds eight shared-mesh handle objects and a disc in the viewer and hooks viewer
            /// and object events. Order matters: AddControls must fill _rotationControls before
            /// AddDelegates subscribes to each handle. RemoveDelegates runs first so no handler is
            /// attached twice. When the viewer shows touch-screen buttons by default (a value above
            /// zero), that value is saved and replaced by the RotationControl state, and Dispose
            /// restores it.
            /// </summary>
            public RotationControl(Viewer v)
            {
                _viewer = v;
                _controlsVisible = false;
                _transformedObjects = new List<ViewerObject>();
                _disposed = false;
                _ffDisabledSettings = GetDefaultSettings();
                _ffDisabledSettings.type = FreeformType.None;

                SetDefaultRotationAxis();
                AddControls();

                RemoveDelegates();
                AddDelegates();

                if(v.TouchScreenButtonVisibilityByDefault > 0)
                {
                    viewerTouchScreenButtonVisibilityResetValue = v.TouchScreenButtonVisibilityByDefault;
                    v.SetTouchScreenButtonActivationStates(TouchScreenButtonActivationStates.On, TouchScreenButtonActivationStates.RotationControl);
                    v.TouchScreenButtonVisibilityByDefault = (int)TouchScreenButtonActivationStates.RotationControl;
                }
            }


            /// <summary>
            /// Public disposal goes through Dispose(true), which unhooks events, removes handles
            /// and disc from the viewer, and restores the touch-screen defaults.
            /// </summary>
            public void Dispose() { Dispose(true); }

            /// <summary>
            /// Assigning first unhooks OnMouseDownNonControl from the previous objects. It then
            /// drops any handle or disc owned by this control, so a click on a handle is handled
            /// only by OnMouseDownRotationControl, and hooks each remaining object. The getter
            /// returns the filtered list built here, not the list that was assigned.
            /// </summary>
            public List<ViewerObject> TransformedObjects
            {
                get { return _transformedObjects; }
                set
                {
                    RemoveTransformedObjectDelegates();
                    List<ViewerObject> ownedObjects = ViewerObjectsOwnedByRotationControl();
                    _transformedObjects = value.Where(x => !ownedObjects.Contains(x)).ToList();
                    if (_transformedObjects is not null)
                    {
                        foreach (ViewerObject obj in _transformedObjects)
                        {
                            obj.OnMouseDownObject += new OnMouseDownObjectEvent(OnMouseDownNonControl);
                        }
                    }
                }
            }

            /// <summary>
            /// Objects listed here still react to clicks but are left out of the box that positions
            /// and sizes the handles in TransformedObjectsOBox.
            /// </summary>
            public List<ViewerObject> ObjectsIgnoredDuringBoundingBoxCalculaation { get; set; }

            /// <summary>
            /// Put into the viewer when a transformed object is clicked without Ctrl alone held,
            /// and, with type set to None, after such a mouse release.
            /// </summary>
            public FreeformSettings DefaultTranslationSettings { get; set; }

            /// <summary>
            /// Used when Ctrl alone is held on click or release. Its type None hides all handles, a
            /// DirectionType other than None hides handles 4 to 7 and supplies the ring axis, and a
            /// Custom CenterPointType supplies the pivot.
            /// </summary>
            public FreeformSettings DefaultRotationSettings { get; set; }

            /// <summary>
            /// When set, the group id is copied to every handle (null becomes group 0). Clicks then
            /// switch the viewer to group-based movement instead of MoveRotateScaleAll, and only
            /// transformed objects with this id count toward the bounding box.
            /// </summary>
            public int? UseFreeformMovementGroup
            {
                get
                {
                    return _UseFreeformMovementGroup;
                }
                set
                {
                    _UseFreeformMovementGroup = value;
                    int g = value ?? 0;

                    foreach (ViewerObject rotationControl in _rotationControls)
                    {
                        rotationControl.FreeformMovementGroupId = g;
                    }
                }
            }

            /// <summary>
            /// When true, ShowRotationControls scales each handle with the inverse of the viewer
            /// zoom, within fixed limits.
            /// </summary>
            public bool DynamicControlSize { get; set; }

            /// <summary>
            /// Returns the eight handle slots plus the disc; the TransformedObjects setter uses
            /// this to keep them out of the transformed list. After RemoveControls the handle slots
            /// are null, so the list can then contain null entries.
            /// </summary>
            public List<ViewerObject> ViewerObjectsOwnedByRotationControl()
            {
                List<ViewerObject> l = new List<ViewerObject>();
                if (_rotationControls is not null)
                {
                    l.AddRange(_rotationControls);
                }
                if (_rotationPlane is not null)
                {
                    l.Add(_rotationPlane);
                }

                return l;
            }

            /// <summary>
            /// Only the disposing path releases anything, and a second call returns at once. The
            /// touch-screen reset runs only if the constructor saved a value, so a viewer that had
            /// no default touch-screen buttons is left untouched.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (_disposed)
                {
                    return;
                }

                if (disposing)
                {
                    RemoveDelegates();
                    RemoveControls();

                    if (viewerTouchScreenButtonVisibilityResetValue.HasValue)
                    {
                        _viewer.TouchScreenButtonVisibilityByDefault = viewerTouchScreenButtonVisibilityResetValue.Value;
                        _viewer.SetTouchScreenButtonActivationStates(TouchScreenButtonActivationStates.RotationControl, TouchScreenButtonActivationStates.RotationControl);
                        _viewer.SetTouchScreenButtonStateAllOff();
                    }

                    _viewer = null;
                    _disposed = true;
                    _transformedObjects = null;
                    ObjectsIgnoredDuringBoundingBoxCalculaation = null;
                }

                _disposed = true;
            }

            //
            // Bounding Box over all objects of TransformedObjects that have their FreeformingAllowed set to true in case UseFreeformMovementGroup is not null, the object needs to be in the freeformMovementGroup to be added to the BoundingBox
            //
            protected OBox3? TransformedObjectsOBox()
            {
                // A null or empty list returns null, which makes ShowRotationControls return
                // before placing the handles. The OBox3 is fitted to the corners of each remaining
                // object's BoundingBoxO, so it encloses those boxes rather than the mesh vertices.
                if (_transformedObjects is null || _transformedObjects.Count == 0) { return null; }

                List<Vec3> c = new List<Vec3>();

                List<ViewerObject> listOfTransformedObjects = _transformedObjects;

                if (ObjectsIgnoredDuringBoundingBoxCalculaation is not null)
                {
                    listOfTransformedObjects = listOfTransformedObjects.Except(ObjectsIgnoredDuringBoundingBoxCalculaation).ToList();
                }

                if (UseFreeformMovementGroup.HasValue)
                {
                    listOfTransformedObjects = listOfTransformedObjects.Where(x => x.FreeformMovementGroupId == UseFreeformMovementGroup.Value).ToList();
                }

                foreach (ViewerObject obj in listOfTransformedObjects)
                {
                    //only create OBBs from bounding boxed, not meshes
                    //this is done for example by RangeOfMotionAnalysis, which adds a lot of lines, which make the overall bb way too large!
                    c.AddRange(obj.BoundingBoxO.Corners);
                }

                return new OBox3(c);
            }

            /// <summary>
            /// Subscribes to the viewer's key, mouse-up, freeform-movement and focus events and to
            /// mouse-down on each handle. Transformed objects are hooked separately, by the
            /// TransformedObjects setter.
            /// </summary>
            void AddDelegates()
            {
                _viewer.OnViewerKeyDown += new System.Windows.Forms.KeyEventHandler(OnViewerKeyDown);
                _viewer.OnViewerKeyUp += new System.Windows.Forms.KeyEventHandler(OnViewerKeyUp);
                _viewer.MouseUp += new System.Windows.Forms.MouseEventHandler(OnMouseUp);
                _viewer.OnViewerFreeformMovement += new OnViewerFreeformMovementEventHandler(OnViewerFreeformMovement);
                _viewer.LostFocus += new EventHandler(OnLostFocus);

                foreach (ViewerObject obj in _rotationControls)
                {
                    obj.OnMouseDownObject += new OnMouseDownObjectEvent(OnMouseDownRotationControl);
                }
            }

            /// <summary>
            /// A new delegate works with -= because delegates with the same target and method
            /// compare equal, so these lines remove the handlers that AddDelegates added. The null
            /// checks let this run after disposal has cleared the viewer.
            /// </summary>
            void RemoveDelegates()
            {
                if (_viewer is not null)
                {
                    _viewer.OnViewerKeyDown -= new System.Windows.Forms.KeyEventHandler(OnViewerKeyDown);
                    _viewer.OnViewerKeyUp -= new System.Windows.Forms.KeyEventHandler(OnViewerKeyUp);
                    _viewer.MouseUp -= new System.Windows.Forms.MouseEventHandler(OnMouseUp);
                    _viewer.OnViewerFreeformMovement -= new OnViewerFreeformMovementEventHandler(OnViewerFreeformMovement);
                    _viewer.LostFocus -= new EventHandler(OnLostFocus);
                }

                RemoveTransformedObjectDelegates();

                if (_rotationControls is not null)
                {
                    foreach (ViewerObject obj in _rotationControls)
                    {
                        obj.OnMouseDownObject -= new OnMouseDownObjectEvent(OnMouseDownRotationControl);
                    }
                }
            }

            void RemoveTransformedObjectDelegates()
            {
                if (_transformedObjects is not null)
                {
                    foreach (ViewerObject obj in _transformedObjects)
                    {
                        obj.OnMouseDownObject -= new OnMouseDownObjectEvent(OnMouseDownNonControl);
                    }
                }
            }

            /// <summary>
            /// Returns false for a null list. Ctrl shows the handles only if at least one
            /// transformed object allows freeforming.
            /// </summary>
            bool AnyTransformedObjectFreeformingAllowed()
            {
                if (_transformedObjects is null)
                {
                    return false;
                }

                return _transformedObjects.Any(x => x.FreeformingAllowed);
            }

            /// <summary>
            /// Losing focus hides handles and disc and clears _controlsVisible, so the next Ctrl
            /// key-down in the viewer can show them again.
            /// </summary>
            void OnLostFocus(object sender, EventArgs e)
            {
                ShowRotationControls(false);
                _controlsVisible = false;

                //for some reason this is necessary, as - if STRG+CLIC is pressed, it is not reliable back again
                _viewer.FreeformSettings = _ffDisabledSettings;
            }

            /// <summary>
            /// Ctrl shows the handles only when they are hidden, the viewer has no active freeform
            /// type, and some transformed object allows freeforming. Repeated key-down events do
            /// nothing once _controlsVisible is true.
            /// </summary>
            void OnViewerKeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
            {
                if (e.Control && !_controlsVisible && _viewer.FreeformSettings.type == FreeformType.None && AnyTransformedObjectFreeformingAllowed())
                {
                    ShowRotationControls(true);
                    _controlsVisible = true;
                }
            }

            /// <summary>
            /// Any key-up without Ctrl still held ends the rotation mode. Freeform is switched off
            /// with the disabled template and the handles are hidden.
            /// </summary>
            void OnViewerKeyUp(object sender, System.Windows.Forms.KeyEventArgs e)
            {
                if (!e.Control && _controlsVisible)
                {
                    _viewer.FreeformSettings = _ffDisabledSettings;

                    ShowRotationControls(false);
                    _controlsVisible = false;
                }
            }

            /// <summary>
            /// Disabling hides the handles at once. Enabling shows nothing until the next Ctrl
            /// press, because ShowRotationControls also checks this flag.
            /// </summary>
            public bool RotationControlsEnabled
            {
                get { return _rotationControlsEnabled; }
                set
                {
                    _rotationControlsEnabled = value;

                    if (!_rotationControlsEnabled)
                    {
                        ShowRotationControls(_rotationControlsEnabled);
                    }
                }
            }

            // Call this if there is something wrong with _rotationAxis
            // Second option for first axis is the world x-axis for consistency
            void SetDefaultRotationAxis()
            {
                // Resets the frame to world x, y and z and the disc radius to 1. It is used at
                // construction and whenever SanitizeRotationAxis finds the frame degenerate.
                for (int i = 0; i < 3; ++i)
                {
                    _rotationAxis[i] = Vec3.Axis(i);
                }
                _rotationCircleRadius = 1.0;
            }

            // Call this function after _rotationAxis (columns) was computed
            void SanitizeRotationAxis()
            {
                // The frame counts as degenerate when Det3 of the matrix built from the three axes
                // is below 0.0001 in magnitude. For example, two parallel axes give a zero cross
                // product and a zero determinant. World axes then replace the frame, so
                // normalizing and disc setup get usable vectors.
                const double epsilon = 0.0001;
                double det = Matrix4.TransformationToCoordinateSystem(_rotationAxis[0], _rotationAxis[1], _rotationAxis[2]).Det3;
                if (Math.Abs(det) < epsilon)
                {
                    SetDefaultRotationAxis();
                }
            }

            /// <summary>
            /// Ends a drag; only the left button counts. The viewer gets the rotation or
            /// translation defaults, chosen by whether Ctrl alone is held, with type None, so
            /// nothing moves until the next click picks a mode.
            /// </summary>
            void OnMouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
            {
                if (e.Button != System.Windows.Forms.MouseButtons.Left)
                {
                    return;
                }

                FreeformSettings ff = (_viewer.FreeformSettings = (System.Windows.Forms.Control.ModifierKeys == System.Windows.Forms.Keys.Control) ? DefaultRotationSettings : DefaultTranslationSettings);
                ff.type = FreeformType.None;
                _viewer.FreeformSettings = ff;
                _viewer.FreeformButtons = ViewerMouseButtons.left;

                //  this is often only the case when we've rotated a little, thus the rotation controls move
                //  we ignore all the other elements as we NEED x on index 0, y on index 1 and z on index 2
                //  because of this z-index (2) has to be the non rotated vector
                _rotationAxis[0] = _rotationControls[4].Location - _rotationControls[5].Location;
                // Axis 1 comes from handles 6 and 7. Axis 2 is the cross product of the two, so it
                // stays perpendicular to both after the handles were rotated.
                _rotationAxis[1] = _rotationControls[6].Location - _rotationControls[7].Location;
                _rotationAxis[2] = _rotationAxis[0].Cross(_rotationAxis[1]);

                //Max _rotationAxis[0].Length/2 == min this._rotationAxis[1].Length/2
                _rotationCircleRadius = _rotationAxis[0].Length / 2.0;
                // The radius is half the handle 4 to handle 5 distance, because those handles sit
                // at plus and minus d along axis 0. With d = 21 the distance is 42, giving radius
                // 21 again. Sanitizing runs before normalizing, so a degenerate frame is replaced
                // before the axes are scaled to unit length.
                SanitizeRotationAxis();
                for (int i = 0; i < 3; ++i)
                {
                    _rotationAxis[i].Normalize();
                }



                // this is needed because we only show the rotation controls at start up to avoid the rotators for 10sec
                if (_controlsVisible && DefaultRotationSettings.type != FreeformType.None)
                {
                    // Restores the four ring segments after a drag. The other four handles come
                    // back only for rotation without a direction constraint, matching what
                    // ShowRotationControls shows.
                    for (int i = 0; i < 4; ++i)
                    {
                        _rotationControls[i].Visible = true;
                    }

                    if (DefaultRotationSettings.DirectionType == FreeformDirectionType.None)
                    {
                        for (int i = 4; i < 8; ++i)
                        {
                            _rotationControls[i].Visible = true;
                        }
                    }
                }

                // The disc is shown only while a handle is being dragged.
                _rotationPlane.Visible = false;

                // Unless rotation is enabled and Ctrl alone is still held, the handles are hidden
                // and the mode ends. Ctrl combined with another modifier counts as not held.
                if (!RotationControlsEnabled || System.Windows.Forms.Control.ModifierKeys != System.Windows.Forms.Keys.Control)
                {
                    ShowRotationControls(false);
                    _controlsVisible = false;
                }
            }

            /// <summary>
            /// Clicking a transformed object starts a drag of the scene objects: rotation when Ctrl
            /// alone is held, translation otherwise. If this control was disposed but the object
            /// still fires, the handler removes itself from that object and returns.
            /// </summary>
            void OnMouseDownNonControl(ViewerMouseEventArgs argsMayBeNull)
            {
                if (argsMayBeNull is null)
                {
                    return;
                }

                if (_viewer is null || _rotationControls is null)
                {
                    argsMayBeNull.ViewerObject.OnMouseDownObject -= new OnMouseDownObjectEvent(OnMouseDownNonControl);
                    return;
                }

                if (argsMayBeNull.Button != System.Windows.Forms.MouseButtons.Left)
                {
                    return;
                }

                FreeformSettings ff = (System.Windows.Forms.Control.ModifierKeys == System.Windows.Forms.Keys.Control) ? DefaultRotationSettings : DefaultTranslationSettings;

                // With a movement group set, only objects sharing the group id move, instead of
                // every freeform-enabled object.
                if (UseFreeformMovementGroup.HasValue)
                {
                    ff.UseFreeformMovementGroupIds = true;
                    ff.MoveRotateScaleAll = false;
                }

                _viewer.FreeformSettings = ff;

                // Handles are hidden during the drag; OnMouseUp brings them back if Ctrl is still
                // held.
                foreach (ViewerObject rotObj in _rotationControls)
                {
                    rotObj.Visible = false;
                }
            }

            /// <summary>
            /// Finds which of the eight handles was clicked and ignores any other object. Each
            /// handle group picks a rotation axis and two in-plane vectors that span the disc. Only
            /// the clicked group stays visible while dragging.
            /// </summary>
            void OnMouseDownRotationControl(ViewerMouseEventArgs argsMayBeNull)
            {
                if (argsMayBeNull is null)
                {
                    return;
                }

                int index = -1;
                for (int i = 0; i < 8; ++i)
                {
                    if (argsMayBeNull.ViewerObject == _rotationControls[i])
                    {
                        index = i;
                        break;
                    }
                }

                if (index < 0)
                {
                    return;
                }

                for (int i = 0; i < 8; ++i)
                {
                    _rotationControls[i].Visible = false;
                }

                //	setup free rotation
                FreeformSettings ffs = GetDefaultSettings();
                // The preset is built from defaults rather than from DefaultRotationSettings. The
                // axis and pivot set below therefore replace any constraint of the default preset.
                ffs.type = FreeformType.Rotate;
                ffs.MoveRotateScaleAll = true;

                Vec3 axis = new Vec3();
                Vec3 v1 = new Vec3();
                Vec3 v2 = new Vec3();
                _rotationPlane.Visible = true;
                if (index < 4)
                {
                    //	pick rotation axis (determined by rotation control) and tangential directions relative to an arrow or a Torus segment
                    axis = _rotationAxis[2];
                    v1 = _rotationAxis[0];
                    v2 = _rotationAxis[1];

                    //	show other three toruses on same circle
                    for (int i = 0; i < 4; ++i)
                    {
                        _rotationControls[i].Visible = true;
                    }
                }
                else if (index == 4 || index == 5) // axis y
                {
                    // Handles 4 and 5 lie on axis 0, so their ring turns about axis 1, in the
                    // plane of axes 0 and 2.
                    axis = _rotationAxis[1];
                    v1 = _rotationAxis[0];
                    v2 = _rotationAxis[2];

                    _rotationControls[4].Visible = true;
                    _rotationControls[5].Visible = true;
                }
                else if (index == 6 || index == 7) // axis x
                {
                    // Handles 6 and 7 lie on axis 1, so their ring turns about axis 0, in the
                    // plane of axes 1 and 2.
                    axis = _rotationAxis[0];
                    v1 = _rotationAxis[1];
                    v2 = _rotationAxis[2];

                    _rotationControls[6].Visible = true;
                    _rotationControls[7].Visible = true;
                }
                else
                {
                    ffs = DefaultRotationSettings;
                    _rotationPlane.Visible = false;
                }

                //	setup free rotation (relies on rotation center)
                if (_rotationPlane.Visible)
                {
                    // Rotation is confined to the plane normal to the picked axis and pivots on
                    // _rotationCenter. The disc is drawn in that plane, spanned by v1 and v2
                    // scaled to the radius; with radius 21 both spanning vectors are 21 long.
                    ffs.Direction = axis;
                    ffs.DirectionType = FreeformDirectionType.PlaneNormal;
                    ffs.CenterPoint = _rotationCenter;
                    ffs.CenterPointType = FreeformCenterPointType.Custom;
                    _rotationPlane.Set(_rotationCenter, v1 * _rotationCircleRadius, v2 * _rotationCircleRadius);
                }

                //	if MovementGroups are Enabled, we need to change the FreeformSettings here
                if (UseFreeformMovementGroup.HasValue)
                {
                    // The handles carry the same group id (see UseFreeformMovementGroup), so with
                    // groups enabled they rotate together with the grouped objects.
                    ffs.MoveRotateScaleAll = false;
                    ffs.UseFreeformMovementGroupIds = true;
                }

                //	setup freeform settings
                _viewer.FreeformSettings = ffs;
            }

            /// <summary>
            /// The disc follows handle 0. When the viewer reports a movement step for handle 0, the
            /// disc matrix is multiplied on the right by the same relative matrix. Reports for
            /// other objects are ignored, so the disc moves once per step.
            /// </summary>
            void OnViewerFreeformMovement(ViewerObject vobj, Matrix4 relativeMatrix, ViewerObject vobjThatWasOriginallyMovedByMouseIfDifferent)
            {
                if (_rotationControls[0] != vobj)
                {
                    return;
                }
                _rotationPlane.MatrixToWorld = _rotationPlane.MatrixToWorld * relativeMatrix;
            }

            /// <summary>
            /// Loads the handle mesh once from the library's controls folder and shares it for the
            /// other seven handles. Each handle starts hidden and is freeform-movable with a box
            /// mouse collider. Each is also excluded from serialization and freeform auto-backup
            /// and has no specular highlight.
            /// </summary>
            void AddControls()
            {
                for (int i = 0; i < 8; ++i)
                {
                    if (i == 0)
                    {
                        _rotationControls[i] = new ViewerObject(_viewer, Config.ApplicationSettings.LibDir + "\\controls\\rotationcontrol.off");
                    }
                    else
                    {
                        _rotationControls[i] = MeshFactoryDotNet.CreateSharedMesh(_rotationControls[0]);
                    }

                    _viewer.AddObject(_rotationControls[i]);
                    _rotationControls[i].Visible = false;
                    _rotationControls[i].FreeformingAllowed = true;
                    _rotationControls[i].IsMouseCollider = MouseColliderState.Box;
                    _rotationControls[i].SerializationDisabled = true;
                    _rotationControls[i].FreeformDisableFreeformAutoBackup = true;
                    _rotationControls[i].ColorShininess = 0;
                    _rotationControls[i].ColorSpecular = System.Drawing.Color.Black;
                }

                for (int i = 0; i < 4; ++i)
                {
                    // Ring segments 0 to 3 use the configured Z color, blue by default. Handles 6
                    // and 7 take the X color and 4 and 5 the Y color, both lime green by default.
                    // Ambient is set equal to diffuse for each handle.
                    _rotationControls[i].ColorDiffuse = Config.ColorParams.GetColor("ModelBuilder.RotationControlZ", System.Drawing.Color.Blue);
                    _rotationControls[i].ColorAmbient = _rotationControls[i].ColorDiffuse;
                }

                for (int i = 6; i < 8; ++i)
                {
                    _rotationControls[i].ColorDiffuse = Config.ColorParams.GetColor("ModelBuilder.RotationControlX", System.Drawing.Color.LimeGreen);
                    _rotationControls[i].ColorAmbient = _rotationControls[i].ColorDiffuse;
                }
                for (int i = 4; i < 6; ++i)
                {
                    _rotationControls[i].ColorDiffuse = Config.ColorParams.GetColor("ModelBuilder.RotationControlY", System.Drawing.Color.LimeGreen);
                    _rotationControls[i].ColorAmbient = _rotationControls[i].ColorDiffuse;
                }

                // add a plane
                _rotationPlane = new RectangleObject(_viewer);
                // The disc is a rectangle object drawn as a disc. It stays hidden until a handle
                // is dragged and is not serialized.
                _rotationPlane.Visible = false;
                _rotationPlane.DrawAsDisc = true;
                _rotationPlane.SerializationDisabled = true;
                _viewer.AddObject(_rotationPlane);

                Vec3 c = BasicsHelper.Color.ColorToVec3(Config.ColorParams.GetColor("ModelBuilder.RotationControlDiscColor", System.Drawing.Color.Black));
                _rotationPlane.ColorDiffuse = BasicsHelper.Color.VecToColor(c);

                // The specular color is the disc color plus 0.3 per channel, so black becomes the
                // vector 0.3, 0.3, 0.3. The disc is drawn at 30 percent opacity.
                double shin = 0.3;
                _rotationPlane.ColorSpecular = BasicsHelper.Color.VecToColor(c + new Vec3(shin, shin, shin));
                _rotationPlane.Opacity = 0.3;
            }

            /// <summary>
            /// Removes the handles in reverse order and nulls their slots, then removes the disc.
            /// The array itself remains, so later loops over it meet null entries.
            /// </summary>
            void RemoveControls()
            {
                if (_rotationControls is not null && _viewer is not null)
                {
                    for (int i = _rotationControls.Count() - 1; i >= 0; --i)
                    {
                        _viewer.RemoveObject(_rotationControls[i]);
                        _rotationControls[i] = null;
                    }
                }

                if (_viewer is not null)
                {
                    _viewer.RemoveObject(_rotationPlane);
                }
            }

            /// <summary>
            /// Showing is forced off when rotation is disabled or the default rotation type is
            /// None. Hiding also hides the disc and stops there. Showing recomputes the whole
            /// handle layout from the current bounding box, so the handles match the objects'
            /// present position.
            /// </summary>
            void ShowRotationControls(bool onOff)
            {
                if (!_rotationControlsEnabled || DefaultRotationSettings.type == FreeformType.None)
                {
                    onOff = false;
                }

                foreach (ViewerObject obj in _rotationControls)
                {
                    obj.Visible = onOff;
                }

                if (!onOff)
                {
                    _rotationPlane.Visible = false;
                }

                if (!onOff)
                {
                    return;
                }

                OBox3? tmpbox = TransformedObjectsOBox();

                if (!tmpbox.HasValue) { return; }
                OBox3 box = tmpbox.Value;

                //	insert box axes of into sorting array, but filter out zero-length axes
                Vec3[] rotAxes = new Vec3[3];

                //	if DirectionType is not None create a rotation like an arrow. Use the given axis for this and remove all
                //  rotations but x and y
                //  we construct the first of the two vectors lying on the rotation to start, we also force the z-axis
                //  be perpendicular to the cutting plane
                Vec3 ffAxis = Vec3.AxisZ;
                // A DirectionType other than None makes the preset's normalized Direction the ring
                // axis and hides handles 4 to 7, so only rotation about that axis is offered.
                // Otherwise world z is the ring axis.
                if (DefaultRotationSettings.DirectionType != FreeformDirectionType.None)
                {
                    FreeformSettings ffs = DefaultRotationSettings;
                    ffAxis = ffs.Direction.GetNormalized();

                    for (int i = 4; i < 8; ++i)
                    {
                        _rotationControls[i].Visible = false;
                    }
                }

                // The box axes are projected onto the plane through the origin perpendicular to
                // the ring axis. The first axis picked below therefore lies flat in the ring's
                // plane.
                CPlane cut = new CPlane(ffAxis, 0.0);
                for (int i = 0; i < 3; ++i)
                {
                    rotAxes[i] = cut.projectVector(box.GetAxis(i));
                }

                //	sort axes with decreasing length
                Array.Sort(rotAxes, (Vec3 x, Vec3 y) => { return (x.GetLengthSqr() > y.GetLengthSqr()) ? -1 : 1; });

                //	set minimal circle radius to diagonal length of bounding box
                double d = box.DiagonalLength / 2.0 + 1.0;
                // The sort puts the longest projected box axis first; it becomes axis 0. The
                // radius is half the box diagonal plus one unit, so a diagonal of 40 gives 21, and
                // the rings lie outside every box corner.
                _rotationCircleRadius = d;

                //	setup coherent coordinate system of the bbox with z-axis along rotation axis
                rotAxes[0].Normalize();
                // Axis 2 is the ring axis and axis 1 is the cross product of axes 0 and 2. Axis 0
                // and the ring axis together fix the whole frame.
                rotAxes[2] = ffAxis;
                rotAxes[1] = rotAxes[0].Cross(rotAxes[2]);
                SanitizeRotationAxis();

                for (int i = 0; i < 3; ++i)
                {
                    _rotationAxis[i] = rotAxes[i];
                }

                // A Custom center point in the rotation defaults overrides the box center as
                // pivot. The handles below are still placed around the box center.
                if (DefaultRotationSettings.CenterPointType == FreeformCenterPointType.Custom)
                {
                    _rotationCenter = DefaultRotationSettings.CenterPoint;
                }
                else
                {
                    //	rotations are done w.r.t. the bbox center
                    _rotationCenter = box.Center;
                }

                // axis and circular vectors
                Matrix4 m = Matrix4.Rotation(rotAxes[2], Math.PI / 2.0);
                // circle[0] points midway between axes 0 and 1. Each further entry is the previous
                // one turned 90 degrees about the ring axis, giving four diagonal directions at
                // 45, 135, 225 and 315 degrees.
                Vec3[] circle = new Vec3[4];
                circle[0] = (rotAxes[0] + rotAxes[1]).GetNormalized();
                for (int i = 1; i < 4; ++i)
                {
                    circle[i] = m * circle[i - 1];
                }

                //	put the 0-3 torus at distance d from the bbox center
                //  the Matrix4 is column major, so we have mat[x][0], mat[x][1], mat[x][2] for the x vector and
                //  mat[x][3] for the translation -> TransformationToCoordinateSystem is right.
                for (int i = 0; i < 4; ++i)
                {
                    // Each ring segment sits at distance d along its own diagonal. It is oriented
                    // by the negated ring axis, the next diagonal and its own diagonal.
                    _rotationControls[i].MatrixToWorld = Matrix4.TransformationToCoordinateSystem(
                        -rotAxes[2],
                        circle[(i + 1) % 4],
                        circle[i],
                        box.Center + circle[i] * d);
                }

                // Handles 4 and 5 sit at plus and minus d along axis 0, and handles 6 and 7 along
                // axis 1. OnMouseUp later measures these pairs to recover the axes after a
                // rotation.
                _rotationControls[4].MatrixToWorld = Matrix4.TransformationToCoordinateSystem(
                    -rotAxes[1],
                    rotAxes[2],
                    rotAxes[0],
                    box.Center + rotAxes[0] * d);

                _rotationControls[5].MatrixToWorld = Matrix4.TransformationToCoordinateSystem(
                    rotAxes[1],
                    rotAxes[2],
                    -rotAxes[0],
                    box.Center - rotAxes[0] * d);

                _rotationControls[6].MatrixToWorld = Matrix4.TransformationToCoordinateSystem(
                    rotAxes[0],
                    rotAxes[2],
                    rotAxes[1],
                    box.Center + rotAxes[1] * d);

                _rotationControls[7].MatrixToWorld = Matrix4.TransformationToCoordinateSystem(
                    -rotAxes[0],
                    rotAxes[2],
                    -rotAxes[1],
                    box.Center - rotAxes[1] * d);

                if (DynamicControlSize)
                {
                    // 1.0 world unit occupies about 250 pixels on a 4k screen (2160 pixels in height) => scale = 250/2500 = 0.1
                    double scale = 0.1 / _rotationControls[0].Viewer.ZoomFactor;
                    // The scale is 0.1 divided by the zoom factor, clamped to 0.05 through 1.0.
                    // Zoom 0.5 gives 0.2, zoom 0.05 gives 2 which is cut to 1.0, and zoom 4 gives
                    // 0.025 which is raised to 0.05.
                    if (scale > 1.0)
                    {
                        scale = 1.0;
                    }
                    if (scale < 0.05)
                    {
                        scale = 0.05;
                    }

                    // Each handle is scaled about its own location.
                    foreach (var rotObj in _rotationControls)
                    {
                        //it is important to prepend this matrix to not screw up the relative freeform matrix calculation
                        rotObj.MatrixToWorld *= Matrix4.Scaling(scale, rotObj.Location);
                    }
                }
            }

            /// <summary>
            /// Fixed slot layout: 0 to 3 are ring segments around axis 2, 4 and 5 sit on axis 0,
            /// and 6 and 7 on axis 1. All methods index these slots directly.
            /// </summary>
            ViewerObject[] _rotationControls = new ViewerObject[8];
            /// <summary>
            /// Unit frame of the rings after ShowRotationControls or OnMouseUp: index 0 is x, 1 is
            /// y, and 2 is the ring axis.
            /// </summary>
            Vec3[] _rotationAxis = new Vec3[3];
            double _rotationCircleRadius;
            Vec3 _rotationCenter;
            RectangleObject _rotationPlane;

            Viewer _viewer;
            List<ViewerObject> _transformedObjects;
            /// <summary>
            /// Whether Ctrl mode has shown the handles. It can differ from the handles' Visible
            /// flags, for example while a drag hides them.
            /// </summary>
            bool _controlsVisible;
            bool _disposed;

            /// <summary>
            /// Template with type None, assigned to the viewer whenever Ctrl mode ends or focus is
            /// lost.
            /// </summary>
            FreeformSettings _ffDisabledSettings;

            /// <summary>
            /// Saved viewer default for touch-screen buttons. It is null when the viewer had none,
            /// in which case Dispose leaves the viewer's touch-screen state alone.
            /// </summary>
            int? viewerTouchScreenButtonVisibilityResetValue = null;

            private bool _rotationControlsEnabled = true;

            private int? _UseFreeformMovementGroup = null;
        }


        /// <summary>
        /// Adapter that lets the ConstructionParam callback set a ValueSlider's description and
        /// unit. Both Configure methods do nothing. Because ending and receiver are null, the
        /// tooltip lands on the slider itself, and the gallery name ends with the slider's type
        /// name.
        /// </summary>
        private class ValueSliderChanger : IConstructionParamChanger
        {
            public ValueSlider Slider { get; }

            public ValueSliderChanger(ValueSlider slider)
            {
                Slider = slider;
            }

            public string Description
            {
                get => Slider.Description;
                set => Slider.Description = value;
            }

            public string Unit
            {
                get => Slider.Unit;
                set => Slider.Unit = value;
            }

            public string ImageGalleryEnding => null;

            public FrameworkElement TooltipReceiver => null;

            public void Configure(IProcessorControl control) { }

            public void Configure(CheckBox checkbox, IProcessorControl control) { }
        }

        /// <summary>
        /// Description maps to the checkbox Content and is read back only when Content is a string.
        /// A checkbox with other content reports null, and the callback then replaces that content
        /// with the translated parameter name. Unit is only stored.
        /// </summary>
        private class CheckBoxChanger : IConstructionParamChanger
        {
            public CheckBox CheckBox { get; }

            public CheckBoxChanger(CheckBox checkBox)
            {
                CheckBox = checkBox;
            }

            public string Description
            {
                get => CheckBox.Content as string;
                set => CheckBox.Content = value;
            }

            public string Unit { get; set; }

            public string ImageGalleryEnding => null;

            public FrameworkElement TooltipReceiver => null;

            public void Configure(IProcessorControl control) { }

            public void Configure(CheckBox checkbox, IProcessorControl control) { }
        }

        /// <summary>
        /// Description maps to the RangeSlider. Unit is held here only and is never passed to the
        /// slider.
        /// </summary>
        private class RangeSliderChanger : IConstructionParamChanger
        {
            public RangeSlider Slider { get; }
            public RangeSliderChanger(RangeSlider rangeSlider)
            {
                Slider = rangeSlider;
            }

            public string Description
            {
                get => Slider.Description;
                set => Slider.Description = value;
            }

            public string Unit { get; set; }

            public string ImageGalleryEnding => null;

            public FrameworkElement TooltipReceiver => null;

            public void Configure(IProcessorControl control) { }

            public void Configure(CheckBox checkbox, IProcessorControl control) { }
        }

        /// <summary>
        /// Writes the checkbox state to every applicable tooth as 1.0 when checked and 0.0 when
        /// unchecked or indeterminate, then notifies the optional callback. The instance lives in
        /// the checkbox Tag, so repeated configuration reuses it.
        /// </summary>
        class CheckBoxHandler
        {
            IProcessor processor;
            ConstructionParam cparam;
            CheckBox checkbox;
            ConstructionParameterChangedEvent cparam_changed;

            public CheckBoxHandler(IProcessor proc, ConstructionParam cp, CheckBox cb, ConstructionParameterChangedEvent cpce)
            {
                processor = proc;
                cparam = cp;
                checkbox = cb;
                cparam_changed = cpce;
            }

            public void ValueChanged(object sender, RoutedEventArgs e)
            {
                double v = checkbox.IsChecked.GetValueOrDefault(false) ? 1.0 : 0.0;
                processor.SetCommonParameterForApplicableTeeth(cparam, v);
                if (cparam_changed is not null)
                {
                    cparam_changed(cparam, v);
                }
            }

            /// <summary>
            /// Checked and Unchecked are separate WPF events, so both must be hooked.
            /// ConfigureCheckBox unregisters before it sets IsChecked, so its own changes are not
            /// written back, and registers again afterwards.
            /// </summary>
            public void Register()
            {
                checkbox.Checked += new RoutedEventHandler(ValueChanged);
                checkbox.Unchecked += new RoutedEventHandler(ValueChanged);
            }

            public void Unregister()
            {
                checkbox.Checked -= new RoutedEventHandler(ValueChanged);
                checkbox.Unchecked -= new RoutedEventHandler(ValueChanged);
            }
        }


        /// <summary>
        /// Writes the slider value to all applicable teeth. With a checkbox attached, unchecking
        /// writes checkbox_disable_value and disables the slider, and checking enables it and
        /// writes the current slider value. Example: with disable value 0 and the slider at 1.5,
        /// unchecking writes 0 and checking writes 1.5.
        /// </summary>
        class ValueSliderHandler
        {
            IProcessor processor;
            ConstructionParam cparam;
            ValueSlider slider;
            CheckBox checkbox;
            double checkbox_disable_value;
            ConstructionParameterChangedEvent cparam_changed;

            public ValueSliderHandler(IProcessor proc, ConstructionParam cp, ValueSlider vs, CheckBox cb, double cbdv, ConstructionParameterChangedEvent cpce)
            {
                processor = proc;
                cparam = cp;
                slider = vs;
                checkbox = cb;
                checkbox_disable_value = cbdv;
                cparam_changed = cpce;
            }

            public void ValueChanged(object sender, RoutedEventArgs e)
            {
                // Only checkbox events change the slider's enabled state. An indeterminate
                // checkbox (IsChecked null) enables the slider here but counts as unchecked below.
                if (sender == checkbox)
                {
                    slider.IsEnabled = checkbox.IsChecked.GetValueOrDefault(true);
                }

                if (checkbox is not null && !checkbox.IsChecked.GetValueOrDefault(false))
                {
                    processor.SetCommonParameterForApplicableTeeth(cparam, checkbox_disable_value);
                    if (cparam_changed is not null)
                    {
                        cparam_changed(cparam, checkbox_disable_value);
                    }
                }
                else
                {
                    // A null slider value writes nothing and fires no callback.
                    if (slider.Value is not null)
                    {
                        processor.SetCommonParameterForApplicableTeeth(cparam, slider.Value.Value);
                        if (cparam_changed is not null)
                        {
                            cparam_changed(cparam, slider.Value.Value);
                        }
                    }
                }
            }

            public void Register()
            {
                slider.ValueChanged += new ValueSliderChangedEventHandler(ValueChanged);
                if (checkbox is not null)
                {
                    checkbox.Checked += new RoutedEventHandler(ValueChanged);
                    checkbox.Unchecked += new RoutedEventHandler(ValueChanged);
                }
            }

            public void Unregister()
            {
                slider.ValueChanged -= new ValueSliderChangedEventHandler(ValueChanged);
                if (checkbox is not null)
                {
                    checkbox.Checked -= new RoutedEventHandler(ValueChanged);
                    checkbox.Unchecked -= new RoutedEventHandler(ValueChanged);
                }
            }
        }

        /// <summary>
        /// Maps a two-thumb slider onto a lower and an upper parameter. Each end is written only
        /// when it differs from the current common value of the applicable teeth, or when they have
        /// none. Moving one thumb therefore does not rewrite the other parameter.
        /// </summary>
        class RangeSliderHandler
        {
            IProcessor processor;
            ConstructionParam cplower, cpupper;
            RangeSlider slider;
            ConstructionParameterChangedEvent cparam_changed;

            public RangeSliderHandler(IProcessor proc, ConstructionParam cpl, ConstructionParam cpu, RangeSlider rs, ConstructionParameterChangedEvent cpce)
            {
                processor = proc;
                cplower = cpl;
                cpupper = cpu;
                slider = rs;
                cparam_changed = cpce;
            }
            public void RangeChanged(object sender, double lower, double upper)
            {
                double? lv = processor.GetCommonParameterForApplicableTeeth(cplower);
                double? uv = processor.GetCommonParameterForApplicableTeeth(cpupper);
                if (lv is null || (lv != lower))
                {
                    processor.SetCommonParameterForApplicableTeeth(cplower, lower);
                    if (cparam_changed is not null)
                    {
                        cparam_changed(cplower, lower);
                    }
                }
                if (uv is null || (uv != upper))
                {
                    processor.SetCommonParameterForApplicableTeeth(cpupper, upper);
                    if (cparam_changed is not null)
                    {
                        cparam_changed(cpupper, upper);
                    }
                }
            }

            /// <summary>
            /// ConfigureRangeSlider unregisters before ConfigureSlider and registers afterwards, so
            /// any RangeChanged raised while it sets the thumbs is not written back.
            /// </summary>
            public void Register()
            {
                slider.RangeChanged += new RangeSliderChangedEventHandler(RangeChanged);
            }

            public void Unregister()
            {
                slider.RangeChanged -= new RangeSliderChangedEventHandler(RangeChanged);
            }
        }

        public const int ModelCreatorModePriorityIncrement = 400 * 1000;
        /// <summary>
        /// Width and height of the tooltip Image. The same size is used for the icon lookup that
        /// decides whether a gallery tooltip is attached.
        /// </summary>
        private const int TooltipImageSize = 250;

        /// <summary>
        /// Returns null without saving when output writing is disabled globally or for production.
        /// Returns true after saving parts, deleting outdated exports and writing construction
        /// info, and false when the construction info export fails. Cancellation is checked before
        /// starting and after each part and raises UserBreakException, leaving already written
        /// files in place.
        /// </summary>
        public static bool? SaveAllModelParts(Jaw jaw, AsyncOperationWatchDog cancellationToken)
        {
            if (Viewer.CustomerDisableOutputWriting)
            {
                return null;
            }

            if (Config.ApplicationSettings.SaveFileToProductionDisabled)
            {
                return null;
            }

            if (cancellationToken is not null && cancellationToken.CancellationPending)
            {
                throw new UserBreakException();
            }

            // first save all relevant parts
            List<String> savedFiles = new List<String>();
            foreach (ToothPart part in jaw.AllPartsOfType(ToothPartTypeCollection.ModelBuilderResults))
            {
                String expFile = part.SaveFileName;
                // Parts flagged to skip production export are left out, and a part whose save did
                // not return OK is not recorded. Old files of such parts that match the patterns
                // below are therefore deleted.
                if (part.SaveFileForProductionDisabledForThisPart)
                {
                    continue;
                }

                bool saveSuccess = part.SaveToFileForProduction(expFile, cancellationToken) == RetVal.OK;
                if (saveSuccess)
                {
                    savedFiles.Add(expFile);
                }

                if (cancellationToken is not null && cancellationToken.CancellationPending)
                {
                    throw new UserBreakException();
                }
            }

            // no file was saved, keep going
            if (savedFiles.Count == 0)
            {
                // When no file was saved, nothing is deleted and no construction info is written.
                return null;
            }

            // figure out which files should be deleted
            String basename = Config.ApplicationSettings.FilenameTemplate;

            // Turns the filename template into a search pattern: the folder part is cut off, %p
            // becomes the project name, %tc and %x are dropped, and %n becomes a wildcard. %tc
            // must go before %t is replaced, or it would turn into modelc. Example:
            // out\%p_%t_%n.stl with project case1 gives case1_%t_*.stl, and then case1_model_*.stl
            // and four more.
            if (basename.Contains("\\"))
            {
                basename = basename.Substring(basename.LastIndexOf("\\") + 1);
            }
            basename = basename.Replace("%p", jaw.ProjectName);
            basename = basename.Replace("%tc", "").Replace("%x", "");
            basename = basename.Replace("%n", "*");

            List<String> deleteFilePatterns = new List<string>();
            deleteFilePatterns.Add(basename.Replace("%t", "model"));
            deleteFilePatterns.Add(basename.Replace("%t", "modelbase"));
            deleteFilePatterns.Add(basename.Replace("%t", "modeldie"));
            deleteFilePatterns.Add(basename.Replace("%t", "modelgingiva"));
            deleteFilePatterns.Add(basename.Replace("%t", "digitalwaxupmodel"));
            // Files in the project directory that match any pattern are deleted unless they were
            // just saved.
            List<String> filesToDelete = ModelBuilderHelper.FilesToDelete(jaw.ProjectDir, deleteFilePatterns, savedFiles);

            // delete all outdated files
            if (filesToDelete.Count > 0)
            {
                // A file that cannot be deleted is skipped silently, and the method continues to
                // the construction info export.
                foreach (String s in filesToDelete)
                {
                    try
                    {
                        File.Delete(s);
                    }
                    catch (System.SystemException)
                    {
                    }
                }
            }

            // write construction info
            if (!ConstructionInfoFileWriter.ExportConstructionInfo(jaw, ConstructionInfoFileWriter.InfoType.ModelInfo, null, cancellationToken))
            {
                return false;
            }

            return true;
        }

        // HACK: cad_add_file() may store a transformation matrix in the mesh
        // This matrix is equal to the inverse matrix of file_to_open:MatrixLoadToothPart()
        // We need this matrix because sometimes Caries and Preparation try to pick the intact
        // jaw to crop a git file. This jaw, on the other hand, was rotated by ModelBuilder and
        // stores this transformation, but file_open:MatrixLoadToothPart() doesn't know about this,
        // so it hits back with inverse transformation.
        // To handle this, we store a "corrected" matrix, which is equal to ModelBuilderTransformFromScanData
        // times the matrix stored in ModelBuilderTransformFromScanData of this part (typically identity matrix)
        public static void StoreScanFileReaderIdentityMatrixInModel(ToothPart part)
        {
            // Needs a part attached to a tooth that also has a ModelBuilderInputParts scan part;
            // otherwise it throws. The stored ModelBuilderTransformFromScanData is the scan part's
            // inverse load matrix multiplied by the scan part's MatrixToWorld.
            if (part is null)
            {
                throw new ArgumentNullException("part");
            }

            Tooth tooth = part.Tooth;
            if (tooth is null)
            {
                throw new ArgumentException("part is not assigned to any teeth", "part");
            }

            ToothPart scanpart = tooth.GetPartByType(ModelBuilderInputParts);
            if (scanpart is null)
            {
                throw new ArgumentException("part is assigned to a tooth without any scan data", "part");
            }

            Matrix4? invMat4 = scanpart.GetMeshData_Matrix4("LoadToothPartMatrix");

            // Display Raw Data also saves this mesh data tag
            if (invMat4 is null)
            {
                // Fallback order is LoadToothPartMatrix, then
                // DentalProjectFileReaderIdentityMatrix, then identity with a session event. A
                // matrix reporting NaN, infinity or zero is also replaced by identity.
                invMat4 = scanpart.GetMeshData_Matrix4("DentalProjectFileReaderIdentityMatrix");
            }

            // This branch is channeled all the time when we save model construction data. However, it still works.
            if (invMat4 is null)
            {
                invMat4 = Matrix4.Identity;
                ErrorReporting.AddSessionEvent("ModelBuilderHelper.StoreScanFileReaderIdentityMatrixInModel called with part that doesn't have LoadToothPartMatrix meta data");
            }

            if (invMat4.Value.isNaN_Or_Infinity || invMat4.Value.isZero)
            {
                invMat4 = Matrix4.Identity;
                ErrorReporting.AddSessionEvent("ModelBuilderHelper.StoreScanFileReaderIdentityMatrixInModel called with NaN or Inf LoadToothPartMatrix meta data");
            }

            Matrix4 mat = invMat4.Value * scanpart.MatrixToWorld;

            part.SetMeshData_Matrix4("ModelBuilderTransformFromScanData", mat);
        }

        /// <summary>
        /// Returns an empty list when production saving is disabled and superfluous-file deletion
        /// is configured for that mode. The HashSet merges files matched by several patterns.
        /// ignoreFiles are removed by exact, case-sensitive string comparison, so a saved file
        /// survives only if its path is spelled the way Directory.GetFiles returns it.
        /// </summary>
        private static List<String> FilesToDelete(String folder, List<String> deleteFilePatterns, List<String> ignoreFiles)
        {
            if (Config.ApplicationSettings.SaveFileToProductionDisabled
                && Config.ApplicationSettings.SaveFileToProductionDisabledDeleteSuperfluousFiles)
            {
                return new List<string>();
            }

            HashSet<String> filesToDelete = new HashSet<string>();

            foreach (String deletePattern in deleteFilePatterns)
            {
                filesToDelete.UnionWith(Directory.GetFiles(folder, deletePattern));
            }

            filesToDelete.ExceptWith(ignoreFiles);

            return filesToDelete.ToList();
        }

        /// <summary>
        /// Returns Visible as soon as one element is Visible; Hidden and Collapsed both count as
        /// not visible. An empty list returns the fallback. Example: Collapsed, Hidden and Visible
        /// elements give Visible.
        /// </summary>
        public static Visibility AnyVisibil(Visibility visIfNonIsVisible, params FrameworkElement[] list)
        {
            foreach (FrameworkElement element in list)
            {
                if (element.Visibility == Visibility.Visible)
                {
                    return Visibility.Visible;
                }
            }

            return visIfNonIsVisible;
        }

        /// <summary>
        /// Filter predicate for tab items, so x must be a TabItem. The content is measured and
        /// arranged at its desired size, so ActualHeight reflects the current visibility of its
        /// children. A tab whose content collapses to zero height is filtered out; tabs without
        /// FrameworkElement content are kept.
        /// </summary>
        public static bool TabVisibilityFilter(object x)
        {
            FrameworkElement content = (x as TabItem).Content as FrameworkElement;
            if (content is not null)
            {
                content.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                content.Arrange(new Rect(0, 0, content.DesiredSize.Width, content.DesiredSize.Height));
                return content.ActualHeight != 0;
            }

            return true;
        }

        /// <summary>
        /// Debug import of a construction info file; nothing happens if it cannot be read. Yes
        /// applies the per-tooth z-rotation matrices, No loads without them, and Cancel stops.
        /// Construction files are loaded and result parts transformed before the separate
        /// visualization prompt appears.
        /// </summary>
        public static void LoadModelInfo(Jaw jaw, Scene scene, String FileName, AttachmentVisualizationDelegate attachmentVisualizer)
        {
            ConstructionInfoFileXML.ConstuctionInfo ci = ConstructionInfoFileWriter.ImportConstructionInfo(jaw, FileName, true);
            if (ci is null)
            {
                return;
            }

            // final prompt for visualization and / or zRotationMatrix usage!
            MessageBoxResult answer = ExoMessageBox.Show(
                "Loading construction info for internal testing and debugging purposes ..." + System.Environment.NewLine + System.Environment.NewLine +
                " Do you want to apply zRotationMatrix to transform final data in occlusal coordinate sytem (where z is always correct)?" + System.Environment.NewLine +
                " WARNING: Saying YES here might transform the loaded data and change their coordinates",
                "Load Construction Info",
                MessageBoxButton.YesNoCancel);

            if (answer == MessageBoxResult.Cancel)
            {
                return;
            }

            // do we want the Rotation Matrix, which should be identity most of the time ...
            bool useZRotationMatrix = MessageBoxResult.Yes == answer;

            LoadModelInfoConstructionFiles(jaw, scene, ci, attachmentVisualizer, useZRotationMatrix);
            LoadModelInfoApplyMatRot(jaw, ci, useZRotationMatrix);
            LoadModelInfoVisualizeInfo(jaw, scene, ci, useZRotationMatrix);
        }

        /// <summary>
        /// Each listed file found in the project directory is loaded as a part and added to the
        /// teeth named in its entry. When none of those tooth numbers exist in the jaw, it is added
        /// to every tooth. An unknown part type string shows a message, and the load is still
        /// attempted with INVALID. The attachment visualizer runs for every entry, including
        /// entries whose file is missing.
        /// </summary>
        private static void LoadModelInfoConstructionFiles(Jaw jaw, Scene scene, ConstructionInfoFileXML.ConstuctionInfo ci, AttachmentVisualizationDelegate attachmentVisualizer, bool useZRotationMatrix)
        {
            // no construction data
            if (ci.ConstructionFileCount <= 0)
            {
                return;
            }

            foreach (ConstructionInfoFileXML.ConstructionFile cf in ci.ConstructionFileList)
            {
                String fileName = jaw.ProjectDir + "\\" + cf.Filename;
                // at least load the attachments
                if (File.Exists(fileName))
                {
                    ToothPartType promisedParttype = ToothPartType.INVALID;
                    try
                    {
                        promisedParttype = (ToothPartType)Enum.Parse(typeof(ToothPartType), cf.PartType, true);
                    }
                    catch (Exception)
                    {
                        ExoMessageBox.Show("Unsupported part type:" + cf.PartType);
                    }

                    try
                    {
                        ToothPart part = new ToothPart(promisedParttype, scene, fileName);

                        // add to each tooth
                        int wasadded = 0;
                        foreach (Tooth tooth in jaw.Teeth)
                        {
                            if (cf.ToothNumbers.Contains(tooth.ToothNumber))
                            {
                                ++wasadded;
                                tooth.AddPart(part);
                            }
                        }

                        // no tooth number as target was available in the map file entry
                        if (wasadded == 0)
                        {
                            foreach (Tooth tooth in jaw.Teeth)
                            {
                                tooth.AddPart(part);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        ExoMessageBox.Show("Could not load: " + fileName + " " + ex);
                    }
                }

                // visualize any attachments
                if (attachmentVisualizer is not null)
                {
                    attachmentVisualizer(scene, useZRotationMatrix, jaw, cf);
                }
            }
        }

        /// <summary>
        /// For each ModelBuilderResults part, looks for a construction-info tooth whose number
        /// matches one of the part's teeth and whose ZRotationMatrix is usable. With
        /// useZRotationMatrix, the inverse of that matrix is applied to the mesh and axes, and both
        /// loops stop, so each part is transformed at most once. Without it, nothing changes.
        /// </summary>
        private static void LoadModelInfoApplyMatRot(Jaw jaw, ConstructionInfoFileXML.ConstuctionInfo ci, bool useZRotationMatrix)
        {
            // transform with individual zrotation matrix, once per tooth
            foreach (ToothPart part in jaw.AllParts)
            {
                if (!ToothPartTypeCollection.ModelBuilderResults.Contains(part.PartType))
                {
                    continue;
                }

                // find the matching construction data item
                bool abortloop = false;
                foreach (ConstructionInfoFileXML.Tooth tooth in ci.Teeth)
                {
                    // find a loaded tooth matching this number
                    foreach (Tooth t in part.Teeth)
                    {
                        if (t.ToothNumber == tooth.Number)
                        {
                            // get the matrix to be used
                            Matrix4 mat = Matrix4.Identity;
                            // A tooth without ZRotationMatrixSpecified keeps identity, which the
                            // check below skips.
                            if (tooth.ZRotationMatrixSpecified)
                            {
                                mat = tooth.ZRotationMatrix;
                            }

                            // does it differ from identity?
                            if (mat.isZero
                                || mat.isNaN_Or_Infinity
                                || mat == Matrix4.Identity)
                            {
                                continue;
                            }

                            // yes, transform
                            if (useZRotationMatrix)
                            {
                                // create the inverse of mat = mat^(-1), so it's transforming the loaded data back to the original external system (which may be false)
                                // the use case for this transform is the rotation towards the occlusion direction in the rigid fit, so these transformations
                                // are occlusal direction transformations, so z is always correct (error<10-8), but x and y might be flipped, so the import refuses these transformations
                                mat = mat.Inverse();

                                // this only has an effect of ModelType Split (we could use the transformation to occlusal, but that is not available at the moment)
                                if (!part.AxisOcclusal.isNaN_Or_Infinity)
                                {
                                    // Only axes without NaN or infinite components are
                                    // transformed.
                                    part.AxisOcclusal = mat.MultDirMatrix(part.AxisOcclusal);
                                }

                                if (!part.AxisMesial.isNaN_Or_Infinity)
                                {
                                    part.AxisMesial = mat.MultDirMatrix(part.AxisMesial);
                                }

                                // MatrixToWorld is set to the inverse matrix and then applied to
                                // the mesh data by ApplyTransformationToMesh.
                                part.MatrixToWorld = mat;
                                part.ApplyTransformationToMesh();

                                abortloop = true;
                                break;
                            }
                        }
                    }
                    if (abortloop)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// For each tooth, draws a text label with number and reconstruction type and a green
        /// sphere at the center. It also draws 10-unit arrows along the stump axis and tooth axis
        /// when given, and the margin as a chain of red arrows. Teeth whose center has NaN or
        /// infinite values are skipped entirely.
        /// </summary>
        private static void LoadModelInfoVisualizeInfo(Jaw jaw, Scene scene, ConstructionInfoFileXML.ConstuctionInfo ci, bool useZRotationMatrix)
        {
            // shall we visualize everything known so far?
            // make sure this has to be asked after the use case for useZTransformationMatrix, because Scene visualization highly depends on this,
            // and we don't want a rigid fit to happen after the user ticked not to use the zRotationMatrix
            if (MessageBoxResult.Yes != ExoMessageBox.Show("Visualize Construction Info?", "Load Construction Info", MessageBoxButton.YesNo))
            {
                return;
            }

            foreach (ConstructionInfoFileXML.Tooth tooth in ci.Teeth)
            {
                // get the matrix to be used to see where things belong, default is identity because we take the occlusal coordinate system as starting point
                Matrix4 mat = Matrix4.Identity;
                // Markers stay in the file's coordinates unless the user chose Yes earlier and the
                // tooth has a matrix; then the inverse matrix maps them.
                if (tooth.ZRotationMatrixSpecified && useZRotationMatrix)
                {
                    mat = tooth.ZRotationMatrix.Inverse();
                }

                int tn = tooth.Number;

                if (!tooth.Center.isNaN_Or_Infinity)
                {
                    _ = jaw[tn]; // jaw can be null
                    scene.AddTextMarker(mat * tooth.Center, tn.ToString() + ":" + tooth.ReconstructionType.ToString(), 0.6, System.Drawing.Color.Black);
                    scene.AddSphereMarker(mat * tooth.Center, 0.3, System.Drawing.Color.Green, false);
                    if (tooth.AxisModelStumpSpecified)
                    {
                        scene.AddArrowMarker(mat * tooth.Center, mat * (tooth.Center + tooth.AxisModelStump * 10.0), System.Drawing.Color.PaleVioletRed);
                    }

                    if (tooth.AxisSpecified)
                    {
                        scene.AddArrowMarker(mat * tooth.Center, mat * (tooth.Center + tooth.Axis * 10.0), System.Drawing.Color.Orange);
                    }
                    if (tooth.Margin is not null)
                    {
                        Vec3 startPoint = mat * tooth.Center;
                        // Each arrow runs from a margin point back to the previous one, starting
                        // with an arrow from the first margin point to the tooth center. The chain
                        // is not closed.
                        for (int pointIndex = 0; pointIndex < tooth.Margin.Count; pointIndex++)
                        {
                            Vec3 endPoint = mat * tooth.Margin[pointIndex];
                            scene.AddArrowMarker(endPoint, startPoint, System.Drawing.Color.Red);
                            startPoint = endPoint;
                        }
                    }
                }
            }

            // One canvas is created on first use and shared by all implant boundary curves of all
            // files.
            if (ci.ConstructionFileList is not null)
            {
                CanvasObject c = null;

                foreach (ConstructionInfoFileXML.ConstructionFile cf in ci.ConstructionFileList)
                {
                    Matrix4 mat = Matrix4.Identity;
                    if (cf.ZRotationMatrixSpecified && useZRotationMatrix)
                    {
                        mat = cf.ZRotationMatrix.Inverse();
                    }

                    if (cf.DrillInfoListSpecified)
                    {
                        foreach (ConstructionInfoFileXML.DrillInfo cid in cf.DrillInfoList)
                        {
                            // Drill arrows get full-mesh picking, a name listing keyword and
                            // teeth, and wireframe drawing.
                            ViewerObject vo = scene.AddArrowMarker(mat * cid.Start, mat * cid.End, System.Drawing.Color.Green);
                            vo.IsMouseCollider = MouseColliderState.FullMesh;
                            vo.NameShort = "DrillInfo: " + cid.Keyword + " " + string.Join(", ", cid.Teeth.Select(x => x.ToString()));
                            vo.DrawStyle3D = DrawStyle3D.Wireframe;
                        }
                    }


                    if (cf.ModelImplantBoundaryCurvesSpecified)
                    {
                        if (c is null)
                        {
                            c = new CanvasObject(scene);
                        }

                        foreach (ModelBuilderSettings.ModelImplantBoundaries mib in cf.ModelImplantBoundaryCurves)
                        {
                            visualizeCSGCurve(mat, c, mib.Top, System.Drawing.Color.Magenta);
                            visualizeCSGCurve(mat, c, mib.Bottom, System.Drawing.Color.Red);
                            visualizeCSGCurve(mat, c, mib.Retention, System.Drawing.Color.Turquoise);
                        }
                    }
                }

                if (c is not null)
                {
                    c.IsAddedToViewer = true;
                }
            }
        }

        /// <summary>
        /// Draws a closed polyline: n points give n minus 1 segments plus a closing segment from
        /// last to first, so 3 points make a triangle of 3 lines. Null curves and curves with fewer
        /// than 2 points are skipped.
        /// </summary>
        private static void visualizeCSGCurve(Matrix4 mat, CanvasObject canvas, List<Vec3> curve, System.Drawing.Color color)
        {
            if (curve is null || curve.Count < 2)
            {
                return;
            }

            for (int cp = 0; cp < curve.Count - 1; cp++)
            {
                canvas.AddLine(mat * curve[cp], mat * curve[cp + 1], color);
            }

            canvas.AddLine(mat * curve.Last(), mat * curve.First(), color);
            canvas.IsAddedToViewer = true;
        }

        /// <summary>
        /// FileMode.Create overwrites an existing file. The serializer is chosen from the runtime
        /// type of o, so o must be non-null.
        /// </summary>
        public static void XmlSerialize(Object o, String filename)
        {
            System.Xml.Serialization.XmlSerializer s = DentalConfig.ConfigBase.GetXmlSerializer(o.GetType());
            using (var fs = new FileStream(filename, FileMode.Create, FileAccess.Write))
            {
                s.Serialize(fs, o);
            }
        }

        /// <summary>
        /// Any exception, such as a missing file or malformed XML, returns null, as does content of
        /// another type. Callers cannot tell these cases apart.
        /// </summary>
        public static T XmlDeserialize<T>(String filename)
            where T : class
        {
            System.Xml.Serialization.XmlSerializer s = DentalConfig.ConfigBase.GetXmlSerializer(typeof(T));
            try
            {
                using (var fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
                {
                    return s.Deserialize(fs) as T;
                }
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Without ModelBuilder result parts it only sets ModelBuildingRequired and returns.
        /// Otherwise it captures model type, alignment matrix, height, pins, attachments, cuts and
        /// every construction parameter of teeth with valid numbers, sets ModelBuildingRequired,
        /// and writes the XML into the project directory. The first Jaw part must exist and carry
        /// ModelBuilderAlignmentMatrix data, or the indexer or Value throws.
        /// </summary>
        public static void AutoTestPrepareAndCleanScene(Jaw jaw)
        {
            List<ToothPart> resultParts = jaw.AllPartsOfTypes(ToothPartTypeCollection.ModelBuilderResults);
            if (resultParts is null || resultParts.Count == 0)
            {
                jaw.ModelBuildingRequired = true;
                ExoMessageBox.Show("ModelBuildingRequired flag set. Wizard now can start wit alignment processor.");
                return;
            }

            List<ToothPart> jawParts = jaw.AllPartsOfType(ToothPartType.Jaw);
            jaw.ModelBuildingRequired = true;

            AutoRunData autoRunData = new AutoRunData();
            autoRunData.keyword = jaw.ModelBuilderSettings.ModelType.Keyword;
            autoRunData.matrix = jawParts[0].GetMeshData_Matrix4("ModelBuilderAlignmentMatrix").Value;
            autoRunData.modelHeight = jaw.ModelBuilderSettings.GetModelHeight();
            autoRunData.pin_attachments = jaw.ModelBuilderSettings.pin_attachments;
            autoRunData.MeshAttachmentGroups = jaw.ModelBuilderSettings.MeshAttachmentGroups;
            autoRunData.lower_jaw_cuts_defined = jaw.ModelBuilderSettings.lower_jaw_cuts is not null;
            autoRunData.lower_jaw_cuts = jaw.ModelBuilderSettings.lower_jaw_cuts;
            autoRunData.upper_jaw_cuts_defined = jaw.ModelBuilderSettings.upper_jaw_cuts is not null;
            autoRunData.upper_jaw_cuts = jaw.ModelBuilderSettings.upper_jaw_cuts;
            autoRunData.constructionParams = new List<AutoRunData.Parameters>();

            foreach (Tooth tooth in jaw.Teeth)
            {
                if (!tooth.HasValidToothNumber)
                {
                    continue;
                }

                foreach (KeyValuePair<ConstructionParam, double> cp in tooth.ConstructionParameters)
                {
                    autoRunData.constructionParams.Add(new AutoRunData.Parameters() { tooth = tooth.ToothNumber, param = cp.Key, value = cp.Value });
                }
            }

            String autoRunFile = jaw.ProjectDir + "\\" + AutoRunData.AutoRunDataFile;
            XmlSerialize(autoRunData, autoRunFile);
            ExoMessageBox.Show("AutoRun data written to " + autoRunFile);
        }

        //Comment on replacing this with Microsoft image gallery controls
        //between Win7 from SAP1 and Win10 from C27G, the AutomationProperties.HelpText property behaves slightly differently, now returning absolute paths instead of relative paths
        //Because of this we now parse the URI as it is directly in the AttachedProperty - this saves us one redundant call and the gallery looks way nicer as the images are bigger and there is whitespace
        //Using the Microsoft image gallery controls with a ToolTip also gets nasty after the second or third time, because the tooltip keeps getting resized after the first draw/image load
        //Especially noticeable with underlying transparent PNGs

        // Header for the tooltip images gallery 
        public static readonly DependencyProperty TooltipImageGalleryHeaderProperty = DependencyProperty.RegisterAttached(
         "TooltipImageGalleryHeader", typeof(String), typeof(ModelBuilderHelper), new PropertyMetadata((PropertyChangedCallback)null));

        // tooltip images gallery
        public static readonly DependencyProperty TooltipImageGalleryProperty = DependencyProperty.RegisterAttached("TooltipImageGallery",
            typeof(String), typeof(ModelBuilderHelper), new PropertyMetadata(new PropertyChangedCallback(
            delegate (DependencyObject obj, DependencyPropertyChangedEventArgs changeEvent)
            {
                // Only FrameworkElements are handled. A non-string value is ignored, while null
                // passes through to CreateTooltip, which removes the tooltip.
                if (obj is not FrameworkElement element)
                {
                    return;
                }

                if (changeEvent.NewValue is not String and not null)
                {
                    return;
                }

                String imageGalleryName = (String)changeEvent.NewValue;
                CreateTooltip(element, imageGalleryName);
            })));

        /// <summary>
        /// Read for checkboxes left without a slider or changer, and passed to ConfigureCheckBox as
        /// the initial state for parameters no tooth has yet.
        /// </summary>
        public static readonly DependencyProperty CheckedIfParamNotYetSetProperty = DependencyProperty.RegisterAttached("CheckedIfParamNotYetSet",
            typeof(Boolean), typeof(ModelBuilderHelper), new PropertyMetadata(false));

        /// <summary>
        /// Upper parameter of a RangeSlider. When left at None, the slider's ConstructionParam
        /// serves as both ends.
        /// </summary>
        public static readonly DependencyProperty ConstructionParamHighProperty =
            DependencyProperty.RegisterAttached("ConstructionParamHigh", typeof(ConstructionParam), typeof(ModelBuilderHelper), new PropertyMetadata(ConstructionParam.None));

        /// <summary>
        /// Set on a ValueSlider: the value written when its paired checkbox is unchecked. A shared
        /// or default value equal to it starts the checkbox unchecked.
        /// </summary>
        public static readonly DependencyProperty CheckBoxDisableValueProperty =
            DependencyProperty.RegisterAttached("CheckBoxDisableValue", typeof(double), typeof(ModelBuilderHelper), new PropertyMetadata(0.0));

        /// <summary>
        /// Set on a ValueSlider with a paired checkbox: the floor for its range and value. Unpaired
        /// sliders get negative infinity, so no floor applies.
        /// </summary>
        public static readonly DependencyProperty MinFeasibleValueProperty =
            DependencyProperty.RegisterAttached("MinFeasibleValue", typeof(double), typeof(ModelBuilderHelper), new PropertyMetadata(0.0));

        /// <summary>
        /// Runs when the property is set on an element and needs an IProcessorControl among the
        /// element's logical parents; otherwise it does nothing. It wraps known controls in an
        /// adapter, fills in a translated description and a unit, and may set the tooltip header
        /// from a .long translation. It attaches a gallery tooltip when matching icons exist; value
        /// changes are wired elsewhere, in ConfigureSlidersAndCheckboxesInsideProcessorControl.
        /// </summary>
        public static readonly DependencyProperty ConstructionParamProperty =
            DependencyProperty.RegisterAttached("ConstructionParam", typeof(ConstructionParam),
            typeof(ModelBuilderHelper), new PropertyMetadata(new PropertyChangedCallback(
            delegate (DependencyObject obj, DependencyPropertyChangedEventArgs changeEvent)
            {
                IProcessorControl procControl = FindProcessorControl(obj);
                if (procControl is null)
                {
                    return;
                }

                if (changeEvent.NewValue is not ConstructionParam cp)
                {
                    return;
                }

                String paramName = cp.ToString();
                String overrideImageGalleryDescription = null;

                IConstructionParamChanger changer = obj as IConstructionParamChanger;

                switch (obj)
                {
                    case ValueSlider valueSlider:
                        changer = new ValueSliderChanger(valueSlider);
                        break;

                    case CheckBox checkBox:
                        changer = new CheckBoxChanger(checkBox);
                        break;

                    case RangeSlider rangeSlider:
                        changer = new RangeSliderChanger(rangeSlider);
                        break;
                }

                if (changer is not null)
                {
                    // An empty description is generated from the control type and parameter name.
                    // An existing description is treated as a translation key.
                    if (String.IsNullOrWhiteSpace(changer.Description))
                    {
                        changer.Description = TranslateConstructionParam(cp, procControl, ref overrideImageGalleryDescription);
                    }
                    else
                    {
                        changer.Description = TranslateDescription(changer.Description, ref overrideImageGalleryDescription);
                    }
                    // The unit follows the parameter name's suffix: names ending in Angle get
                    // degrees, names ending in Ratio get percent, and all others millimetres.
                    if (paramName.EndsWith("Angle"))
                    {
                        changer.Unit = "°";
                    }
                    else if (paramName.EndsWith("Ratio"))
                    {
                        changer.Unit = "%";
                    }
                    else
                    {
                        changer.Unit = "mm";
                    }
                }

                // A header already set on the element wins over the .long translation.
                if (overrideImageGalleryDescription is not null && GetTooltipImageGalleryHeader(obj) is null)
                {
                    SetTooltipImageGalleryHeader(obj, overrideImageGalleryDescription);
                }

                FrameworkElement element = changer?.TooltipReceiver ?? obj as FrameworkElement;

                if (element is not null && element.ToolTip is null)
                {
                    // The gallery name joins the processor control's type name, the parameter
                    // name, and the changer's ending or the element's type name with dots, so a
                    // plain ValueSlider yields a name ending in .ValueSlider. It is applied only
                    // when the element has no tooltip yet and at least one icon of the tooltip
                    // size starts with that name.
                    String imageGalleryName = $"{procControl.GetType().Name}.{paramName}.{changer?.ImageGalleryEnding ?? element.GetType().Name}";

                    if (DentalConfig.ConfigBase.Icon.GetIconsStartingWith(imageGalleryName, TooltipImageSize, TooltipImageSize).Count > 0)
                    {
                        SetTooltipImageGallery(element, imageGalleryName);
                    }
                }
            })));

        //Helper method to get Tooltip from Attached Property
        public static String GetTooltipImageGalleryHeader(DependencyObject obj)
        {
            return (String)obj.GetValue(TooltipImageGalleryHeaderProperty);
        }

        //Helper method to set Tooltip Attached Property
        public static void SetTooltipImageGalleryHeader(DependencyObject obj, String value)
        {
            obj.SetValue(TooltipImageGalleryHeaderProperty, value);
        }

        //Helper method to get Tooltip from Attached Property
        public static String GetTooltipImageGallery(DependencyObject obj)
        {
            return (String)obj.GetValue(TooltipImageGalleryProperty);
        }

        //Helper method to set Tooltip Attached Property
        public static void SetTooltipImageGallery(DependencyObject obj, String value)
        {
            obj.SetValue(TooltipImageGalleryProperty, value);
        }

        public static bool GetCheckedIfParamNotYetSet(DependencyObject obj)
        {
            return (bool)obj.GetValue(CheckedIfParamNotYetSetProperty);
        }

        public static void SetCheckedIfParamNotYetSet(DependencyObject obj, bool value)
        {
            obj.SetValue(CheckedIfParamNotYetSetProperty, value);
        }

        public static ConstructionParam GetConstructionParamHigh(DependencyObject obj)
        {
            return (ConstructionParam)obj.GetValue(ConstructionParamHighProperty);
        }

        public static void SetConstructionParamHigh(DependencyObject obj, ConstructionParam value)
        {
            obj.SetValue(ConstructionParamHighProperty, value);
        }

        public static double GetCheckBoxDisableValue(DependencyObject obj)
        {
            return (double)obj.GetValue(CheckBoxDisableValueProperty);
        }

        public static void SetCheckBoxDisableValue(DependencyObject obj, double value)
        {
            obj.SetValue(CheckBoxDisableValueProperty, value);
        }

        public static double GetMinFeasibleValue(DependencyObject obj)
        {
            return (double)obj.GetValue(MinFeasibleValueProperty);
        }

        public static void SetMinFeasibleValue(DependencyObject obj, double value)
        {
            obj.SetValue(MinFeasibleValueProperty, value);
        }

        public static ConstructionParam GetConstructionParam(DependencyObject obj)
        {
            return (ConstructionParam)obj.GetValue(ConstructionParamProperty);
        }

        public static void SetConstructionParam(DependencyObject obj, ConstructionParam value)
        {
            obj.SetValue(ConstructionParamProperty, value);
        }

        /// <summary>
        /// Walks up FrameworkElement.Parent, the logical tree, starting with the element itself.
        /// Returns null when the chain ends, or reaches a parent that is not a FrameworkElement,
        /// before an IProcessorControl is found.
        /// </summary>
        public static IProcessorControl FindProcessorControl(DependencyObject child)
        {
            FrameworkElement parentObject = child as FrameworkElement;

            while (parentObject is not null)
            {
                if (parentObject is IProcessorControl)
                {
                    return parentObject as IProcessorControl;
                }
                else
                {
                    parentObject = parentObject.Parent as FrameworkElement;
                }
            }

            return null;
        }

        /// <summary>
        /// Null or empty input returns an empty string; otherwise only the first character is
        /// lowercased, so MaxGap becomes maxGap.
        /// </summary>
        private static String FirstCharacterToLowerCase(String str)
        {
            if (!(str?.Length > 0))
            {
                return "";
            }

            return char.ToLower(str[0]) + str.Substring(1);
        }

        /// <summary>
        /// The translation key is the processor control's type name, a dot and the parameter name.
        /// When no translation exists, the key itself is returned as the description. A translated
        /// key with .long appended goes to seperateTooltipHeader, which otherwise stays as passed.
        /// </summary>
        private static String TranslateConstructionParam(ConstructionParam param, IProcessorControl processorControl, ref String seperateTooltipHeader)
        {
            String cpName = param.ToString();
            String variableNameDescription = $"{processorControl.GetType().Name}.{cpName}";
            String description = variableNameDescription;

            _ = DentalConfig.ConfigBase.Translation.TryTranslate(variableNameDescription, ref description);

            String longDescription = null;
            bool haveLongDescription = DentalConfig.ConfigBase.Translation.TryTranslate(variableNameDescription + ".long", ref longDescription);
            if (haveLongDescription)
            {
                seperateTooltipHeader = longDescription;
            }

            return description;
        }

        /// <summary>
        /// Treats the description as a translation key. A .long variant, if translated, goes to
        /// seperateTooltipHeader. The plain translation is returned, or the description unchanged
        /// when there is none.
        /// </summary>
        private static String TranslateDescription(String description, ref String seperateTooltipHeader)
        {
            String longDescription = null;
            bool haveLongDescription = DentalConfig.ConfigBase.Translation.TryTranslate(description + ".long", ref longDescription);
            if (haveLongDescription)
            {
                seperateTooltipHeader = longDescription;
            }

            if (!DentalConfig.ConfigBase.Translation.TryTranslate(description, ref longDescription))
            {
                return description;
            }

            return longDescription;
        }

        /// <summary>
        /// Builds the gallery tooltip: an image of the tooltip size whose ImageSequence name
        /// selects the icon set, below a bold centered label when a description is available. The
        /// header property takes precedence over the control's own description, and ValueSlider
        /// descriptions are switched to wrapping.
        /// </summary>
        private static void CreateTooltip(FrameworkElement receiver, String imageGalleryName)
        {
            if (imageGalleryName is null)
            {
                receiver.ToolTip = null;
                return;
            }

            if (receiver is ValueSlider slider)
            {
                slider.DescriptionTextWrapping = TextWrapping.Wrap;
            }

            Image imageGallery = new Image() { Width = TooltipImageSize, Height = TooltipImageSize };

            String description = GetTooltipImageGalleryHeader(receiver);
            if (description is null)
            {
                switch (receiver)
                {
                    case ValueSlider vs:
                        description = vs.Description;
                        break;
                    case CheckBox cb:
                        description = cb.Content as String;
                        break;
                    case RangeSlider rs:
                        description = rs.Description;
                        break;
                    case IConstructionParamChanger icpc:
                        description = icpc.Description;
                        break;
                }
            }

            ToolTip gallery = new ToolTip() { HorizontalOffset = 50 };

            if (String.IsNullOrWhiteSpace(description))
            {
                gallery.Content = imageGallery;
            }
            else
            {
                String translatedDesc = description;
                // Only the ref output is used. The label shows the .long translation of the
                // description when one exists, and the description itself otherwise.
                TranslateDescription(description, ref translatedDesc);

                StackPanel panel = new StackPanel();
                panel.Children.Add(new Label() { Content = translatedDesc, HorizontalContentAlignment = HorizontalAlignment.Center, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 15) });
                panel.Children.Add(imageGallery);

                gallery.Content = panel;
            }

            ImageSequence.SetName(imageGallery, imageGalleryName);
            receiver.ToolTip = gallery;
            // Shown after 500 ms to the right of the control, offset by 50, and kept open for
            // Int32.MaxValue milliseconds, which in practice means until the pointer leaves.
            ToolTipService.SetInitialShowDelay(receiver, 500);
            ToolTipService.SetShowDuration(receiver, Int32.MaxValue);
            ToolTipService.SetPlacement(receiver, System.Windows.Controls.Primitives.PlacementMode.Right);
        }

        /// <summary>
        /// Called by LoadModelInfoConstructionFiles once per construction file entry, with the
        /// user's z-rotation choice.
        /// </summary>
        public delegate void AttachmentVisualizationDelegate(Scene Scene, bool? useZRotationMatrix, Jaw jaw, ConstructionInfoFileXML.ConstructionFile cf);

        /// <summary>
        /// Raised by the handlers after each write, with the parameter and the value written to the
        /// applicable teeth.
        /// </summary>
        public delegate void ConstructionParameterChangedEvent(ConstructionParam cp, double newval);

        /**
         * Helper method for setting up a full ModelBuilder procedure control using the Attached Properties.
         */
        public static void ConfigureSlidersAndCheckboxesInsideProcessorControl(IProcessorControl procControl, ConstructionParameterChangedEvent cpce)
        {
            // Walks the processor control's content recursively, collecting value sliders,
            // checkboxes keyed by parameter, and custom changers; range sliders are configured on
            // the spot. Each value slider, then each changer, takes the checkbox with the same
            // parameter if there is one. Leftover checkboxes are configured on their own, so each
            // checkbox is wired once. procControl must be a ContentControl, and a second checkbox
            // with the same non-None parameter throws.
            List<(ConstructionParam, IConstructionParamChanger)> paramChangers = new();
            List<(ConstructionParam, ValueSlider)> valueSliders = new();
            Dictionary<ConstructionParam, CheckBox> checkboxes = new();

            IProcessor proc = procControl.Processor;

            void bgb(FrameworkElement element)
            {
                if (element is null)
                {
                    return;
                }

                ConstructionParam cp = GetConstructionParam(element);

                // is this a construction param `changer`/responder
                if (element is IConstructionParamChanger icpc)
                {
                    // Custom changers are collected with their parameter, even None, and their
                    // children are not searched.
                    paramChangers.Add((cp, icpc));
                    return;
                }

                switch (element)
                {
                    case ValueSlider vs:
                        {
                            valueSliders.Add((cp, vs));
                            break;
                        }
                    case CheckBox cb:
                        {
                            if (cp != ConstructionParam.None)
                            {
                                if (checkboxes.ContainsKey(cp))
                                {
                                    throw new Exception($"multiple checkboxes with {nameof(ConstructionParam)} {cp}");
                                }

                                checkboxes[cp] = cb;
                            }

                            break;
                        }
                    case RangeSlider rs:
                        {
                            if (cp != ConstructionParam.None)
                            {
                                ConstructionParam cpHigh = GetConstructionParamHigh(rs);

                                // Range sliders need no checkbox pairing. Without a high
                                // parameter, both ends map to the same parameter.
                                ConfigureRangeSlider(proc, cp, cpHigh == ConstructionParam.None ? cp : cpHigh, rs, cpce);

                                ToolTipService.SetPlacementTarget(rs, (UIElement)procControl);
                            }
                            break;
                        }
                    // UserControl is matched before ContentControl, so nested user controls are
                    // not searched. The earlier CheckBox case likewise keeps checkbox contents
                    // from being descended into.
                    case UserControl:
                        {
                            break;
                        }
                    case ContentControl cc:  // typically just group boxes
                        {
                            // we have to check the header as well because the GroupBox headers do have the translation
                            if (cc is HeaderedContentControl hc)
                            {
                                // String headers are skipped, because the as-cast to
                                // FrameworkElement yields null for them.
                                bgb(hc.Header as FrameworkElement);
                            }
                            bgb(cc.Content as FrameworkElement);

                            break;
                        }
                    case Panel panel: // do not have to same tooltip etc., as content does have
                        {
                            panel.Children.OfType<FrameworkElement>().ToList().ForEach(bgb);
                            break;
                        }
                    case ItemsControl icontrol:
                        {
                            icontrol.Items.OfType<FrameworkElement>().ToList().ForEach(bgb);
                            break;
                        }
                }
            }
            bgb(((ContentControl)procControl).Content as FrameworkElement);

            //  NOTE: As checkboxes are present it makes probably SENSE to iterate over them, rather than over eg. valueSliders.
            //        Or insert slider information into a dictionary with key being the ConstructionParameter
            //        and iterate over the dictionary thus...
            String DebugInfo = String.Join("\n", valueSliders.Select(v => v.Item1).Concat(checkboxes.Select(v => v.Key)));

            // Paired sliders receive the checkbox's disable value and minimum. Unpaired sliders
            // pass NaN and negative infinity, so no value disables them and no floor clamps them.
            // A paired checkbox is removed from the dictionary so it is not configured again
            // below.
            foreach ((ConstructionParam cp, ValueSlider vs) in valueSliders)
            {
                if (checkboxes.TryGetValue(cp, out CheckBox cb))
                {
                    ConfigureValueSlider(proc, cp, vs, cb, GetCheckBoxDisableValue(vs), GetMinFeasibleValue(vs), cpce);
                    ToolTipService.SetPlacementTarget(cb, (UIElement)procControl); // to make sure that the tooltip is shown with correct margins (margins are partly replaced by TooltipService)
                    _ = checkboxes.Remove(cp);
                }
                else
                {
                    ConfigureValueSlider(proc, cp, vs, null, Double.NaN, Double.NegativeInfinity, cpce);
                }
                ToolTipService.SetPlacementTarget(vs, (UIElement)procControl); // to make sure that the tooltip is shown with correct margins (margins are partly replaced by TooltipService)
            }

            foreach ((ConstructionParam cp, IConstructionParamChanger icpc) in paramChangers)
            {
                if (checkboxes.TryGetValue(cp, out CheckBox cb))
                {
                    icpc.Configure(cb, procControl);
                    ToolTipService.SetPlacementTarget(cb, (UIElement)procControl); // to make sure that the tooltip is shown with correct margins (margins are partly replaced by TooltipService)
                    _ = checkboxes.Remove(cp);
                }
                else
                {
                    icpc.Configure(procControl);
                }
            }

            // Checkboxes with neither slider nor changer become standalone on/off parameters.
            foreach (var cpcbval in checkboxes)
            {
                ConfigureCheckBox(proc, cpcbval.Key, cpcbval.Value, GetCheckedIfParamNotYetSet(cpcbval.Value), cpce);
                ToolTipService.SetPlacementTarget(cpcbval.Value, (UIElement)procControl); // to make sure that the tooltip is shown with correct margins (margins are partly replaced by TooltipService)
            }
        }

        /*
         * Use this for checkboxes which are associated with CPs by default, i.e. if set it's true
         *
         * @checkedIfParamNotYetSet If not checked and the parameter isn't set yet, should it be then set to checked? Also used as fallback for each tooth
         */
        public static void ConfigureCheckBox(IProcessor proc, ConstructionParam c, CheckBox cb, bool checkedIfParamNotYetSet, ConstructionParameterChangedEvent cpce)
        {
            // Throws for an empty tooth list. The checkbox is checked when the applicable teeth
            // share a nonzero value. When no tooth has the parameter or the teeth disagree, it
            // takes checkedIfParamNotYetSet, and that value (1.0 or 0.0) is written unless the
            // teeth already share it. For example, default true with a shared 0 writes 1.0.
            List<Tooth> teeth = proc.ApplicableTeeth;
            if (teeth.Count == 0)
            {
                throw new Exception("Cannot configure CheckBox from empty tooth list!");
            }

            // check if at least one tooth has a value set
            bool paramUnset = true;
            foreach (Tooth t in teeth)
            {
                if (t.ConstructionParameters.ContainsKey(c))
                {
                    paramUnset = false;
                    break;
                }
            }

            // grab the common range and map it to the slider
            double lowerBound = IProcessor.GetHighestParameterMinimumForTeeth(teeth, c);
            double upperBound = IProcessor.GetLowestParameterMaximumForTeeth(teeth, c);
            _ = DentalData.Config.DefaultParameters[c];    // don't think this is actually used

            double? commonValue = IProcessor.GetCommonParameterForTeeth(teeth, c);

            if (cb.Tag is not CheckBoxHandler cbh)
            {
                cbh = new CheckBoxHandler(proc, c, cb, cpce);
                cb.Tag = cbh;
            }
            // Unregistering before IsChecked is set keeps these changes from firing
            // CheckBoxHandler and writing back. Register follows further down.
            cbh.Unregister(); // if this slider was configured before

            if (commonValue is not null && !paramUnset)
            {
                cb.IsChecked = commonValue.Value != 0;
            }
            else // wasn't set for any (applicable) tooth
            {
                cb.IsChecked = checkedIfParamNotYetSet;
                if (commonValue is null || (commonValue.Value != 0) != checkedIfParamNotYetSet)
                {
                    proc.SetCommonParameterForApplicableTeeth(c, checkedIfParamNotYetSet ? 1.0 : 0.0);
                }
            }

            // A shared NaN value disables the checkbox. When the parameter is set, it still shows
            // checked, because NaN compares unequal to 0.
            if (commonValue is not null && Double.IsNaN(commonValue.Value))
            {
                cb.IsEnabled = false;
            }

            if (teeth.Count == 0)
            {
                cb.IsEnabled = false;
            }

            cbh.Register();

            // When the combined minimum is not below the combined maximum, for example 1 and 1,
            // the checkbox is collapsed.
            if (lowerBound >= upperBound)
            {
                cb.Visibility = Visibility.Collapsed;
            }
            else
            {
                cb.Visibility = Visibility.Visible;
            }
        }

        /*
         * Fills up all construction parameters which are valid for the ModelBuilderProcessor, but unset for at least one tooth
         */
        public static void FillConstructionParamGap(IProcessor proc, ConstructionParam c)
        {
            // Acts only when some applicable teeth have the parameter and some do not. The unset
            // teeth receive the common value of the set teeth, or the configured default when
            // GetCommonParameterForTeeth yields null. They also receive the minimum and maximum
            // computed from the set teeth. When all or none are set, nothing changes.
            List<Tooth> teethWithValue = new List<Tooth>();
            List<Tooth> teethWithoutValue = new List<Tooth>();

            foreach (Tooth t in proc.ApplicableTeeth)
            {
                double? v = t.GetConstructionParamIfSet(c);
                (v != null ? teethWithValue : teethWithoutValue).Add(t);
            }

            if (teethWithValue.Count == 0 || teethWithoutValue.Count == 0)
            {
                return;
            }

            // now.. do the work
            double lower = IProcessor.GetHighestParameterMinimumForTeeth(teethWithValue, c);
            double upper = IProcessor.GetLowestParameterMaximumForTeeth(teethWithValue, c);
            double? commonValue = IProcessor.GetCommonParameterForTeeth(teethWithValue, c);
            double value = commonValue ?? Config.DefaultParameters[c];

            foreach (Tooth t in teethWithoutValue)
            {
                t.SetConstructionParam(c, value);
                t.SetConstructionParamMinimum(c, lower);
                t.SetConstructionParamMaximum(c, upper);
            }
        }

        /**
         * @checkBoxDisableValue: On which value should the ValueSlider be disabled?
         * @minFeasibleValue Lower limit for the range and the value of the slider
         */
        public static void ConfigureValueSlider(IProcessor proc, ConstructionParam c, ValueSlider vs, CheckBox cb, double checkBoxDisableValue, double minFeasibleValue, ConstructionParameterChangedEvent cpchanged)
        {
            // Throws for an empty tooth list. Range and value come only from teeth that already
            // have the parameter, or from all applicable teeth if none has it, and the value falls
            // back to the configured default. Bounds and value are raised to minFeasibleValue.
            List<Tooth> teeth = proc.ApplicableTeeth;
            if (teeth.Count == 0)
            {
                throw new Exception("Cannot configure ValueSlider from empty tooth list!");
            }

            ValueSliderHandler vsh = vs.Tag as ValueSliderHandler;
            if (vsh is null)
            {
                vsh = new ValueSliderHandler(proc, c, vs, cb, checkBoxDisableValue, cpchanged);
                vs.Tag = vsh;
            }
            // The handler is created once per slider and kept in Tag. It stays unregistered until
            // the end, so ConfigureSlider and the IsChecked assignments below do not write values
            // back to the teeth.
            vsh.Unregister();
            teeth.RemoveAll(t => t.GetConstructionParamIfSet(c) is null); // we will be using default values for the ranges and default value later for the teeth without custom values
            if (teeth.Count == 0)
            {
                // GetConstructionParamIfSet(c) doesn't have a value for any tooth, but we've already checked this before in ModelBuilder.TemplateVisibilityChanged
                // the reasoning for doing this check before (and working with it) is that then IProcessor.GetLowestParameterMaximumForTeeth etc. don't fail
                // teeth stays empty at this point, but we still want to set lowerBound etc. to make them sensible for the check at the end
                teeth = proc.ApplicableTeeth;
            }

            // grab the common range and map it to the slider
            double lowerBound = IProcessor.GetHighestParameterMinimumForTeeth(teeth, c);
            double upperBound = IProcessor.GetLowestParameterMaximumForTeeth(teeth, c);
            double? commonValue = IProcessor.GetCommonParameterForTeeth(teeth, c);
            double defaultValue = commonValue ?? Config.DefaultParameters[c];

            // Example with minFeasibleValue 0: bounds -1 and 2 become 0 and 2. Bounds -1 and -0.5
            // become 0 and 0, which collapses the slider below.
            if (lowerBound < minFeasibleValue)
            {
                lowerBound = minFeasibleValue;
            }

            if (upperBound < minFeasibleValue)
            {
                upperBound = minFeasibleValue;
            }

            vs.IsEnabled = true;
            // A default equal to the disable value starts the checkbox unchecked and the slider
            // disabled at the midpoint of its range, for example 1 for bounds 0 and 2. The teeth's
            // parameter is not rewritten here.
            if (cb is not null && defaultValue == checkBoxDisableValue)
            {
                cb.IsChecked = false;
                vs.IsEnabled = false;
                vs.ConfigureSlider(lowerBound, upperBound, (lowerBound + upperBound) / 2.0);
            }
            else
            {
                if (cb is not null)
                {
                    cb.IsChecked = true;
                }

                if (defaultValue < minFeasibleValue)
                {
                    defaultValue = minFeasibleValue;
                }
                vs.ConfigureSlider(lowerBound, upperBound, defaultValue);
            }

            // NaN passes the clamp above, because comparisons with NaN are false. The slider is
            // disabled instead.
            if (Double.IsNaN(defaultValue))
            {
                vs.IsEnabled = false;
            }

            vsh.Register();

            // if there is only one value, we just don't want to show a slider in ModelBuilder
            // maybe this should be moved to the ModelBuilderProcessor.ModelCreatorControl
            // which would allow for a better general tooltip-support in the ModelBuilderProcessorControl
            if (lowerBound >= upperBound)
            {
                // The paired checkbox is collapsed together with the slider, so no orphaned switch
                // remains.
                vs.Visibility = Visibility.Collapsed;
                if (cb is not null)
                {
                    cb.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                vs.Visibility = Visibility.Visible;
                if (cb is not null)
                {
                    cb.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Throws for an empty tooth list. The slider spans the smaller of the two minimums to the
        /// larger of the two maximums; a lower range of 0 to 5 and an upper range of 2 to 8 give 0
        /// to 8. Each thumb starts at its parameter's common value or configured default. The
        /// slider is collapsed only when both parameters have an empty range.
        /// </summary>
        public static void ConfigureRangeSlider(IProcessor proc, ConstructionParam clow, ConstructionParam chigh, RangeSlider rs, ConstructionParameterChangedEvent cpce)
        {
            List<Tooth> teeth = proc.ApplicableTeeth;
            if (teeth.Count == 0)
            {
                throw new Exception("Cannot configure RangeSlider from empty tooth list!");
            }

            // check if at least one tooth has a value set
            bool unsetLowValue = true;
            bool unsetHighValue = true;
            foreach (Tooth t in teeth)
            {
                if (t.ConstructionParameters.ContainsKey(clow))
                {
                    unsetLowValue = false;
                }
                if (t.ConstructionParameters.ContainsKey(chigh))
                {
                    unsetHighValue = false;
                }
                if (!unsetLowValue && !unsetHighValue)
                {
                    break;
                }
            }

            // grab the common range and map it to the range slider
            double lowerMinBound = IProcessor.GetHighestParameterMinimumForTeeth(teeth, clow);
            double lowerMaxBound = IProcessor.GetLowestParameterMaximumForTeeth(teeth, clow);
            double lowerDefValue = DentalData.Config.DefaultParameters[clow];
            double? lowerCommonValue = IProcessor.GetCommonParameterForTeeth(teeth, clow);

            double upperMinBound = IProcessor.GetHighestParameterMinimumForTeeth(teeth, chigh);
            double upperMaxBound = IProcessor.GetLowestParameterMaximumForTeeth(teeth, chigh);
            double upperDefValue = DentalData.Config.DefaultParameters[chigh];
            double? upperCommonValue = IProcessor.GetCommonParameterForTeeth(teeth, chigh);

            double unifiedMinBound = lowerMinBound < upperMinBound ? lowerMinBound : upperMinBound;
            double unifiedMaxBound = lowerMaxBound > upperMaxBound ? lowerMaxBound : upperMaxBound;

            RangeSliderHandler rsh = rs.Tag as RangeSliderHandler;
            if (rsh is null)
            {
                rsh = new RangeSliderHandler(proc, clow, chigh, rs, cpce);
                rs.Tag = rsh;
            }
            rsh.Unregister(); // if this slider was configured before
            rs.ConfigureSlider(unifiedMinBound, unifiedMaxBound, lowerCommonValue ?? lowerDefValue, upperCommonValue ?? upperDefValue);
            rs.IsEnabled = true;
            rs.Update();

            // A shared NaN value on either end disables the slider.
            if ((lowerCommonValue is not null && Double.IsNaN(lowerCommonValue.Value)) || (upperCommonValue is not null && Double.IsNaN(upperCommonValue.Value)) || teeth.Count == 0)
            {
                rs.IsEnabled = false;
            }

            rsh.Register();

            if (lowerMinBound >= lowerMaxBound && upperMinBound >= upperMaxBound)
            {
                rs.Visibility = Visibility.Collapsed;
            }
            else
            {
                rs.Visibility = Visibility.Visible;
            }
        }

        public FreeformSettings DefaultRotationSettings { get; set; }

        /// <summary>
        /// Produces an independent copy through a BinaryFormatter round trip in memory; null
        /// returns the type's default. The object graph must be serializable by BinaryFormatter,
        /// otherwise Serialize throws.
        /// </summary>
        public static T CopyObject<T>(T obj)
        {
            if (Object.ReferenceEquals(obj, null))
            {
                return default(T);
            }

            BinaryFormatter binaryFormatter = new BinaryFormatter();
            using (MemoryStream memStream = new MemoryStream())
            {
                binaryFormatter.Serialize(memStream, obj);
                memStream.Position = 0;

                return ((T)binaryFormatter.Deserialize(memStream));
            }
        }

        /// <summary>
        /// A part with unknown side (IsUpper null) never counts, because the default is the
        /// opposite of the side searched. Searching upper (true) with IsUpper null gives false,
        /// which does not match. An empty list returns false.
        /// </summary>
        public static bool JawPresent(bool checkForUpper, List<ToothPart> parts)
        {
            foreach (ToothPart p in parts)
            {
                if (p.IsUpper.GetValueOrDefault(!checkForUpper) == checkForUpper)
                {
                    return true;
                }
            }
            return false;
        }

        // Only use this after the CheckJawsWhileLoading function was called.
        // it's basically checking that there are enough scans present that the model builder is usable
        public static bool BothJawsPresent(List<ToothPart> parts)
        {
            return JawPresent(false, parts) && JawPresent(true, parts);
        }

        /// <summary>
        /// Warns only when the jaw holds gingiva parts.
        /// </summary>
        public static void ShowIgnoredGingivaWarning(Jaw jaw)
        {
            if (jaw.AllPartsOfType(ToothPartType.Gingiva).Count == 0)
            {
                return;
            }

            ExoNotification.Show("ModelBuilder.GingivaNotSupported", "ModelBuilder.GingivaIgnoredWarning", MessageBoxImage.Warning);
        }

        private static void AddTogglePreconditionedGingivMenuItemHandler(System.Windows.Forms.ToolStripItemCollection objectItem, ObjectPartInfo objPart)
        {
            // Not needed in new model builder
        }

        /// <summary>
        /// Premultiplies the view matrix by PostAlignmentTransform.
        /// TransformCameraFromModelCoordinates premultiplies by its inverse, so calling both in
        /// turn restores the original view matrix up to rounding. Does nothing when either argument
        /// or the transform is missing.
        /// </summary>
        public static void TransformCameraToModelCoordinates(Scene scene, ModelBuilderSettings settings)
        {
            if (scene is null || settings is null)
            {
                return;
            }

            //if we didn't create a post alignment transform we can safeley return here
            if (settings.PostAlignmentTransform is null)
            {
                return;
            }

            scene.ViewMatrix = settings.PostAlignmentTransform.Value * scene.ViewMatrix;
        }

        /// <summary>
        /// Undoes TransformCameraToModelCoordinates by premultiplying with the inverse transform,
        /// under the same early returns.
        /// </summary>
        public static void TransformCameraFromModelCoordinates(Scene scene, ModelBuilderSettings settings)
        {
            if (scene is null || settings is null)
            {
                return;
            }

            //if we didn't create a post alignment transform we can safeley return here
            if (settings.PostAlignmentTransform is null)
            {
                return;
            }

            scene.ViewMatrix = settings.PostAlignmentTransform.Value.Inverse() * scene.ViewMatrix;
        }
    }
}
