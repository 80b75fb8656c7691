// Stand-in for the host program's EnumerableExtensions.LongTextDialog; it declares what DentalHelperLib uses of it.
namespace EnumerableExtensions
{
    public class LongTextDialog
    {
        // The host's text dialog (UI): the text is not shown here.
        public LongTextDialog(string text) { }
    }
}
