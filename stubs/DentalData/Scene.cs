// Stand-in for the host program's DentalData.Scene; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    // The scene (a viewer): a data holder for its objects, view settings and the file format version of
    // the last save/load. Drawing is engine work: DrawToImage draws no objects, the image only has the
    // background colour.
    [System.Serializable]
    public class Scene : DentalBaseDotNet.Viewer
    {
        public class TemporaryHideChildWindows : System.IDisposable
        {
            public TemporaryHideChildWindows(Scene scene) { }
            public void Dispose() { }
        }
        public Scene() { }
        // Fills a scene from the data written by the field-wise serialisation of a scene.
        public Scene(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : this(info, context, false)
        {
        }
        public Scene(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context, bool delayViewerData)
        {
            // Fields of a base class are written with the name of their class in front.
            foreach (var type in new[] { typeof(Scene), typeof(DentalBaseDotNet.Viewer) })
            {
                foreach (var field in type.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.DeclaredOnly))
                {
                    if (!field.IsNotSerialized)
                    {
                        string name = type == typeof(Scene) ? field.Name : type.Name + "+" + field.Name;
                        field.SetValue(this, info.GetValue(name, field.FieldType));
                    }
                }
            }
            OnDeserializedScene(context);
        }
        public void ViewerDeserializeCreateAndSetDataNow(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) { }
        public void SceneDeserializeCreateAndSetDataNow(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) { }
        public void OnDeserialization(object sender) { }
        public DentalConfig.ViewerCamera Camera { get; set; } = new DentalConfig.ViewerCamera();
        public int Width { get; set; }
        public int Height { get; set; }
        public double ViewWidth { get; set; }
        public double ViewHeight { get; set; }
        public DentalBaseDotNet.Vec3 ViewCenter { get; set; }
        public DentalBaseDotNet.Vec3 ViewAxisRight { get; set; }
        public DentalBaseDotNet.Vec3 ViewAxisUp { get; set; }
        public bool DrawScale { get; set; }
        public System.Drawing.Color BackColor { get; set; } = System.Drawing.Color.White;
        public System.Drawing.Image DrawToImage(DentalBaseDotNet.Vec3 origin, DentalBaseDotNet.Vec3 right, DentalBaseDotNet.Vec3 up, int width)
        {
            double rightLength = System.Math.Sqrt(right.x * right.x + right.y * right.y + right.z * right.z);
            double upLength = System.Math.Sqrt(up.x * up.x + up.y * up.y + up.z * up.z);
            if (width <= 0 || rightLength <= 0.0 || upLength <= 0.0)
            {
                return null;
            }
            int height = System.Math.Max(1, (int)System.Math.Round(width * upLength / rightLength));
            var image = new System.Drawing.Bitmap(width, height);
            using (var g = System.Drawing.Graphics.FromImage(image))
            {
                g.Clear(BackColor);
            }
            return image;
        }
        public static string LastSaveMeshSceneDir { get; set; }
        public string SerializationProductInfo { get; set; }
        [System.NonSerialized]
        private float? _serializationNextFileFormatMinVersion;
        public float? SerializationNextFileFormatMinVersion { get { return _serializationNextFileFormatMinVersion; } set { _serializationNextFileFormatMinVersion = value; } }
        private float? _serializationFileFormatVersionWritten;
        [System.NonSerialized]
        private float? _serializationLastLoadFileFormatVersion;
        public float? SerializationLastLoadFileFormatVersion => _serializationLastLoadFileFormatVersion;
        [System.NonSerialized]
        private System.Exception _serializationLastLoadException;
        public System.Exception SerializationLastLoadException => _serializationLastLoadException;
        [System.NonSerialized]
        private bool? _serializationLastLoadConstructorFinished;
        public bool? SerializationLastLoadConstructorFinished { get { return _serializationLastLoadConstructorFinished; } private set { _serializationLastLoadConstructorFinished = value; } }
        [System.Runtime.Serialization.OnSerializing]
        private void OnSerializingScene(System.Runtime.Serialization.StreamingContext context)
        {
            _serializationFileFormatVersionWritten = _serializationNextFileFormatMinVersion ?? 1f;
        }
        [System.Runtime.Serialization.OnDeserialized]
        private void OnDeserializedScene(System.Runtime.Serialization.StreamingContext context)
        {
            _serializationLastLoadFileFormatVersion = _serializationFileFormatVersionWritten;
            _serializationLastLoadConstructorFinished = true;
        }
        public System.Collections.Generic.List<DentalBaseDotNet.ViewerObject> ViewerObjectsKnown => ViewerObjects;
        public void ClearScene() { ViewerObjects.Clear(); }
        public bool IsDisposed { get; private set; }
        public void Dispose() { IsDisposed = true; }
        public DentalBaseDotNet.Viewer.SuppressDrawLock GetSuppressDrawLock() { return new DentalBaseDotNet.Viewer.SuppressDrawLock(this); }
    }
}
