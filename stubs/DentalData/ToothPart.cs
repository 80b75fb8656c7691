// Stand-in for the host program's DentalData.ToothPart; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ToothPart : DentalBaseDotNet.ViewerObject
    {
        public Jaw Jaw { get; set; }
        public bool? IsUpper { get; set; }
        public bool? IsLower { get; set; }
        public DentalData.Scene Scene { get; set; }
        public DentalBaseDotNet.Matrix4 CurrentJawTransformation { get; set; } = DentalBaseDotNet.Matrix4.Identity;
        public bool DeformableModeActive { get; set; }
        public bool FreeformingAllowed { get; set; }
        public bool TeethExistUnsynchronizedCheck => Teeth.Count > 0;
        public ViewerObjectChangeNumbers ViewerObjectChangeNumbers { get; set; } = new ViewerObjectChangeNumbers();
        public static System.Collections.Generic.List<ToothPartType> SelfIntersectingToothParts { get; set; } = new System.Collections.Generic.List<ToothPartType>();
        public static System.Collections.Generic.List<ToothPartType> FullJawCapPartTypes { get; set; } = new System.Collections.Generic.List<ToothPartType>();
        public ToothPart ToothSharedWith(ToothPart other)
        {
            return other != null && System.Linq.Enumerable.Any(Teeth, other.Teeth.Contains) ? other : null;
        }
        private readonly System.Collections.Generic.List<DentalConfig.OnMeshChangedEvent> _meshChangedHandlers = new System.Collections.Generic.List<DentalConfig.OnMeshChangedEvent>();
        public void OnMeshChangedAddEventHandlerIfNotExists(DentalConfig.OnMeshChangedEvent handler)
        {
            if (_meshChangedHandlers.Contains(handler))
            {
                return;
            }
            _meshChangedHandlers.Add(handler);
            OnMeshChanged += handler;
        }
        // Engine work (mesh data, bounding box): neutral results.
        public DentalBaseDotNet.ABox3 BoundingBox => DentalBaseDotNet.ABox3.EmptyBox;
        public DentalBaseDotNet.Vec3 GetCenter()
        {
            return Location;
        }
        public System.Collections.Generic.Dictionary<ToothPartType, System.WeakReference> MergedPartSourceToothPartsGetByType(System.Collections.Generic.IEnumerable<ToothPartType> types, bool recursive = false)
        {
            return new System.Collections.Generic.Dictionary<ToothPartType, System.WeakReference>();
        }
        public bool GetProcessorsUsed(string processorName)
        {
            return false;
        }
        public DentalBaseDotNet.ViewerObject ExtractMeshPart(DentalBaseDotNet.FeatureLabel include, DentalBaseDotNet.FeatureLabel exclude)
        {
            return null;
        }
        public void SetMeshFrom(ToothPart other, bool copyMatrix, bool raiseEvents)
        {
        }
        public void InitMeshAcceleratorsIfNotPerformanceCritical(bool forRays = false, bool forPointSearch = false)
        {
        }
        public void InitMeshAcceleratorsForPointSearch()
        {
        }
        public ToothPart()
        {
        }
        public ToothPart(ToothPartType partType, Scene scene) : base(scene)
        {
            PartType = partType;
            Scene = scene;
        }
        public System.Collections.Generic.List<Tooth> Teeth { get; set; } = new System.Collections.Generic.List<Tooth>();
        public ToothPartType PartType { get; set; }

        public DentalBaseDotNet.Vec3 AxisOcclusal { get; set; }

        public DentalBaseDotNet.Vec3 AxisMesial { get; set; }

        public DentalBaseDotNet.OBox3 BoundingBoxO { get; set; }

        public Tooth Tooth { get; set; }
        public bool? IsUnregistered { get; set; }
        public bool UseVertexColoring { get; set; }
        private readonly System.Collections.Generic.Dictionary<string, object> _meshData = new System.Collections.Generic.Dictionary<string, object>();
        public int? GetMeshData_Int(string key) { object value; return _meshData.TryGetValue(key, out value) ? (int?)value : null; }
        public void SetMeshData_Int(string key, int value) { _meshData[key] = value; }
        public System.Collections.Generic.List<int> GetMeshData_IntArray(string key) { object value; return _meshData.TryGetValue(key, out value) ? new System.Collections.Generic.List<int>((System.Collections.Generic.List<int>)value) : null; }
        public void SetMeshData_IntArray(string key, System.Collections.Generic.IEnumerable<int> value) { _meshData[key] = new System.Collections.Generic.List<int>(value); }
        public string SaveFileName { get; set; }
    }
}
