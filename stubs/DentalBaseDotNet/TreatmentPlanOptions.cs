// Stand-in for the host program's DentalBaseDotNet.TreatmentPlanOptions; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    /// <summary>
    /// Plain options; each flag is a nullable bool that stays null until set.
    /// </summary>
    public class TreatmentPlanOptions
    {
        public System.Collections.Generic.ICollection<int> ToothNumbersExcluded { get; set; }
        public bool? InteractiveSessionIncludeOrthoPlans { get; set; }
        public bool? InteractiveSessionIncludeInitialSituation { get; set; }
        public bool? InteractiveSessionIncludeRestorations { get; set; }
        public bool? InteractiveSessionIncludeVeneer { get; set; }
        public bool? InteractiveSessionIncludeCrown { get; set; }
        public bool? InteractiveSessionIncludeToothMassLossRelated { get; set; }
    }
}
