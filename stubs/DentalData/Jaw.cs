// Stand-in for the host program's DentalData.Jaw; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class Jaw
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
            public System.Collections.Generic.Dictionary<string, System.Drawing.Color> colors { get; set; }
            public DentalBaseDotNet.Matrix4? Calibration { get; set; }
            public double? Shininess { get; set; }
            public bool? IsMouthShadingEnabled { get; set; }
            public bool? UseRenderEffectGingivaBackwardsCompatibleColors { get; set; }
            public MouthShadingSettings mouthShadingSettings { get; set; }
            public SmileDesignSettings CloneDeep()
            {
                var c = (SmileDesignSettings)MemberwiseClone();
                if (colors != null) c.colors = new System.Collections.Generic.Dictionary<string, System.Drawing.Color>(colors);
                if (mouthShadingSettings != null) c.mouthShadingSettings = mouthShadingSettings.Clone();
                return c;
            }
        }
        public Jaw() { }
        public Jaw(System.Windows.Threading.Dispatcher dispatcher) { Dispatcher = dispatcher; }
        public System.Windows.Threading.Dispatcher Dispatcher { get; } = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        public System.Collections.Generic.List<Tooth> Teeth { get; } = new System.Collections.Generic.List<Tooth>();
        public void AddTooth(Tooth tooth) { Teeth.Add(tooth); tooth.Jaw = this; }
        public Tooth GetOrCreateByNumber(int toothNumber) { var t = Teeth.Find(x => x.ToothNumber == toothNumber); if (t == null) { t = new Tooth(toothNumber); AddTooth(t); } return t; }
        public System.Collections.Generic.List<ToothPart> AllParts { get { var l = new System.Collections.Generic.List<ToothPart>(); foreach (var t in Teeth) foreach (var p in t.Parts) if (!l.Contains(p)) l.Add(p); return l; } }
        public System.Collections.Generic.List<ToothPartType> AllPartTypes { get { var l = new System.Collections.Generic.List<ToothPartType>(); foreach (var p in AllParts) if (!l.Contains(p.PartType)) l.Add(p.PartType); return l; } }
        public System.Collections.Generic.List<ToothPart> AllPartsOfType(ToothPartType type) { return AllParts.FindAll(p => p.PartType == type); }
        public System.Collections.Generic.List<ToothPart> AllPartsOfType(System.Collections.Generic.IEnumerable<ToothPartType> types) { var s = new System.Collections.Generic.List<ToothPartType>(types); return AllParts.FindAll(p => s.Contains(p.PartType)); }
        public System.Collections.Generic.List<ToothPart> AllPartsOfTypes(params ToothPartType[] types) { return AllPartsOfType(types); }
        public System.Collections.Generic.List<ToothPart> AllPartsOfTypes(System.Collections.Generic.IEnumerable<ToothPartType> types) { return AllPartsOfType(types); }
        public System.Collections.Generic.List<Tooth> AllTeethOfTypes(System.Collections.Generic.IEnumerable<ReconstructionType> types) { var s = new System.Collections.Generic.List<ReconstructionType>(types); return Teeth.FindAll(t => s.Contains(t.ReconstructionType)); }
        public string DebugInformationDeveloperTag { get; set; }
        public ModelBuilderSettings ModelBuilderSettings { get; set; }
        public bool ModelBuildingRequired { get; set; }
        public event ToothPartChangedEventHandler OnToothPartChanged;
        public event ToothPartChangedEventHandler OnToothPartChangedInAnyThread;
        public string ProjectDir { get; set; }
        public string ProjectFile { get; set; }
        public string ProjectName { get; set; }
        public bool SmileDesignWasStartedOnce { get; set; }
        public SmileDesignSettings smileDesignSettings { get; set; }
        public System.IDisposable ToothSelectionDisabledLock() { return new ToothSelectionDisabledLockToken(); }
        public class ToothSelectionDisabledLockToken : System.IDisposable { public void Dispose() { } }
        public DentalBaseDotNet.TreatmentPlanOptions TreatmentPlanOptions { get; set; }
        public Tooth this[int toothNumber] => Teeth.Find(t => t.ToothNumber == toothNumber);
    }
}
