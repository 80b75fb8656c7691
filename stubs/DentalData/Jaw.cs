// Stand-in for the host program's DentalData.Jaw; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class Jaw
    {
        public class SmileDesignSettings
        {
            public class MouthShadingSettings { }
        }

        public string DesignGUID { get; set; }

        public DentalConfig.ScreenshotsSettings ScreenshotsData { get; set; }

        public System.Collections.Generic.List<DicomObject> DicomHeadScans { get; set; } = new System.Collections.Generic.List<DicomObject>();

        /// <summary>The jaw's tooth parts; a caller puts them here.</summary>
        public System.Collections.Generic.List<ToothPart> AllParts { get; set; } = new System.Collections.Generic.List<ToothPart>();

        public System.Collections.Generic.List<ToothPart> AllPartsOfType(ToothPartType type)
        {
            return AllParts.FindAll(p => p.PartType == type);
        }

        public event System.EventHandler OnSaveSceneStart;

        public event System.EventHandler OnSaveSceneEnd;

        public void OnSaveSceneStartInvokeEventHandler(object sender, System.EventArgs e)
        {
            OnSaveSceneStart?.Invoke(sender, e);
        }

        public void OnSaveSceneEndInvokeEventHandler(object sender, System.EventArgs e)
        {
            OnSaveSceneEnd?.Invoke(sender, e);
        }

        public string PatientName { get; set; }

        public string PatientNameForDisplay { get; set; }

        public string PracticeName { get; set; }

        public string ProjectName { get; set; }

        public string ProjectDir { get; set; }

        public string ProjectFile { get; set; }

        public System.DateTime? LastModificationTimeProject { get; set; }

        public System.Collections.Generic.List<Tooth> Teeth { get; set; } = new System.Collections.Generic.List<Tooth>();

        public string Notes { get; set; }

        public DentalConfig.ImplantPlanningData ImplantPlanningData { get; set; }
    }
}
