// Stand-in for the host program's DentalData.ToothPart; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    // A data holder: a viewer object that belongs to teeth, with its part type, file name and metadata.
    [System.Serializable]
    public class ToothPart : DentalBaseDotNet.ViewerObject
    {
        public ToothPart() { }
        public ToothPart(Scene scene) : base(scene) { }
        public ToothPart(ToothPartType partType, Scene scene) : base(scene) { PartType = partType; }
        // Loading the mesh file is engine work: the part keeps the file name, its mesh stays empty.
        public ToothPart(ToothPartType partType, Scene scene, string fileName) : base(scene) { PartType = partType; FileName = fileName; }
        public ToothPartType PartType { get; set; }
        public string FileName { get; set; }
        private System.Collections.Generic.List<Tooth> _teeth = new System.Collections.Generic.List<Tooth>();
        public System.Collections.Generic.List<Tooth> Teeth => _teeth;
        public Tooth Tooth => _teeth.Count > 0 ? _teeth[0] : null;
        public Jaw Jaw => Tooth?.Jaw;
        public Scene Scene => Viewer as Scene;
        public string ToothNumberStringForDisplay => string.Join(", ", _teeth.ConvertAll(t => t.ToothNumber.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        public bool? IsUnregistered { get; set; }
        public bool? IsUnregisteredReSaveFileDoneOnce { get; set; }
        public bool IsConfidential { get; set; }
        public ulong LastChangedTimeInMs { get; set; }
        public void RemovePart()
        {
            foreach (var tooth in _teeth.ToArray())
            {
                tooth.RemovePart(this);
            }
        }
        public DentalBaseDotNet.Matrix4? GetMeshData_Matrix4(string key) { return GetMeshDataValue(key) as DentalBaseDotNet.Matrix4?; }
        public void SetMeshData_Matrix4(string key, DentalBaseDotNet.Matrix4 value) { SetMeshDataValue(key, value); }
        public int? GetMeshData_Int(string key) { return GetMeshDataValue(key) as int?; }
        public void SetMeshData_Int(string key, int value) { SetMeshDataValue(key, value); }
        public string GetMeshData_String(string key) { return GetMeshDataValue(key) as string; }
        public void SetMeshData_String(string key, string value) { SetMeshDataValue(key, value); }
        // Stores the SHA-256 of the file (hex) under "LoadToothPartFileHash".
        public void SetMeshData_HashSHAFromFile_LoadToothPartFileHash(string fileName, object hashAlgorithm, object fileContent)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            using (var fs = System.IO.File.OpenRead(fileName))
            {
                SetMeshDataValue("LoadToothPartFileHash", System.BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", ""));
            }
        }
        private System.Collections.Generic.List<string> _processorsUsed = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<string> ProcessorsUsed => _processorsUsed;
        public bool GetProcessorsUsed(string processorTypeName) { return _processorsUsed.Contains(processorTypeName); }
        // The host's production-output listeners are not here: nothing is raised.
        public void RaiseOnSaveToFileForProductionEvent(ToothPart sender, ToothPart part, string fileName, int result) { }
        // Mesh transformations are engine work: the mesh is not changed here.
        public void ApplyTransformationToMeshRelative(DentalBaseDotNet.Matrix4 matrix) { }
        public void ApplyTransformationToToothPartAxes(DentalBaseDotNet.Matrix4 matrix) { }
        public void CopyMeshAndAllDataAndAllMetaDataAndRenderPropertiesFrom(ToothPart other)
        {
            CopyMeshFrom(other);
            CopyMeshDataFrom(other);
            PartType = other.PartType;
            FileName = other.FileName;
            Name = other.Name;
            NameShort = other.NameShort;
            ColorDiffuse = other.ColorDiffuse;
            Opacity = other.Opacity;
            UseVertexColoring = other.UseVertexColoring;
            RenderMaterial = other.RenderMaterial;
            RenderEffectName = other.RenderEffectName;
            IsUnregistered = other.IsUnregistered;
            IsConfidential = other.IsConfidential;
            _processorsUsed = new System.Collections.Generic.List<string>(other._processorsUsed);
        }
        public bool? IsLower { get; set; }
        public bool? IsUpper { get; set; }
    }
}
