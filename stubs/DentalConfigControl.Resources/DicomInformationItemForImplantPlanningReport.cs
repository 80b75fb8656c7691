// Stand-in for the host program's DentalConfigControl.Resources.DicomInformationItemForImplantPlanningReport; it declares what DentalHelperLib uses of it.
namespace DentalConfigControl.Resources
{
    public class DicomInformationItemForImplantPlanningReport
    {
    }
}
