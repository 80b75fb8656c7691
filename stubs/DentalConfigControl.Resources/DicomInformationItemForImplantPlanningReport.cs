// Stand-in for the host program's DentalConfigControl.Resources.DicomInformationItemForImplantPlanningReport; it declares what DentalHelperLib uses of it.
namespace DentalConfigControl.Resources
{
    public class DicomInformationItemForImplantPlanningReport
    {
        public DicomInformationItemForImplantPlanningReport(string label, string valueOfPatientScan, string valueOfStaticJawProsthesisScan, string valueOfMovingJawProsthesisScan)
        {
            Label = label;
            ValueOfPatientScan = valueOfPatientScan;
            ValueOfStaticJawProsthesisScan = valueOfStaticJawProsthesisScan;
            ValueOfMovingJawProsthesisScan = valueOfMovingJawProsthesisScan;
        }

        public string Label { get; }

        public string ValueOfPatientScan { get; }

        public string ValueOfStaticJawProsthesisScan { get; }

        public string ValueOfMovingJawProsthesisScan { get; }
    }
}
