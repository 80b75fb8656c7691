/*
 * Adapts an implant planning view to the secondary scene view. It maps marker spheres and object
 * part info from the primary scene to the secondary scene, reports ruler support from the attached
 * ImplantPlanningView, and takes screenshots followed by a fading red frame. Most members forward
 * to ImplantPlanningView and fall back to the input or false when it is null, but
 * GetSecondaryCoordinate and GetScreenshot use it directly. MakeScreenshot clears the overlay,
 * captures, then animates the frame through DrawScreenshotEffect, and clears the overlay again
 * when the animation ends. Each animation run takes a new id, which lets a newer run stop an older
 * one.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DentalHelperLib
{
    public class ImplantPlanningViewControl : SecondarySceneViewControl, IMeasurableSecondarySceneView
    {
        public ImplantPlanningView ImplantPlanningView;

        /// <summary>
        /// Moves the secondary copy of each sphere among the marker parts to the mapped location of
        /// its primary sphere. Parts that are not spheres, or that have no sphere counterpart, are
        /// skipped. A mapped point with a NaN or infinite component is replaced by the origin, so
        /// the secondary sphere always gets a finite location.
        /// </summary>
        public virtual void PostMarkerUpdate(List<ViewerObject> markerParts)
        {
            foreach (var op in markerParts)
            {
                if (op is SphereObject)
                {
                    var secondaryOp = GetSecondary(op) as SphereObject;
                    if (secondaryOp != null)
                    {
                        var co = GetSecondaryCoordinate(op.Location);
                        if (co.isNaN_Or_Infinity)
                        {
                            co = Vec3.Zero;
                        }
                        secondaryOp.Location = co;
                    }
                }
            }
        }

        public virtual ObjectPartInfo ConvertObjectPartInfoFromSecondaryScene(ObjectPartInfo opiSecondary)
        {
            if (ImplantPlanningView == null)
            {
                return opiSecondary;
            }
            else
            {
                return ImplantPlanningView.ConvertObjectPartInfoFromSecondaryScene(opiSecondary);
            }
        }

        public override Vec3 GetSecondaryCoordinate(Vec3 primaryCoordinate)
        {
            return ImplantPlanningView.GetSecondaryCoordinate(primaryCoordinate);
        }

        public virtual bool SpaceRulerFullSupport
        {
            get 
            {
                if (ImplantPlanningView == null)
                {
                    return false;
                }
                return ImplantPlanningView.SpaceRulerFullSupport;
            }
        }

        public virtual bool SpaceRulerAllSupport
        {
            get
            {
                if (ImplantPlanningView == null)
                {
                    return false;
                }
                return ImplantPlanningView.SpaceRulerAllSupport;
            }
        }

        public virtual bool DoNotAddArrowOrTextMarkers
        {
            get { return false; }
        }

        /// <summary>
        /// The view reference is dropped before base disposal, so the null-checked members fall
        /// back to their defaults afterwards.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            ImplantPlanningView = null;
            base.Dispose(disposing);
        }

        /// <summary>
        /// The accessors are empty, so handlers added here are never stored or called.
        /// </summary>
        public event EventHandler SpaceRulerMarkerUpdateNeeded
        {
            add { }
            remove { }
        }


        /// <summary>
        /// Id of the latest border animation. Each DrawScreenshotEffect run increments it, and an
        /// older run stops once it sees a different value.
        /// </summary>
        private int _screenshotEffectId = -1;

        private object _screenshotEffectLock = new object();

        /// <summary>
        /// As async void, this returns to the caller at the first await while the frame animation
        /// keeps running in later continuations.
        /// </summary>
        public override async void MakeScreenshot(ScreenshotsSettings settings = null)
        {
            //Erst das Overlay löschen:
            SceneSecondary.DestroyOverlayImage();
            // Passing true stores the capture in the screenshot data, and the red frame is drawn
            // only after the capture.
            GetScreenshot(settings, true);
            await DrawScreenshotEffect();

            SceneSecondary?.DestroyOverlayImage();
            ImplantPlanningView?.UpdateDisplayTitleWidth();
        }

        public override ScreenshotItemInformation GetScreenshot(ScreenshotsSettings settings = null, bool addScreenshotInScreenshotsData = false)
        {
            var res = base.GetScreenshot(settings, addScreenshotInScreenshotsData);
            if (res != null)
            {
                // Crops a colored border from the captured image, passing 30 for a panoramic view
                // and 2 otherwise, and stores the result back as bytes.
                res.ScreenshotData = ImageHelper.ImageToByteArray(ImageHelper.CropColorBorderInImage(res.GetScreenshotAsImage(), ImplantPlanningView.IsPanoramic ? 30 : 2));
                // The caption is the default description of the view type, followed by the right
                // display title in parentheses when that title is set.
                res.UserDefinedCommentForCaption = ImplantPlanningHelper.GetImplantPlanningViewDefaultDescriptionString(ImplantPlanningView.ImplantPlanningViewType) + (DisplayTitleRight == null?string.Empty:" (" + DisplayTitleRight + ")");
            }
            return res;
        }

        /// <summary>
        /// Fades the frame from alpha 255 down in steps of 10 (255, 245, ..., 5). That gives 26
        /// frames 50 ms apart, about 1.3 s in all. It ends early when a draw returns false, which
        /// happens once a newer call has taken a higher id or the view or scene is gone.
        /// </summary>
        private async Task DrawScreenshotEffect()
        {
            int currentId = ++_screenshotEffectId;
            for (int i = 255; i >= 0; i -= 10)
            {
                ImplantPlanningView?.UpdateDisplayTitleWidth();

                bool cont = true;
                // Each frame is built and set on the scene under the lock, so only one frame is
                // applied at a time.
                lock(_screenshotEffectLock)
                {
                    cont = DrawScreenshotEffect(i, currentId);
                }
                if (!cont)
                {
                    break;
                }
                await Task.Delay(50);
            }
        }

        /// <summary>
        /// Builds a transparent bitmap the size of the view in device pixels, copies the current
        /// overlay into it, draws the red frame with the given alpha on top, and sets the result as
        /// the overlay at the top-left. For example, a view 800 by 600 at a DPI scale of 1.25 gives
        /// a 1000 by 750 bitmap. The horizontal scale is used for both sides.
        /// </summary>
        private bool DrawScreenshotEffect(int apha, int currentId)
        {
            var actualWidth = ImplantPlanningView?.ActualWidth;
            var actualHeight = ImplantPlanningView?.ActualHeight;
            var ipv = ImplantPlanningView;
            var scene = _myScene;
            if (ImplantPlanningView == null || _myScene == null || _screenshotEffectId != currentId || !actualWidth.HasValue || !actualHeight.HasValue)
            {
                return false;
            }
            var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(ipv).DpiScaleX; 

            System.Drawing.Bitmap bmp = new System.Drawing.Bitmap((int)(actualWidth.Value * dpi), (int)(actualHeight.Value * dpi), System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            int wh = 5;

            using (var gr = System.Drawing.Graphics.FromImage(bmp))
            {
                gr.Clear(System.Drawing.Color.Transparent);
                System.Drawing.Bitmap overlayImage = _myScene.GetOverlayImage(false);
                gr.DrawImage(overlayImage, System.Drawing.Point.Empty);

                var col = new System.Drawing.Color();
                col = System.Drawing.Color.FromArgb(apha, 255, 0, 0);
                gr.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;

                using (var pen = new System.Drawing.Pen(col, wh))
                {
                    // One rectangle is drawn per whole DPI step, each one pixel further in. A
                    // scale of 1 or 1.5 draws one rectangle, and 2 draws two.
                    for(int i=1; i<= dpi; i++)
                    {

                        gr.DrawRectangle(pen, new System.Drawing.Rectangle(i - 1, i-1, (int)(actualWidth.Value * dpi) - i, (int)(actualHeight.Value * dpi) - i));
                    }
                }
            }
            _myScene.SetOverlayOrUnderlayImage(true, bmp);
            _myScene.SetOverlayOrUnderlayImagePosition(true, "TopLeft", bmp);
            return true;
        }
    }
}
