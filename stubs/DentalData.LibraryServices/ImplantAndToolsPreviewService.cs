// Stand-in for the host program's DentalData.LibraryServices.ImplantAndToolsPreviewService; it declares what DentalHelperLib uses of it.
namespace DentalData.LibraryServices
{
    public class ImplantAndToolsPreviewService
    {
        public DentalData.SurgicalGuide.SurgicalGuideConfiguration GuideComponents { get; set; }
        public ImplantConfig Implant { get; set; }
        public bool DefaultToFirstDrillIfUniversalSleeve { get; set; }
        public bool CopyImplantInsteadOfReloading { get; set; }
        public DentalBaseDotNet.Vec3 TargetAxisForHandle { get; set; }
        public class PreviewResult { public bool Success { get; set; } public string ErrorMessage { get; set; } public string GetErrorMessage() => ErrorMessage; }
        public PreviewResult GeneratePreview(Scene scene, Tooth tooth) { return new PreviewResult { Success = false, ErrorMessage = "No preview generation in this build." }; }
        public bool ShowImplant { get; set; }
        public DentalConfig.Utils.OpResult GeneratePreview(Scene scene, Tooth tooth, bool option) { var result = new DentalConfig.Utils.OpResult(); result.Errors.Add(new System.Exception("No preview generation in this build.")); return result; }
    }
}
