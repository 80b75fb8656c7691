// Stand-in for the host program's DentalData.ExoNetSerializationBinder; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ExoNetSerializationBinder : System.Runtime.Serialization.SerializationBinder
    {
        public struct UnknownSerializedType
        {
            public string AssemblyName;
            public string TypeName;
        }
        private readonly System.Collections.Generic.Dictionary<string, System.Type> _rebindings = new System.Collections.Generic.Dictionary<string, System.Type>();
        private System.Runtime.Serialization.SerializationBinder _innerBinder;
        private System.Action<ExoNetSerializationBinder, UnknownSerializedType> _unknownSerializedTypeCallback;
        public bool DiscardUnknownSerializedTypes { get; set; }
        public static ExoNetSerializationBinder CreateWithDefaultRebindings(System.Runtime.Serialization.SerializationBinder innerBinder)
        {
            return new ExoNetSerializationBinder { _innerBinder = innerBinder };
        }
        public void RebindType<T>(string typeName) { _rebindings[typeName] = typeof(T); }
        public void RegisterUnknownSerializedTypeCallback(System.Action<ExoNetSerializationBinder, UnknownSerializedType> callback) { _unknownSerializedTypeCallback = callback; }
        // Order: rebound names, the inner binder, the loaded assemblies; an unknown type is discarded (read as null) when that is switched on.
        public override System.Type BindToType(string assemblyName, string typeName)
        {
            System.Type type;
            if (_rebindings.TryGetValue(typeName, out type))
            {
                return type;
            }
            type = _innerBinder?.BindToType(assemblyName, typeName);
            if (type != null)
            {
                return type;
            }
            string simpleName = new System.Reflection.AssemblyName(assemblyName).Name;
            foreach (var assembly in System.AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.GetName().Name == simpleName)
                {
                    type = assembly.GetType(typeName, false);
                    if (type != null)
                    {
                        return type;
                    }
                }
            }
            type = System.Type.GetType(typeName + ", " + assemblyName, false);
            if (type != null || !DiscardUnknownSerializedTypes)
            {
                return type;
            }
            _unknownSerializedTypeCallback?.Invoke(this, new UnknownSerializedType { AssemblyName = assemblyName, TypeName = typeName });
            return typeof(DiscardedType);
        }
        [System.Serializable]
        private sealed class DiscardedType : System.Runtime.Serialization.ISerializable, System.Runtime.Serialization.IObjectReference
        {
            private DiscardedType(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) { }
            public void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) { }
            public object GetRealObject(System.Runtime.Serialization.StreamingContext context) { return null; }
        }
    }
}
