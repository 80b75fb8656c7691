using DentalData;
using DentalConfig;
using DentalBaseDotNet;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;

namespace DentalHelperLib
{
    /// <summary>
    /// looks for the mouse wheel events for scene object (Scene f.e. ) and puts it in the queue of the scene, so that it is eventually processe dby Viewer.OnMouseWhell => Mouse.MouseWheel
    /// </summary>
    public class SceneWindowMouseWheelForwarder : IDisposable
    {
        private HwndSourceHook hook = null;
        /// <summary>
        /// Instance of the HwndSource that the forwarder is listening to.
        /// </summary>
        private HwndSource _Source;
        private IntPtr _Handle = new(0);
        public Window w;
        public WeakReference sceneRef;
        /// <summary>
        /// Initializes a new instance of the MouseWheelForwarder class. and subscribes to mouse wheel messages from the window.
        /// </summary>
        /// <param name="w">Window to listen to for mouse wheel messages.</param>
        /// <param name="sc">Scene that receives the mouse wheel messages.</param>
        public SceneWindowMouseWheelForwarder(Window w, Scene sc)
        {
            if (w != null && sc != null)
            {

                this.w = w;
                this.sceneRef = new WeakReference(sc);
                try
                {
                    WindowInteropHelper windowInteropHelper = new(w);
                    _Handle = windowInteropHelper.Handle;

                    if (_Handle.ToInt64() != 0)
                    {
                        _Source = HwndSource.FromHwnd(_Handle);
                        hook = WndProc;
                        // Attach to the source so that it hears about the messages.
                        _Source.AddHook(hook);
                    }
                }
                catch (Exception ex)
                {
                    ErrorReporting.HandleException(ex);
                }
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Unhooks itself from the HwndSource.
        /// </summary>
        public void Dispose()
        {
            if (_Source != null)
            {
                // Remove the hook that captures mouse-wheel events, but ignore any errors that might occur in doing so.
                try
                {
                    _Source.RemoveHook(hook);
                }
                catch (Exception) { }
                hook = null;
                _Source = null;
            }
        }
        #endregion

        #region Implementation
        // Windows constants may be found in winuser.h.
#pragma warning disable 1591
        private const int WM_MOUSEWHEEL = 0x020A;
#pragma warning restore 1591
        /// <summary>
        /// Hook procedure that responds to Windows messages.
        /// </summary>
        /// <param name="hwnd">The IntPtr window handle for the window to which this message was sent.</param>
        /// <param name="msg">The Int32 Windows message being sent.</param>
        /// <param name="wParam">The IntPtr value in wParam</param>
        /// <param name="lParam">The IntPtr value in lParam.</param>
        /// <param name="handle">The Boolean value in handled. Specifies whether a message was handled.</param>
        /// <returns>IntPtr.Zero, or the scene's result for mouse wheel messages.</returns>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handle)
        {
            if (sceneRef == null) return IntPtr.Zero;
            if (!sceneRef.IsAlive) return IntPtr.Zero;
            if (w == null) return IntPtr.Zero;
            if (msg == WM_MOUSEWHEEL)
            {
                Scene sc = sceneRef.Target as Scene;
                return sc == null || !sc.IsInitialized ? IntPtr.Zero : (sc.WndProc_OfContainingWindowProcessMouseWheelOfSceneIfRequired(w, hwnd, msg, wParam, lParam, ref handle));
            }
            else
                return IntPtr.Zero;
        }
        #endregion
    }
}
