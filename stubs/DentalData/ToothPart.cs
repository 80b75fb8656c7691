// Stand-in for the host program's DentalData.ToothPart; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ToothPart : DentalBaseDotNet.ViewerObject
    {
        public System.Collections.Generic.List<Tooth> Teeth { get; set; } = new System.Collections.Generic.List<Tooth>();
        public ToothPartType PartType { get; set; }
        public bool? IsUnregistered { get; set; }
        public bool IsUpper { get; set; }
        public bool IsLower { get; set; }
        public Jaw Jaw { get; set; }
        public bool UseVertexColoring { get; set; }
        private readonly System.Collections.Generic.Dictionary<string, object> _meshData = new System.Collections.Generic.Dictionary<string, object>();
        public int? GetMeshData_Int(string key) { object value; return _meshData.TryGetValue(key, out value) ? (int?)value : null; }
        public void SetMeshData_Int(string key, int value) { _meshData[key] = value; }
        public System.Collections.Generic.List<int> GetMeshData_IntArray(string key) { object value; return _meshData.TryGetValue(key, out value) ? new System.Collections.Generic.List<int>((System.Collections.Generic.List<int>)value) : null; }
        public void SetMeshData_IntArray(string key, System.Collections.Generic.IEnumerable<int> value) { _meshData[key] = new System.Collections.Generic.List<int>(value); }
        public string SaveFileName { get; set; }

        public bool Visible { get; set; }

        public DentalBaseDotNet.Vec3 Location { get; set; }

        public DentalBaseDotNet.Vec3 AxisOcclusal { get; set; }

        public DentalBaseDotNet.Vec3 AxisMesial { get; set; }

        public DentalBaseDotNet.OBox3 BoundingBoxO { get; set; }

        public Tooth Tooth { get; set; }
    }
}
