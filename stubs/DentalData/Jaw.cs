// Stand-in for the host program's DentalData.Jaw; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    // A data holder: the teeth of a jaw (with their parts) and what is set on it.
    [System.Serializable]
    public class Jaw
    {
        public class SmileDesignSettings
        {
            public class MouthShadingSettings { }
        }
        public Jaw() { }
        private System.Collections.Generic.List<Tooth> _teeth = new System.Collections.Generic.List<Tooth>();
        public System.Collections.Generic.List<Tooth> Teeth => _teeth;
        // Every part of every tooth, each once, in the order of the teeth.
        public System.Collections.Generic.List<ToothPart> AllParts
        {
            get
            {
                var parts = new System.Collections.Generic.List<ToothPart>();
                foreach (var tooth in _teeth)
                {
                    foreach (var part in tooth.Parts)
                    {
                        if (!parts.Contains(part))
                        {
                            parts.Add(part);
                        }
                    }
                }
                return parts;
            }
        }
        public System.Collections.Generic.List<ToothPart> AllPartsOfTypes(ToothPartTypeCollection types)
        {
            return AllParts.FindAll(p => types.Contains(p.PartType));
        }
        public Tooth GetOrCreateByNumber(int toothNumber)
        {
            var tooth = _teeth.Find(t => t.ToothNumber == toothNumber);
            if (tooth == null)
            {
                tooth = new Tooth(toothNumber);
                tooth.Jaw = this;
                _teeth.Add(tooth);
            }
            return tooth;
        }
        public DentalBaseDotNet.Matrix4 TiltProjectMatrix { get; set; } = DentalBaseDotNet.Matrix4.Identity;
        public bool? ErrorReportingExceptionOccured { get; set; }
        public System.Collections.Generic.List<JawSceneHistoryToken> JawSceneHistoryTokens { get; set; } = new System.Collections.Generic.List<JawSceneHistoryToken>();
        public string LastSceneFileName { get; set; }
        public string LastSceneSavedFileName { get; set; }
        public System.DateTime LastSceneSaveDateTime { get; set; }
        public string ProjectFileOriginallyLoaded { get; set; }
        [System.NonSerialized]
        private System.Windows.Threading.Dispatcher _dispatcher;
        public System.Windows.Threading.Dispatcher Dispatcher { get { return _dispatcher; } set { _dispatcher = value; } }
        public void OnDeserializedSceneFile() { }
        [field: System.NonSerialized]
        public event System.EventHandler OnSaveSceneStart;
        [field: System.NonSerialized]
        public event System.EventHandler OnSaveSceneEnd;
        public void OnSaveSceneStartInvokeEventHandler(object sender, System.EventArgs e) { OnSaveSceneStart?.Invoke(sender, e); }
        public void OnSaveSceneEndInvokeEventHandler(object sender, System.EventArgs e) { OnSaveSceneEnd?.Invoke(sender, e); }
        [field: System.NonSerialized]
        public event ToothPartChangedEventHandler OnToothPartChangedInAnyThread;
        public bool? TiltProjectRequired { get; set; }
    }
}
