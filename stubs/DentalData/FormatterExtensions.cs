// Stand-in for the host's serialisation extensions on IFormatter (SerializeNoWarn/DeserializeNoWarn); they hand on to the formatter.
namespace DentalData
{
    public static class FormatterExtensions
    {
        public static void SerializeNoWarn<T>(this System.Runtime.Serialization.IFormatter formatter, System.IO.Stream stream, T graph)
        {
            formatter.Serialize(stream, graph);
        }
        public static T DeserializeNoWarn<T>(this System.Runtime.Serialization.IFormatter formatter, System.IO.Stream stream)
        {
            return (T)formatter.Deserialize(stream);
        }
    }
}
