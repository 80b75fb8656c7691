// Stand-in for the host program's DentalData.Jaw; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class Jaw : IJaw
    {
        public class SmileDesignSettings
        {
            public class MouthShadingSettings { }
        }
        public System.Collections.Generic.List<Tooth> Teeth { get; set; } = new System.Collections.Generic.List<Tooth>();
        public System.Collections.Generic.List<Tooth> SelectedTeeth { get { return Teeth.FindAll(t => t.Selected); } }
        public System.Collections.Generic.List<Tooth> UpperTeeth { get { return Teeth.FindAll(t => t.IsUpper); } }
        public System.Collections.Generic.List<Tooth> LowerTeeth { get { return Teeth.FindAll(t => t.IsLower); } }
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
        public System.Collections.Generic.List<ToothPart> AllParts { get { var parts = new System.Collections.Generic.List<ToothPart>(); foreach (var t in Teeth) foreach (var p in t.Parts) if (!parts.Contains(p)) parts.Add(p); return parts; } }
        public System.Collections.Generic.List<ToothPart> AllPartsOfType(ToothPartType type) { return AllParts.FindAll(p => p.PartType == type); }
        public event OnCheckSaveScenePossibilityEventHandler OnCheckSaveScenePossibility;
        public event System.EventHandler OnSaveSceneStart;
        public event System.EventHandler OnSaveSceneEnd;
    }
}
