/*
 * Mutable event data holding an optional planning view and a Closing flag.
 */
namespace DentalHelperLib {

    public class ImplantPlanningEventArgs : System.EventArgs {

        public ImplantPlanningView? ipv;
        public bool Closing;

    }

}
