// Stand-in for the host program's DentalData.BinaryFormatterFactory; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class BinaryFormatterFactory
    {
        // Builds a BinaryFormatter of the framework with the given surrogate selector and binder.
        public static Builder NewBinaryFormatter() { return new Builder(); }
        public class Builder
        {
            private System.Func<System.Runtime.Serialization.ISurrogateSelector> _surrogateSelector;
            private System.Func<System.Runtime.Serialization.SerializationBinder> _binder;
            public Builder WithSurrogateSelector(System.Func<System.Runtime.Serialization.ISurrogateSelector> surrogateSelector)
            {
                _surrogateSelector = surrogateSelector;
                return this;
            }
            public Builder WithSerializationBinder(System.Func<System.Runtime.Serialization.SerializationBinder> binder)
            {
                _binder = binder;
                return this;
            }
            public System.Runtime.Serialization.IFormatter Create()
            {
                var formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                if (_surrogateSelector != null)
                {
                    formatter.SurrogateSelector = _surrogateSelector();
                }
                if (_binder != null)
                {
                    formatter.Binder = _binder();
                }
                return formatter;
            }
        }
    }
}
