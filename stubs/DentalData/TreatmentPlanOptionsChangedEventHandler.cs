// Stand-in for the host program's DentalData.TreatmentPlanOptionsChangedEventHandler; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public delegate void TreatmentPlanOptionsChangedEventHandler(object sender, Jaw jawIfKnow, DentalBaseDotNet.TreatmentPlanOptions treatmentPlanOptions, System.EventArgs args);
}
