// Stand-in for the host program's EnumerableExtensions.LongTextDialog; it declares what DentalHelperLib uses of it.
namespace EnumerableExtensions
{
    public class LongTextDialog
    {
        public string Text { get; }
        public LongTextDialog(string text) { Text = text; }
    }
}
