using System;
using DentalBaseDotNet;

namespace DentalHelperLib
{
    /// <summary>
    /// Automatically synchronizes the cameras of 2 viewers.
    /// It moves Viewer2's camera to match Viewer1's camera and keeps Viewer2 fixed.
    /// The keep fixed property can be overwritten in the constructor, passing SwapAxis as true.
    /// A relative orientation matrix can be supplied in the constructor, which will be considered, e.g. if
    /// Viewer2 should see the model from below.
    /// </summary>
    [Serializable()]
    public class SecondarySceneViewCameraSynchronizer : IDisposable
    {
        /// <summary>
        /// Flags enum: values combine bitwise, so each single option must stay a distinct power of
        /// two.
        /// </summary>
        [Flags]
        public enum Options
        {
            None = 0,
            SyncViewRotation = 1,
            SyncViewCenter = 2,
            SyncZoomFactor = 4,

            /// <summary>
            /// Equals SyncViewRotation | SyncViewCenter | SyncZoomFactor (1 + 2 + 4); update it if
            /// a sync flag is added.
            /// </summary>
            All = 7,

            /// <summary>
            /// Kept far above the sync bits so it never overlaps them; ForceUpdate does not test
            /// this bit itself.
            /// </summary>
            PreserveCurrentRelativeMatrix = 1024,

            AllButPreserveCurrentRelativeMatrix = All | PreserveCurrentRelativeMatrix
        }

        private Matrix4? _KeepRelativeOrientation = null;
        private Options _SyncOptions = Options.All;
        private bool _IsEnabled = false;
        private Viewer _Viewer1 = null;
        private Viewer _Viewer2 = null;

        public SecondarySceneViewCameraSynchronizer(Viewer viewer1, Viewer viewer2, Options SyncOptions)
        {
            // Identity is checked before null, so passing null for both viewers throws
            // ArgumentException, not NullReferenceException.
            if (viewer1 == viewer2)
            {
                throw new ArgumentException();
            }
            if (viewer1 == null || viewer2 == null)
            {
                throw new NullReferenceException();
            }
            // Both viewers must be stored before IsEnabled is set, because its setter only
            // subscribes events when both are non-null.
            this.SyncOptions = SyncOptions;
            _Viewer1 = viewer1;
            _Viewer2 = viewer2;
            StopAnimationOnUserInputInOtherViewer = true;
            IsEnabled = true;

            // Brings Viewer2 in line with Viewer1 once right away instead of waiting for the next
            // finished frame.
            ForceUpdate(viewer1);
        }

        /// <summary>
        /// Runs after every frame of either viewer, so the viewer that just drew becomes the source
        /// for that update.
        /// </summary>
        private void viewer_OnFinishedFrame(Viewer viewer)
        {
            if (IsEnabled == false)
            {
                return;
            }

            ForceUpdate(viewer);
        }

        private void OnViewerCameraChangedByUserInput(Viewer viewer)
        {
            if (StopAnimationOnUserInputInOtherViewer == false)
            {
                return;
            }

            Viewer otherViewer = null;

            // Find other viewer.
            if (viewer == Viewer1)
            {
                otherViewer = Viewer2;
            }
            else if (viewer == Viewer2)
            {
                otherViewer = Viewer1;
            }

            // Returns if the viewer belongs to neither synchronized viewer or the other one is
            // disposed or not initialized.
            if (otherViewer == null
                || otherViewer.IsDisposed
                || otherViewer.IsInitialized == false)
            {
                return;
            }

            if (otherViewer.AnimationOfViewIsGoingOn)
            {
                otherViewer.AnimateFinishNow();
            }
        }

        /// <summary>
        /// Moves the other viewer to match the cameras of both viewers.
        /// </summary>
        /// <param name="fromThisViewer">The viewer to use as source</param>
        public void ForceUpdate(Viewer fromThisViewer)
        {
            ForceUpdate(fromThisViewer, this.SyncOptions);
        }

        /// <summary>
        /// Moves the other viewer to match the cameras of both viewers.
        /// </summary>
        /// <param name="fromThisViewer">The viewer to use as source</param>
        /// <param name="SpecialSyncOptionsForUpdate">Ovverwrite the options set in the constructor for a single update</param>
        public void ForceUpdate(Viewer fromThisViewer, Options SpecialSyncOptionsForUpdate)
        {
            Viewer viewer = fromThisViewer;
            if (viewer == null || viewer.IsInitialized == false)
            {
                return;
            }

            Viewer otherViewer = null;
            bool isSwapAxis = false;

            // Find other viewer.
            if (viewer == Viewer1)
            {
                otherViewer = Viewer2;
            }
            else if (viewer == Viewer2)
            {
                otherViewer = Viewer1;
                // Syncing from Viewer2 to Viewer1 goes in the opposite direction, so the relative
                // matrix is inverted; with none set, the inverse of identity is used.
                isSwapAxis = true;
            }
            else
            {
                throw new InvalidOperationException();
            }

            ForceUpdate(viewer, otherViewer, SpecialSyncOptionsForUpdate,
                isSwapAxis ? KeepRelativeOrientation.GetValueOrDefault(Matrix4.Identity).Inverse() : KeepRelativeOrientation);
        }

        /// <summary>
        /// Matches otherViewer's camera to viewer's. The relative matrix is applied only when it is
        /// set and is not NaN/infinite, zero or identity.
        /// </summary>
        public static void ForceUpdate(Viewer viewer, Viewer otherViewer, Options SyncOptions, Matrix4? KeepRelativeOrientation)
        {
            Matrix4 V1 = viewer.ViewMatrix;
            Matrix4 V = KeepRelativeOrientation.GetValueOrDefault(Matrix4.Zero);

            if (V.isNaN_Or_Infinity == false && V.isZero == false && V.isIdentity == false)
            {
                // The relative orientation is multiplied in front of the source view matrix, so it
                // acts on top of viewer's camera.
                V1 = V * V1;
            }
            else
            {
                V = Matrix4.Identity;
            }

            bool needsDraw = false;

            // Leaves a running animation in the target viewer alone; without this return, every
            // frame would override the animation.
            if (otherViewer.AnimationOfViewIsGoingOn)
            {
                return;
            }

            // Rotation and centre cover three cases: centre only, rotation only, or both, which
            // copies the whole matrix.
            if ((SyncOptions & (Options.SyncViewRotation | Options.SyncViewCenter)) != 0)
            {
                if ((SyncOptions & Options.SyncViewRotation) == 0 && (SyncOptions & Options.SyncViewCenter) != 0)
                {
                    /// Synchronize only position point (keep rotation untouched)
                    ///
                    if (System.Diagnostics.Debugger.IsAttached) System.Diagnostics.Debugger.Break();

                    Vec3 posViewer = viewer.ViewPosition;
                    Vec3 posOtherViewer = otherViewer.ViewPosition; ;

                    posViewer = V * posViewer;

                    // The 0.0001 tolerance prevents rewriting and redrawing for tiny differences,
                    // which would otherwise happen again on each frame.
                    if (posViewer.distanceTo(posOtherViewer) > 0.00010)
                    {
                        otherViewer.ViewPosition = posViewer;
                        needsDraw = true;
                    }
                }
                else if ((SyncOptions & Options.SyncViewCenter) == 0 && (SyncOptions & Options.SyncViewRotation) != 0)
                {
                    /// Synchronize only the rotation matrix part (not keeping position point the same)
                    Matrix4 v2 = otherViewer.ViewMatrix;

                    // Delta rotation taking the target's direction part onto the source's;
                    // multiplied in front of v2, it changes only the rotation.
                    Matrix4 needsToBeMultipliedBy = (V1.GetDirMatrix() * (v2.GetDirMatrix()).Inverse());

                    if ((needsToBeMultipliedBy).Equals(Matrix4.Identity, 0.00001) == false)
                    {
                        otherViewer.ViewMatrix = needsToBeMultipliedBy * v2;
                        needsDraw = true;
                    }
                }
                else
                {
                    Matrix4 v2 = otherViewer.ViewMatrix;
                    // V1⁻¹·v2 equals identity (within 1e-5) when both matrices already match, so
                    // no write or redraw is needed.
                    if ((V1.Inverse() * v2).Equals(Matrix4.Identity, 0.00001) == false)
                    {
                        otherViewer.ViewMatrix = V1;
                        needsDraw = true;
                    }
                }
            }

            if ((SyncOptions & Options.SyncZoomFactor) != 0)
            {
                double zoom = viewer.ZoomFactor;
                double zoom2 = otherViewer.ZoomFactor;

                // Copies zoom only when it differs by more than 1e-6, so finished-frame callbacks
                // do not keep redrawing each other.
                if (Math.Abs(zoom - zoom2) > 0.000001)
                {
                    otherViewer.ZoomFactor = zoom;
                    needsDraw = true;
                }
            }


            // A single delayed redraw covers all changes made above.
            if (needsDraw)
            {
                otherViewer.EnforceDrawLater();
            }
        }

        /// <summary>
        /// If set, the matrix will be multiplied to keep track about the relative orientation between both viewer's cameras.
        /// </summary>
        public Matrix4? KeepRelativeOrientation
        {
            get { return _KeepRelativeOrientation; }
            set { _KeepRelativeOrientation = value; }
        }

        public Options SyncOptions
        {
            get { return _SyncOptions; }
            set { _SyncOptions = value; }
        }

        public void Dispose()
        {
            // Unsubscribes from both viewers while they are still referenced; after they are
            // nulled, IsEnabled could no longer reach them.
            if (_Viewer1 != null)
            {
                IsEnabled = false;
            }

            _Viewer1 = null;
            _Viewer2 = null;
        }

        /// <summary>
        /// Keeps track about disposed objects. Automatically disables Viewer2. If set to true again and the viewer has been disposed, nothing will happen.
        /// </summary>
        public bool IsEnabled
        {
            get { return _IsEnabled; }
            set
            {
                // Handlers are always removed first and re-added only when enabled, so repeated
                // sets never register them twice.
                _IsEnabled = value;

                var V1 = Viewer1;
                var V2 = Viewer2;

                if (V1 != null)
                {
                    V1.OnFinishedFrame -= viewer_OnFinishedFrame;
                    V1.OnViewerCameraChangedByUserInput -= OnViewerCameraChangedByUserInput;
                }
                if (V2 != null)
                {
                    V2.OnFinishedFrame -= viewer_OnFinishedFrame;
                    V2.OnViewerCameraChangedByUserInput -= OnViewerCameraChangedByUserInput;
                }

                // Subscribing needs both viewers; once disposed they are null, so setting true
                // again only stores the flag.
                if (_IsEnabled && V1 != null && V2 != null)
                {
                    V1.OnFinishedFrame += viewer_OnFinishedFrame;
                    V2.OnFinishedFrame += viewer_OnFinishedFrame;

                    V1.OnViewerCameraChangedByUserInput += OnViewerCameraChangedByUserInput;
                    V2.OnViewerCameraChangedByUserInput += OnViewerCameraChangedByUserInput;
                }
            }
        }

        /// <summary>
        /// If a viewer is currently in animation mode, meaning that the camera is moving automatically towards a certain goal, stop these
        /// animations also in the other viewers (if it is one of the 2 synchronized by this object) if a user input is detected upon changin the viewed
        /// point by the user in the other viewer.
        /// </summary>
        public bool StopAnimationOnUserInputInOtherViewer { get; set; }

        public Viewer Viewer1
        {
            get { return _Viewer1; }
        }

        public Viewer Viewer2
        {
            get { return _Viewer2; }
        }
    }
}
