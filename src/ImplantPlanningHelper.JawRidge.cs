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
        /// Creates and initializes the controller on the opened Top view when there is none yet and
        /// the jaw ridge may be modified. While AllowJawRidgeModification is null, it is decided
        /// here: the ridge may be modified when the jaw has planning data whose ridge curve is not
        /// marked to be generated again in the jaw ridge definition step.
        /// The views are walked without lambdas: a lambda of the WPF view type would put a field
        /// of that type into the class's shared lambda cache, which Mono cannot load.
        /// </summary>
        public static void InitImplantJawRidgeSplineCurveControllerIfRequired()
        {
            if (AllowJawRidgeModification == null)
                AllowJawRidgeModification = Jaw?.ImplantPlanningData != null && !Jaw.ImplantPlanningData.JawRidgeSplineCurveWasDeletedAndMustBeGeneratedInJawRidgeDefinitionProcessorAgain;
            if (AllowJawRidgeModification != true || ImplantJawRidgeSplineCurveController != null || Jaw == null)
                return;
            foreach (ImplantPlanningView top in OpenedImplantPlanningViews)
            {
                if (top.ImplantPlanningViewType != ImplantPlanningViewType.Top)
                    continue;
                ImplantJawRidgeSplineCurveController = new ImplantJawRidgeSplineCurveController(top.ScenePrimary, Jaw, top);
                ImplantJawRidgeSplineCurveController.InitializeSplineCurve();
                return;
            }
        }

        /// <summary>
        /// Redraws the implant directions in every opened view.
        /// </summary>
        public static void UpdateImplantDirectionObjectsInAllSecondaryViews()
        {
            foreach (ImplantPlanningView ipv in OpenedImplantPlanningViews)
                ipv.UpdateImplantDirections();
        }
    }
}
