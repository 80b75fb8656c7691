// Stand-in for the host program's DentalConfig.KeyValuePairXML; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class KeyValuePairXML<TKey, TValue>
    {
    }
}
