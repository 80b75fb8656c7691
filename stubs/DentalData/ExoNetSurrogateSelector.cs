// Stand-in for the host program's DentalData.ExoNetSurrogateSelector; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ExoNetSurrogateSelector
    {
        // The host's default surrogates are for its engine types; the stand-in types serialise themselves, so the selector is empty.
        public static System.Runtime.Serialization.ISurrogateSelector CreateWithDefaultSurrogates(bool forWriting, bool forReading, System.Action<string> log)
        {
            return new System.Runtime.Serialization.SurrogateSelector();
        }
    }
}
