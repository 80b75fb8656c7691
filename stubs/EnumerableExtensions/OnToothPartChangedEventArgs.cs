// Stand-in for the host program's EnumerableExtensions.OnToothPartChangedEventArgs; it declares what DentalHelperLib uses of it.
namespace EnumerableExtensions
{
    public class OnToothPartChangedEventArgs
    {
    }
}
