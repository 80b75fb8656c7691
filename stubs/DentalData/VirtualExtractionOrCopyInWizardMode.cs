// Stand-in for the host program's DentalData.VirtualExtractionOrCopyInWizardMode; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public enum VirtualExtractionOrCopyInWizardMode
    {
        CopyLargerToothForMolar_Dangerous,
        CopyLargerToothForMolar_Safe,
        CopySmallerToothForMolar_Dangerous,
        CopySmallerToothForMolar_Safe,
        CreateOwnAbutment,
        ImplantSet,
        ImplantSetWithRectangleTreatedOnly,
        NA,
        ToothSetWithAttachments,
        ToothSetWithAttachmentsAndImplants
    }
}
