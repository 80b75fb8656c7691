/*
 * Carries a new view arrangement and focused view type to event handlers, as read-only fields set
 * only by the constructor.
 */
namespace DentalHelperLib {

    public class ArrangementOrFocusChangedEventArgs : System.EventArgs {

        public readonly ImplantPlanningViewArrangement NewArrangement;
        public readonly ImplantPlanningViewType NewFocusedType;

        /// <summary>
        /// Both values are stored as given, without checks.
        /// </summary>
        public ArrangementOrFocusChangedEventArgs(ImplantPlanningViewArrangement newArrangement, ImplantPlanningViewType newFocusedType) {
            this.NewArrangement = newArrangement;
            this.NewFocusedType = newFocusedType;
        }

    }

}
