// Stand-in for the host program's DentalData.Jaw; it declares what DentalHelperLib uses of it.
using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;
namespace DentalData
{
    public class Jaw : IJaw
    {
        public class SmileDesignSettings
        {
            public class MouthShadingSettings { }
            public Dictionary<string, System.Drawing.Color> colors;
        }
        public System.Collections.Generic.List<Tooth> Teeth { get; set; } = new System.Collections.Generic.List<Tooth>();
        public System.Collections.Generic.List<Tooth> SelectedTeeth { get { return Teeth.FindAll(t => t.Selected); } }
        public System.Collections.Generic.List<Tooth> UpperTeeth { get { return Teeth.FindAll(t => t.IsUpper == true); } }
        public System.Collections.Generic.List<Tooth> LowerTeeth { get { return Teeth.FindAll(t => t.IsLower == true); } }
        public System.Collections.Generic.List<Tooth> TeethOfSameJaw(bool upper) { return upper ? UpperTeeth : LowerTeeth; }
        public void SelectAllTeeth() { Teeth.ForEach(t => t.Selected = true); }
        public void UnselectAllTeeth() { Teeth.ForEach(t => t.Selected = false); }
        public DentalBaseDotNet.ObjectPartInfo SelectedTeethPartInfoLast { get; set; }
        public bool ToothSelectionDisabled { get; set; }
        public event System.EventHandler OnDisableToothSelectionChanged;
        public string ProjectName { get; set; }
        public Scene SceneOfFirstPart { get; set; }
        public bool NeedSaveScene { get; set; }
        public string LastSceneOpenedWizardProcessorTypeWhenSceneFileWasSaved { get; set; }
        public System.Collections.Generic.List<DicomScan> DicomScansNotPopulatedYet { get; set; } = new System.Collections.Generic.List<DicomScan>();
        public bool ThreadLockJawEnable() { return true; }
        public void ThreadLockJawDisable() { }
        public System.Windows.Threading.Dispatcher Dispatcher { get; set; }
        public System.IDisposable ToothSelectionDisabledLock() { return new DentalConfig.DisposableAction(() => { }, "ToothSelectionDisabledLock"); }
        public event OnCheckSaveScenePossibilityEventHandler OnCheckSaveScenePossibility;

        public string DesignGUID { get; set; }

        public DentalConfig.ScreenshotsSettings ScreenshotsData { get; set; }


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

        // Text files that are stored with the scene for debugging.
        public class SceneFileDebugInformationStore
        {
            public List<string> TextFiles { get; } = new List<string>();
            public void AddTextFile(string fileName) { TextFiles.Add(fileName); }
        }
        public List<ToothPart> AllPartsOfTypes(IEnumerable<ToothPartType> types) => AllParts.Where(p => types.Contains(p.PartType)).ToList();
        public List<ToothPart> GetAllPartsByTypeOrderedByTypeList(params ToothPartType[] types) => types.SelectMany(t => AllPartsOfType(t)).ToList();
        public string ProjectDir { get; set; }
        public string ConstructionInfoFile { get; set; }
        public string ModelInfoFile { get; set; }
        public string ScanInfoFile { get; set; }
        public Vec3? AxisNasal { get; set; }
        public bool AxisNasalIsDefinedExplictely { get; set; }
        public bool HasArticulatorDataAlignmentAssumed { get; set; }
        public bool? SmileDesignWasStartedOnce { get; set; }
        public SmileDesignSettings smileDesignSettings { get; set; }
        public SceneFileDebugInformationStore SceneFileDebugInformation { get; } = new SceneFileDebugInformationStore();
        public DicomInfo DicomInfo { get; set; }
        public DentalConfig.ImplantPlanningData ImplantPlanningData { get; set; }
        public bool? OverdentureWorkflowTriggeredByUser { get; set; }
        public List<ToothPart> AllPartsOfType(IEnumerable<ToothPartType> types) => AllPartsOfTypes(types);
        public void AddTooth(Tooth tooth) { Teeth.Add(tooth); tooth.Jaw = this; }
        public void RemoveTooth(Tooth tooth) { Teeth.Remove(tooth); }
        public List<Tooth> RemovedToothStorage { get; } = new List<Tooth>();
        public void RemovedToothStorageAdd(Tooth tooth, bool keepParts) { RemovedToothStorage.Add(tooth); }
        public bool? HasImportedImplantPlanningInformationWithPreciseRegistration { get; set; }
        public bool? HasImportedImplantPlanningInformationWithPreciseRegistrationInScanCoordinates { get; set; }
        public object ImportedImplantPlanningInformationObject { get; set; }
        public List<DentalConfig.DentalMarkupObject> MarkupObjects { get; set; } = new List<DentalConfig.DentalMarkupObject>();
        public Dictionary<ToothPartType, List<Tooth>> MissingMeshsUpperjaw { get; set; } = new Dictionary<ToothPartType, List<Tooth>>();
        public Dictionary<ToothPartType, List<Tooth>> MissingMeshsLowerjaw { get; set; } = new Dictionary<ToothPartType, List<Tooth>>();
        public void RemoveMissingMesh(ToothPart part) { foreach (var tooth in part.Teeth) RemoveMissingMesh(part.PartType, tooth); }
        public void RemoveMissingMesh(ToothPartType type, Tooth tooth) { if (MissingMeshsUpperjaw.TryGetValue(type, out var upper)) upper.Remove(tooth); if (MissingMeshsLowerjaw.TryGetValue(type, out var lower)) lower.Remove(tooth); }
        public SurgicalGuideData SurgicalGuideData { get; set; }
        public DentalBaseDotNet.Matrix4 TiltProjectMatrix { get; set; } = DentalBaseDotNet.Matrix4.Identity;
        public Jaw(Scene scene) { }
        public Jaw() { }
        public void SetJawAsAntagonist(JawType jawType) { }
        public Tooth GetOrCreateByNumber(int toothNumber) { var tooth = Teeth.Find(t => t.ToothNumber == toothNumber); if (tooth == null) AddTooth(tooth = new Tooth(toothNumber)); return tooth; }
        public bool? IsProjectFileLoaded { get; set; }

        public System.Collections.Generic.List<DicomScan> DicomHeadScans { get; set; } = new System.Collections.Generic.List<DicomScan>();

        public List<ToothPart> AllPartsOfType(ToothPartTypeCollection types) => AllParts.FindAll(p => types.Contains(p.PartType));
        public List<ToothPart> AllPartsOfTypes(ToothPartTypeCollection types) => AllPartsOfType(types);
        public List<ToothPart> AllPartsOfTypes(ToothPartTypeCollection types, bool upperJaw) => AllPartsOfType(types).FindAll(p => upperJaw ? p.IsUpper == true : p.IsLower == true);
        public List<ToothPart> AllPartsOfType(ToothPartType type, bool upperJaw) => AllPartsOfType(type).FindAll(p => upperJaw ? p.IsUpper == true : p.IsLower == true);
        public event ToothPartChangedEventHandler OnToothPartChanged;
        public DicomDataSettings DicomDataSettings { get; set; } = new DicomDataSettings();


        public string PatientName { get; set; }

        public string PatientNameForDisplay { get; set; }

        public string PracticeName { get; set; }

        public string ProjectFile { get; set; }

        public System.DateTime? LastModificationTimeProject { get; set; }

        public string Notes { get; set; }
    }
}
