using System.Linq;
using DentalHelperLib.ImplantPlanning;

namespace DentalHelperLib
{
    /// <summary>
    /// The jaw ridge spline controller of the planning views and the view updates that go with it.
    /// </summary>
    public static partial class ImplantPlanningHelper
    {
        private static class JawRidgeState
        {
            internal static ImplantJawRidgeSplineCurveController Controller;
        }

        /// <summary>
        /// The controller of the jaw ridge spline, bound to the Top view; null while there is none.
        /// </summary>
        public static ImplantJawRidgeSplineCurveController ImplantJawRidgeSplineCurveController
        {
            get { return JawRidgeState.Controller; }
            set { JawRidgeState.Controller = value; }
        }

        /// <summary>
        /// Creates the controller on the opened Top view when there is none yet.
        /// </summary>
        public static void InitImplantJawRidgeSplineCurveControllerIfRequired()
        {
            if (ImplantJawRidgeSplineCurveController != null || Jaw == null)
                return;
            ImplantPlanningView top = OpenedImplantPlanningViews.FirstOrDefault(ipv => ipv.ImplantPlanningViewType == ImplantPlanningViewType.Top);
            if (top == null)
                return;
            ImplantJawRidgeSplineCurveController = new ImplantJawRidgeSplineCurveController(top.ScenePrimary, Jaw, top);
        }

        /// <summary>
        /// Redraws the implant directions in every opened view.
        /// </summary>
        public static void UpdateImplantDirectionObjectsInAllSecondaryViews()
        {
            OpenedImplantPlanningViews.ForEach(ipv => ipv.UpdateImplantDirections());
        }
    }
}
