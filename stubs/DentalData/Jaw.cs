// Stand-in for the host program's DentalData.Jaw; it declares what DentalHelperLib uses of it.
using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;
namespace DentalData
{
    [System.Serializable]
    public class Jaw : IJaw
    {
        public class SmileDesignSettings
        {
            public class MouthShadingSettings
            {
                public DentalBaseDotNet.Matrix4 FromWorldToMouthSpace { get; set; } = DentalBaseDotNet.Matrix4.Identity;
                public double StartOffset { get; set; }
                public double FalloffDistance { get; set; }
                public double MaxDarkening { get; set; }
                public System.Drawing.Color AmbientColor { get; set; }
                public double? GingivaSpecular { get; set; }
                public MouthShadingSettings Clone() { return (MouthShadingSettings)MemberwiseClone(); }
            }
            public Dictionary<string, System.Drawing.Color> colors;
            public DentalBaseDotNet.Matrix4? Calibration { get; set; }
            public double? Shininess { get; set; }
            public bool? IsMouthShadingEnabled { get; set; }
            public bool? UseRenderEffectGingivaBackwardsCompatibleColors { get; set; }
            public MouthShadingSettings mouthShadingSettings { get; set; }
            public SmileDesignSettings CloneDeep()
            {
                var c = (SmileDesignSettings)MemberwiseClone();
                if (colors != null) c.colors = new Dictionary<string, System.Drawing.Color>(colors);
                if (mouthShadingSettings != null) c.mouthShadingSettings = mouthShadingSettings.Clone();
                return c;
            }
        }
        public System.Collections.Generic.List<Tooth> SelectedTeeth { get { return Teeth.FindAll(t => t.Selected); } }
        public System.Collections.Generic.List<Tooth> TeethOfSameJaw(bool upper) { return upper ? UpperTeeth : LowerTeeth; }
        public void SelectAllTeeth() { Teeth.ForEach(t => t.Selected = true); }
        public void UnselectAllTeeth() { Teeth.ForEach(t => t.Selected = false); }
        public DentalBaseDotNet.ObjectPartInfo SelectedTeethPartInfoLast { get; set; }
        public bool ToothSelectionDisabled { get; set; }
        [field: System.NonSerialized] public event System.EventHandler OnDisableToothSelectionChanged;
        public string ProjectName { get; set; }
        public Scene SceneOfFirstPart { get; set; }
        public bool NeedSaveScene { get; set; }
        public string LastSceneOpenedWizardProcessorTypeWhenSceneFileWasSaved { get; set; }
        public System.Collections.Generic.List<DicomScan> DicomScansNotPopulatedYet { get; set; } = new System.Collections.Generic.List<DicomScan>();
        public bool ThreadLockJawEnable() { return true; }
        public void ThreadLockJawDisable() { }
        // Not saved with the scene: the scene file sets it again after loading.
        [field: System.NonSerialized]
        public System.Windows.Threading.Dispatcher Dispatcher { get; set; } = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        public System.IDisposable ToothSelectionDisabledLock() { return new DentalConfig.DisposableAction(() => { }, "ToothSelectionDisabledLock"); }
        [field: System.NonSerialized] public event OnCheckSaveScenePossibilityEventHandler OnCheckSaveScenePossibility;

        public string DesignGUID { get; set; }

        public DentalConfig.ScreenshotsSettings ScreenshotsData { get; set; }

        public System.Collections.Generic.List<DicomScan> DicomHeadScans { get; set; } = new System.Collections.Generic.List<DicomScan>();


        /// <summary>The jaw's tooth parts; a caller puts them here.</summary>
        public System.Collections.Generic.List<ToothPart> AllParts { get; set; } = new System.Collections.Generic.List<ToothPart>();

        public System.Collections.Generic.List<ToothPart> AllPartsOfType(ToothPartType type)
        {
            return AllParts.FindAll(p => p.PartType == type);
        }

        [field: System.NonSerialized] public event System.EventHandler OnSaveSceneStart;

        [field: System.NonSerialized] public event System.EventHandler OnSaveSceneEnd;

        public void OnSaveSceneStartInvokeEventHandler(object sender, System.EventArgs e)
        {
            OnSaveSceneStart?.Invoke(sender, e);
        }

        public void OnSaveSceneEndInvokeEventHandler(object sender, System.EventArgs e)
        {
            OnSaveSceneEnd?.Invoke(sender, e);
        }

        // Text files that are stored with the scene for debugging.
        [System.Serializable]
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


        public string PatientName { get; set; }

        public string PatientNameForDisplay { get; set; }

        public string PracticeName { get; set; }
        public string ProjectFile { get; set; }

        public System.DateTime? LastModificationTimeProject { get; set; }

        public string Notes { get; set; }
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
        // The jaw half last set as antagonist; null until set.
        public JawType? AntagonistJawType { get; private set; }
        public void SetJawAsAntagonist(JawType jawType) { AntagonistJawType = jawType; }
        public Tooth GetOrCreateByNumber(int toothNumber) { var t = Teeth.Find(x => x.ToothNumber == toothNumber); if (t == null) { t = new Tooth(toothNumber); AddTooth(t); } return t; }
        public bool? IsProjectFileLoaded { get; set; }

        public List<ToothPart> AllPartsOfType(ToothPartTypeCollection types) => AllParts.FindAll(p => types.Contains(p.PartType));
        public List<ToothPart> AllPartsOfTypes(ToothPartTypeCollection types) => AllPartsOfTypes((IEnumerable<ToothPartType>)types);
        public List<ToothPart> AllPartsOfTypes(ToothPartTypeCollection types, bool upperJaw) => AllPartsOfType(types).FindAll(p => upperJaw ? p.IsUpper == true : p.IsLower == true);
        public List<ToothPart> AllPartsOfType(ToothPartType type, bool upperJaw) => AllPartsOfType(type).FindAll(p => upperJaw ? p.IsUpper == true : p.IsLower == true);
        public ToothList Teeth { get; set; } = new ToothList();
        public ToothList UpperTeeth => new ToothList(Teeth.FindAll(t => t.IsUpper == true));
        public ToothList LowerTeeth => new ToothList(Teeth.FindAll(t => t.IsUpper == false));
        public ToothList TeethOfSameJaw(bool? lower)
        {
            return lower == null ? new ToothList(Teeth) : (lower == true ? LowerTeeth : UpperTeeth);
        }
        public DentalBaseDotNet.TreatmentPlanOptions TreatmentPlanOptions { get; set; }
        public DentalBaseDotNet.Matrix4 CurrentJawTransformationUpperJaw { get; set; } = DentalBaseDotNet.Matrix4.Identity;
        public DentalBaseDotNet.Matrix4 CurrentJawTransformationLowerJaw { get; set; } = DentalBaseDotNet.Matrix4.Identity;
        public bool CurrentJawTransformationUpperJawActive { get; set; }
        public bool CurrentJawTransformationLowerJawActive { get; set; }
        [field: System.NonSerialized] public event ToothChangedEventHandler OnToothChanged;
        [field: System.NonSerialized] public event ToothPartChangedEventHandler OnToothPartChanged;
        [field: System.NonSerialized] public event ArticulatorChangedEventHandler OnArticulatorResultChanged;
        [field: System.NonSerialized] public event TreatmentPlanOptionsChangedEventHandler OnTreatmentPlanOptionsChanged;
        // Engine value: neutral.
        public DentalBaseDotNet.Vec3 GetDefaultScanDataOrientationAxisForLowerJaw()
        {
            return DentalBaseDotNet.Vec3.Zero;
        }
        public Config.AntagonistType AntagonistType { get; set; }
        public Jaw(System.Windows.Threading.Dispatcher dispatcher) { Dispatcher = dispatcher; }
        public System.Collections.Generic.List<ToothPartType> AllPartTypes { get { var l = new System.Collections.Generic.List<ToothPartType>(); foreach (var p in AllParts) if (!l.Contains(p.PartType)) l.Add(p.PartType); return l; } }
        public System.Collections.Generic.List<Tooth> AllTeethOfTypes(System.Collections.Generic.IEnumerable<ReconstructionType> types) { var s = new System.Collections.Generic.List<ReconstructionType>(types); return Teeth.FindAll(t => s.Contains(t.ReconstructionType)); }
        public string DebugInformationDeveloperTag { get; set; }
        public ModelBuilderSettings ModelBuilderSettings { get; set; }
        public bool ModelBuildingRequired { get; set; }
        [field: System.NonSerialized] public event ToothPartChangedEventHandler OnToothPartChangedInAnyThread;
        public class ToothSelectionDisabledLockToken : System.IDisposable { public void Dispose() { } }
        public Tooth this[int toothNumber] => Teeth.Find(t => t.ToothNumber == toothNumber);
        public List<ToothPart> AllPartsOfTypes(params ToothPartType[] types) => AllPartsOfTypes((IEnumerable<ToothPartType>)types);
        public bool DistanceToAntagonistOpenedAutomatically { get; set; }
        public bool DistanceToAntagonistOpenedInCurrentSoftwareExecution { get; set; }
        public bool? TiltProjectRequired { get; set; }
        public bool? ErrorReportingExceptionOccured { get; set; }
        public List<JawSceneHistoryToken> JawSceneHistoryTokens { get; set; } = new List<JawSceneHistoryToken>();
        public string LastSceneFileName { get; set; }
        public string LastSceneSavedFileName { get; set; }
        public System.DateTime LastSceneSaveDateTime { get; set; }
        public string ProjectFileOriginallyLoaded { get; set; }
        public void OnDeserializedSceneFile() { }
        public DicomDataSettings DicomDataSettings { get; set; } = new DicomDataSettings();
        public System.DateTime? PatientDateOfBirth { get; set; }
        public List<ToothPart> AllPartsOfType(ToothPartTypeCollection types, bool upperJaw) => AllPartsOfTypes(types, upperJaw);
        // Asks every handler of OnCheckSaveScenePossibility; a handler that sets a reason forbids saving.
        public bool CheckSaveScenePossibility(out string reason, bool preliminaryCheckWithoutRealAction) { string r = null; if (OnCheckSaveScenePossibility != null) foreach (OnCheckSaveScenePossibilityEventHandler h in OnCheckSaveScenePossibility.GetInvocationList()) { h(this, ref r, preliminaryCheckWithoutRealAction); if (!string.IsNullOrEmpty(r)) break; } reason = r; return string.IsNullOrEmpty(r); }
    }
}
