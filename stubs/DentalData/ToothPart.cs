// Stand-in for the host program's DentalData.ToothPart; it declares what DentalHelperLib uses of it.
using System.Collections.Generic;

namespace DentalData
{
    public class ToothPart : DentalBaseDotNet.ViewerObject
    {
        public void ApplyTransformationToMesh() { }
        public void ApplyTransformationToMeshAndToothPartAxes() { }
        public DentalBaseDotNet.Vec3 AxisMesial { get; set; }
        public DentalBaseDotNet.Vec3 AxisOcclusal { get; set; }
        public DentalBaseDotNet.ABox3 BoundingBox { get; set; }
        public DentalBaseDotNet.OBox3 BoundingBoxO_XY { get; set; }
        public DentalBaseDotNet.OBox3 GetBoundingBoxO_XY(DentalBaseDotNet.Vec3 axisOcclusal, DentalBaseDotNet.Vec3 axisMesial) => BoundingBoxO_XY;
        public object ChildObjectParent { get; set; }
        public System.Drawing.Color ColorDiffuse { get; set; }
        public void CopyMeshFrom(ToothPart other) { }
        protected override void Dispose(bool disposing) { IsDisposedViewerObject = true; }
        public double EstimateHeight(DentalBaseDotNet.Vec3 axis) { return 0; }
        public string FileName { get; set; }
        public Dictionary<string, object> MeshData { get; } = new Dictionary<string, object>();
        public DentalBaseDotNet.Matrix4? GetMeshData_Matrix4(string key) => MeshData.TryGetValue(key, out object v) ? (DentalBaseDotNet.Matrix4?)v : null;
        public void SetMeshData_Matrix4(string key, DentalBaseDotNet.Matrix4 value) { MeshData[key] = value; }
        public void SetMeshData_String(string key, string value) { MeshData[key] = value; }
        public void SetMeshData_Double(string key, double value) { MeshData[key] = value; }
        public void SetMeshData_Int(string key, int? value) { MeshData[key] = value; }
        public void SetMeshData_IntArray(string key, int[] value) { MeshData[key] = value; }
        public void SetMeshData_Direction(string key, DentalBaseDotNet.Vec3 value) { MeshData[key] = value; }
        public void SetMeshData_OBox3(string key, DentalBaseDotNet.OBox3 value) { MeshData[key] = value; }
        public void SetMeshData_PointArray(string key, List<DentalBaseDotNet.Vec3> value, bool closed) { MeshData[key] = value; }
        public void SetMeshData_DirectionArray(string key, List<DentalBaseDotNet.Vec3> value, bool normalize, bool closed = false) { MeshData[key] = value; }
        public static string HashFromFileOnLoad_ComputeNow(string fileName) { using (var sha = System.Security.Cryptography.SHA256.Create()) using (var s = System.IO.File.OpenRead(fileName)) return System.BitConverter.ToString(sha.ComputeHash(s)).Replace("-", ""); }
        public void SetMeshData_HashSHAFromFile(string fileName, string key, bool computeNow = false) { MeshData[key] = HashFromFileOnLoad_ComputeNow(fileName); }
        public void SetMeshData_HashSHAFromFile_LoadToothPartFileHash(string fileName, bool computeNow, bool storeFileName) { SetMeshData_HashSHAFromFile(fileName, "LoadToothPartFileHash", computeNow); }
        public void GetMeshData_HashSHAFromFile(string key, out string hash) { hash = MeshData.TryGetValue(key, out object v) ? v as string : null; }
        public bool HashFromFileOnLoad_IsStillEqualTo(string fileName) { return false; }
        public void InitMeshAccelerators() { }
        public void InvertMeshOrientation() { }
        public bool IsAddedToViewer { get; set; }
        public bool IsMeshObject { get; set; }
        public DentalBaseDotNet.MouseColliderState IsMouseCollider { get; set; }
        public Jaw Jaw { get; set; }
        public JawType JawType { get; set; }
        public DentalData.LibraryPartInfoNS.LibraryPartInfo LibraryPartInfo { get; set; }
        public DentalBaseDotNet.Matrix4 MatrixToWorld { get; set; } = DentalBaseDotNet.Matrix4.Identity;
        public string Name { get; set; }
        public ToothPartType PartType { get; set; }
        public void RemovePart() { Tooth?.RemovePart(this); }
        public double RenderDepthOffsetInWorldUnits { get; set; }
        public Scene Scene { get; set; }
        public bool SerializationDisabled { get; set; }
        public void SetColorAndOpacityByType() { }
        public void SetObject3D(object object3D) { }
        public Tooth Tooth { get; set; }
        public void UpdateShortName() { }
        public int VertexCount { get; set; }
        public bool Visible { get; set; }
        public ToothPart() { }
        public string GetMeshChecksum() { return null; }
        public void SaveToFile(DentalBaseDotNet.MeshFileFormat format, string fileName) { }
        public void SetMeshData_HashSHAFromFile(string fileName, string key, bool computeNow, bool storeFileName) { MeshData[key] = HashFromFileOnLoad_ComputeNow(fileName); }
        public string GetMeshData_String(string key) => MeshData.TryGetValue(key, out object v) ? v as string : null;
        public string HashFromFileOnLoad { get; set; }
        public bool GetProcessorsUsed(string processorTypeName) => ProcessorsUsed.Contains(processorTypeName);
        public HashSet<string> ProcessorsUsed { get; } = new HashSet<string>();
        public bool IsVirtuallyExtracted { get; set; }
        public string NameOverrideForDisplay { get; set; }
        public string NameOverrideForDisplayOrName => NameOverrideForDisplay ?? Name;
        public bool? IsInBothJaws { get; set; }
        public DentalBaseDotNet.OBox3 BoundingBoxO { get; set; }
        public System.Collections.Generic.List<Tooth> Teeth { get; set; } = new System.Collections.Generic.List<Tooth>();
        public bool? IsUnregistered { get; set; }
        public bool? IsUpper { get; set; }
        public bool? IsLower { get; set; }
        public bool UseVertexColoring { get; set; }
        private readonly System.Collections.Generic.Dictionary<string, object> _meshData = new System.Collections.Generic.Dictionary<string, object>();
        public int? GetMeshData_Int(string key) { object value; return _meshData.TryGetValue(key, out value) ? (int?)value : null; }
        public void SetMeshData_Int(string key, int value) { _meshData[key] = value; }
        public System.Collections.Generic.List<int> GetMeshData_IntArray(string key) { object value; return _meshData.TryGetValue(key, out value) ? new System.Collections.Generic.List<int>((System.Collections.Generic.List<int>)value) : null; }
        public void SetMeshData_IntArray(string key, System.Collections.Generic.IEnumerable<int> value) { _meshData[key] = new System.Collections.Generic.List<int>(value); }
        public string SaveFileName { get; set; }


        public DentalBaseDotNet.Vec3 Location { get; set; }




        public ToothPart(ToothPartType partType, Scene scene) { PartType = partType; Scene = scene; }
        public ToothPart(ToothPartType partType, Scene scene, string fileName) { PartType = partType; Scene = scene; FileName = fileName; }
    }
}
