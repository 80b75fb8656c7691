// Stand-in for the host program's DentalConfig.ImplantPlanningOutputDataManager; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class ImplantPlanningOutputDataManager
    {
        public static ImplantPlanningOutputDataManager Instance(DentalData.Jaw jaw) { return new ImplantPlanningOutputDataManager { ProjectDirUNC = jaw?.ProjectDir }; }
        public string ProjectDirUNC { get; set; }
        public bool ProjectDirectoryContainsPlanningFiles { get; set; }
        public bool? AskToDeletePlanningRelatedOutputFilesFromProjectDir(bool userMayKeepFiles) { return false; }
        public void DeletePlanningRelatedOutputFilesFromProjectDir() { }
    }
}
