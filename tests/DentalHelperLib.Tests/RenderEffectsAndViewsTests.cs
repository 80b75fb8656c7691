/*
 * Tests the camera synchroniser between two viewers, the lock that disables the cut view, and the
 * copying of render-effect settings between viewer objects. Viewers are built already initialised
 * with a chosen view matrix and zoom. The synchroniser copies viewer 1's camera to viewer 2,
 * optionally through a fixed relative orientation, and can also update in the reverse direction.
 * CutViewDisabledLock keeps a static state and raises a static event only when that state flips.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using DentalBaseDotNet;
using DentalBaseDotNetCSharp;
using Xunit;

namespace DentalHelperLib.Tests
{
    public class RenderEffectsAndViewsTests
    {
        /// <summary>
        /// IsInitialized is set because a viewer that is not initialised is passed over by
        /// ForceUpdate, as the last synchroniser test shows.
        /// </summary>
        private static Viewer NewViewer(Matrix4 view, double zoom)
        {
            return new Viewer { IsInitialized = true, ViewMatrix = view, ZoomFactor = zoom };
        }

        /// <summary>
        /// A quarter turn about z combined with a translation, so a correct copy must match both
        /// the rotation and the offset.
        /// </summary>
        private static readonly Matrix4 Turned = Matrix4.Rotation(new Vec3(0, 0, 1), Math.PI / 2) * Matrix4.Translation(new Vec3(1, 2, 3));

        // A secondary view is synchronised to the primary one as soon as the synchroniser is made.
        [Fact]
        public void SynchroniserCopiesCameraAndZoomOfViewer1ToViewer2()
        {
            var v1 = NewViewer(Turned, 2.5);
            var v2 = NewViewer(Matrix4.Identity, 1.0);

            // Inside the using block viewer 2 already has the matrix and zoom. Dispose at its end
            // detaches the viewers.
            using (new SecondarySceneViewCameraSynchronizer(v1, v2, SecondarySceneViewCameraSynchronizer.Options.All))
            {
                Assert.True(v2.ViewMatrix.Equals(Turned, 1e-9));
                Assert.Equal(2.5, v2.ZoomFactor);
            }
        }

        [Fact]
        public void RelativeOrientationIsAppliedForwardsAndInvertedFromViewer2()
        {
            var below = Matrix4.Rotation(new Vec3(1, 0, 0), Math.PI);
            var v1 = NewViewer(Turned, 1.0);
            var v2 = NewViewer(Matrix4.Identity, 1.0);

            // The static ForceUpdate puts the relative orientation in front, so viewer 2 gets
            // below * Turned.
            SecondarySceneViewCameraSynchronizer.ForceUpdate(v1, v2, SecondarySceneViewCameraSynchronizer.Options.All, below);
            Assert.True(v2.ViewMatrix.Equals(below * Turned, 1e-9));

            // Built with SyncZoomFactor only, this synchroniser leaves viewer 2's matrix as it
            // was. Forcing from viewer 2 removes the relative orientation again, so from below *
            // Turned viewer 1 gets Turned back.
            var sync = new SecondarySceneViewCameraSynchronizer(v1, v2, SecondarySceneViewCameraSynchronizer.Options.SyncZoomFactor);
            sync.KeepRelativeOrientation = below;
            v1.ViewMatrix = Matrix4.Identity;
            sync.ForceUpdate(v2, SecondarySceneViewCameraSynchronizer.Options.All);
            Assert.True(v1.ViewMatrix.Equals(Turned, 1e-9));
        }

        [Fact]
        public void RotationOnlyCopiesNoZoomAndRunningAnimationsAreLeftAlone()
        {
            var v1 = NewViewer(Matrix4.Rotation(new Vec3(0, 1, 0), 0.3), 1.0);
            var v2 = NewViewer(Matrix4.Translation(new Vec3(5, 0, 0)), 3.0);

            // SyncViewRotation copies only the direction part of the matrix, and viewer 2 keeps
            // its zoom of 3.0.
            SecondarySceneViewCameraSynchronizer.ForceUpdate(v1, v2, SecondarySceneViewCameraSynchronizer.Options.SyncViewRotation, null);
            Assert.True(v2.ViewMatrix.GetDirMatrix().Equals(v1.ViewMatrix.GetDirMatrix(), 1e-9));
            Assert.Equal(3.0, v2.ZoomFactor);

            var before = v2.ViewMatrix;
            // While viewer 2 animates, a forced update leaves its matrix exactly as it was,
            // checked with tolerance 0.
            v2.AnimationOfViewIsGoingOn = true;
            v1.ViewMatrix = Turned;
            SecondarySceneViewCameraSynchronizer.ForceUpdate(v1, v2, SecondarySceneViewCameraSynchronizer.Options.All, null);
            Assert.True(v2.ViewMatrix.Equals(before, 0));
        }

        [Fact]
        public void SynchroniserRejectsSameOrMissingViewersAndForeignSources()
        {
            var v1 = NewViewer(Turned, 1.0);
            var v2 = NewViewer(Matrix4.Identity, 1.0);

            // The same viewer on both sides gives ArgumentException, and a null viewer gives
            // NullReferenceException. Forcing from a viewer outside the pair gives
            // InvalidOperationException, but an uninitialised one passes without error. After
            // Dispose, Viewer1 is null.
            Assert.Throws<ArgumentException>(() => new SecondarySceneViewCameraSynchronizer(v1, v1, SecondarySceneViewCameraSynchronizer.Options.All));
            Assert.Throws<NullReferenceException>(() => new SecondarySceneViewCameraSynchronizer(v1, null, SecondarySceneViewCameraSynchronizer.Options.All));

            var sync = new SecondarySceneViewCameraSynchronizer(v1, v2, SecondarySceneViewCameraSynchronizer.Options.All);
            Assert.Throws<InvalidOperationException>(() => sync.ForceUpdate(NewViewer(Matrix4.Identity, 1.0)));

            var notReady = NewViewer(Matrix4.Identity, 1.0);
            notReady.IsInitialized = false;
            sync.ForceUpdate(notReady);
            sync.Dispose();
            Assert.Null(sync.Viewer1);
        }

        [Fact]
        public void CutViewStaysDisabledUntilTheLastLockIsDisposedAndReportsOnlyChanges()
        {
            var changes = new List<bool>();
            // The handler records each new state. It is removed in finally because the event is
            // static.
            CutViewDisabledLock.CutViewDisabledChangedEventHandler h = changes.Add;
            CutViewDisabledLock.OnCutViewDisabledChanged += h;
            try
            {
                var a = new CutViewDisabledLock();
                var b = new CutViewDisabledLock();
                // Disposing a twice counts once, and b still keeps the cut view disabled. The
                // event fires true once when the first lock is made and false once after the last,
                // not for each lock.
                a.Dispose();
                a.Dispose();
                Assert.True(CutViewDisabledLock.IsCutViewDisabled);
                b.Dispose();
                Assert.False(CutViewDisabledLock.IsCutViewDisabled);
                Assert.Equal(new[] { true, false }, changes);
            }
            finally
            {
                CutViewDisabledLock.OnCutViewDisabledChanged -= h;
            }
        }

        // A viewer object's render-effect parameters are read into settings and written onto another object.
        [Fact]
        public void RenderEffectSettingsAreCopiedFromOneObjectToAnother()
        {
            // Double, int, Color and Vec3 parameters, plus a Vec3 range, are set so the round trip
            // covers each kind. Opacity is set as a parameter too.
            var source = new ViewerObject();
            source.SetRenderEffect("Enamel");
            source.SetRenderEffectParameter("shininess", 0.4);
            source.SetRenderEffectParameter("layers", 3);
            source.SetRenderEffectParameter("diffuse", Color.Ivory);
            source.SetRenderEffectParameter("tint", new Vec3(1, 2, 3));
            source.SetRenderEffectParameterRange("tint", new Vec3(0, 0, 0), new Vec3(5, 5, 5));
            source.SetRenderEffectParameter("Opacity", 0.5);

            // Settings read from the source are written onto a fresh object, which must report OK.
            // The target also gets forceRefresh set to 1.
            var settings = source.GetRenderEffectSettings();
            var target = new ViewerObject();
            var result = target.SetRenderEffectSettings(settings, false);

            Assert.Equal(RetVal.OK, result);
            Assert.Equal("Enamel", target.RenderEffectName);
            Assert.Equal(0.4, target.RenderEffectParameters["shininess"]);
            Assert.Equal(3, target.RenderEffectParameters["layers"]);
            Assert.Equal(Color.Ivory.ToArgb(), ((Color)target.RenderEffectParameters["diffuse"]).ToArgb());
            Assert.Equal(new Vec3(1, 2, 3), target.RenderEffectParameters["tint"]);
            Assert.Equal(new Vec3(5, 5, 5), target.RenderEffectParameterRanges["tint"].Item2);
            Assert.Equal(1, target.RenderEffectParameters["forceRefresh"]);
        }

        [Fact]
        public void OpacityGoesToTheObjectAndANullObjectIsRefused()
        {
            var settings = new DentalConfig.RenderEffectSettings.RenderEffectSettings("Gingiva");
            // OPACITY in the settings goes to the object's Opacity property and is not kept as a
            // render-effect parameter. Passing a null object to the helper raises
            // NullReferenceException.
            settings.DoubleParameters.Add(new DentalConfig.DoubleParameter { ShortName = "OPACITY", TypedValue = 0.25 });
            var target = new ViewerObject();

            target.SetRenderEffectSettings(settings, false);

            Assert.Equal(0.25, target.Opacity);
            Assert.False(target.RenderEffectParameters.ContainsKey("OPACITY"));
            Assert.Throws<NullReferenceException>(() => RenderEffectSettingsHelper.SetRenderEffectSettings(null, settings, false));
        }
    }
}
