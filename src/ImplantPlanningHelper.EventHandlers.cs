/*
 * Declares the delegate signatures for implant planning notifications: opening, closing and
 * initializing the planning view, its setting changes, template resets, sleeve, implant type and
 * planning condition changes, ruler point invalidation, and changes of focus or arrangement. Some
 * carry a sender and event data, while others take no arguments at all.
 */
using DentalBaseDotNet;
using DentalData;
using DentalData.ImplantPlanning;

namespace DentalHelperLib
{
	public static partial class ImplantPlanningHelper
    {
        public delegate void OnOpenImplantPlanningViewEventHandler(object sender, ImplantPlanningEventArgs e);
        public delegate void OnCloseImplantPlanningViewEventHandler(object sender, ImplantPlanningEventArgs e);
        public delegate void OnImplantPlanningViewInitializedEventHandler();
        public delegate void OnImplantPlanningViewSettingChangedEventHandler();
        public delegate void OnTemplateResetEventHandler(object sender, bool reapplyTrueResetFalse, bool upper);
        public delegate void OnSleeveConditionsChangedEventHandler();
        /// <summary>
        /// Handlers get the sender together with the tooth that the type change concerns.
        /// </summary>
        public delegate void OnImplantTypeChangedEventHandler(object sender, Tooth t);
        public delegate void OnActionInvalidatedSpaceRulerPointsEventHandler();
        public delegate void OnImplantPlanningConditionsChangedEventHandler(object sender);
        public delegate void OnFocusedImplantChangedEventHandler();
        public delegate void OnArrangementOrFocusChangedEventHandler(object sender, ArrangementOrFocusChangedEventArgs e);
    }


}
