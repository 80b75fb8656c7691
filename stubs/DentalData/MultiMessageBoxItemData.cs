// Stand-in for the host program's DentalData.MultiMessageBoxItemData; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class MultiMessageBoxItemData
    {
        public string Text { get; set; }
        public string HelpText { get; set; }
        public MultiMessageBoxItemData(string text, string helpText, System.Windows.Media.ImageSource icon) { Text = text; HelpText = helpText; Icon = icon; }

        // The icon is kept as object so that no WPF type sits in a field (Mono has no WPF).
        public MultiMessageBoxItemData(string caption, string description, object icon) { Caption = caption; Description = description; Icon = icon; Text = caption; HelpText = description; }
        public string Caption { get; set; }
        public string Description { get; set; }
        public object Icon { get; set; }
        public bool IsCancel { get; set; }
    }
}
