// Stand-in for the host program's DentalData.Jaw; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class Jaw : IJaw
    {
        public class SmileDesignSettings
        {
            public class MouthShadingSettings { }
        }
        public System.Collections.Generic.List<ToothPart> AllParts { get; set; } = new System.Collections.Generic.List<ToothPart>();
        public System.Collections.Generic.List<Tooth> Teeth { get; set; } = new System.Collections.Generic.List<Tooth>();
        public DentalBaseDotNet.TreatmentPlanOptions TreatmentPlanOptions { get; set; }
        public bool DistanceToAntagonistOpenedAutomatically { get; set; }
        public bool DistanceToAntagonistOpenedInCurrentSoftwareExecution { get; set; }
        public bool? HasImportedImplantPlanningInformationWithPreciseRegistration { get; set; }
        public System.Windows.Threading.Dispatcher Dispatcher { get; set; }
        public System.Collections.Generic.List<DicomScan> DicomHeadScans { get; set; } = new System.Collections.Generic.List<DicomScan>();
        public bool NeedSaveScene { get; set; }
        public DentalBaseDotNet.Matrix4 TiltProjectMatrix { get; set; } = DentalBaseDotNet.Matrix4.Identity;
        public Scene SceneOfFirstPart { get; set; }
        public event System.EventHandler<ChangedEventArgs> OnToothPartChangedInAnyThread;
        public System.Collections.Generic.List<DicomScan> DicomScansNotPopulatedYet { get; set; } = new System.Collections.Generic.List<DicomScan>();
    }
}
