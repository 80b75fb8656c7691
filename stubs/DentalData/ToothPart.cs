// Stand-in for the host program's DentalData.ToothPart; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ToothPart : DentalBaseDotNet.ViewerObject
    {
        public ToothPartType PartType { get; set; }
        public ToothList Teeth { get; set; } = new ToothList();
        public Tooth Tooth { get; set; }
        public Scene Scene { get; set; }
        public bool IsMeshObjectShared { get; set; }
        private readonly System.Collections.Generic.Dictionary<System.Type, int> _processorsUsed = new System.Collections.Generic.Dictionary<System.Type, int>();
        public int GetProcessorsUsedCount(System.Type processorType)
        {
            int n;
            return _processorsUsed.TryGetValue(processorType, out n) ? n : 0;
        }
        public void SetProcessorsUsed(System.Type processorType) { _processorsUsed[processorType] = GetProcessorsUsedCount(processorType) + 1; }
        public event System.EventHandler<EnumerableExtensions.OnToothPartChangedEventArgs> OnToothPartMeshModified;
        public void RaiseOnToothPartMeshModified(EnumerableExtensions.OnToothPartChangedEventArgs e) { OnToothPartMeshModified?.Invoke(this, e); }
        public void DiscardInvalidTrianglesAndVerticesFromMeshStructureAndAddErrorLog() { }
        public void InitMeshAcceleratorsForRays() { }
        // Per-part mesh data: what a caller stores is handed back.
        public System.Collections.Generic.Dictionary<string, object> MeshData { get; } = new System.Collections.Generic.Dictionary<string, object>();
        public DentalBaseDotNet.Matrix4? GetMeshData_Matrix4(string key)
        {
            object v;
            return MeshData.TryGetValue(key, out v) ? v as DentalBaseDotNet.Matrix4? : null;
        }
        public ToothPart() { }
        public ToothPart(Scene scene) { Scene = scene; }
        public Jaw Jaw { get; set; }
        public DentalData.LibraryPartInfoNS.LibraryPartInfo LibraryPartInfo { get; set; }
        public DentalBaseDotNet.Matrix4 CurrentJawTransformation { get; set; } = DentalBaseDotNet.Matrix4.Identity;
        public string FileName { get; set; }
        public DentalBaseDotNet.Vec3 AxisMesial { get; set; }
        public DentalBaseDotNet.Vec3 AxisOcclusal { get; set; }
        public JawSceneHistoryToken WasCreatedByEngineInformation { get; set; }
        public System.Collections.Generic.List<ToothPart> MergedPartSourceToothParts { get; set; }
        public void MergedPartSourceToothPartAdd(ToothPart part)
        {
            (MergedPartSourceToothParts ??= new System.Collections.Generic.List<ToothPart>()).Add(part);
        }
        public void MergedPartSourceToothPartClear() { MergedPartSourceToothParts = null; }
        /// <summary>How often each processor (by type name) was applied to the part.</summary>
        public System.Collections.Generic.Dictionary<string, int> ProcessorsUsed
        {
            get
            {
                var r = new System.Collections.Generic.Dictionary<string, int>();
                foreach (var e in _processorsUsed)
                    r[e.Key.FullName] = e.Value;
                return r;
            }
        }
        public void OverwriteProcessorUsed(System.Collections.Generic.Dictionary<string, int> processorsUsed)
        {
            _processorsUsed.Clear();
            foreach (var e in processorsUsed)
            {
                var t = System.Type.GetType(e.Key);
                if (t != null)
                    _processorsUsed[t] = e.Value;
            }
        }
    }
}
