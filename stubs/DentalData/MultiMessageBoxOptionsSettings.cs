// Stand-in for the host program's DentalData.MultiMessageBoxOptionsSettings; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class MultiMessageBoxOptionsSettings<T>
    {
        // The WPF values are kept as object so that no WPF type sits in a field (Mono has no WPF).
        private object _itemTemplate, _itemContainerStyle, _horizontalScrollBarVisibility;
        public string Label { get; set; }
        public System.Windows.DataTemplate ItemTemplate { get { return (System.Windows.DataTemplate)_itemTemplate; } set { _itemTemplate = value; } }
        public System.Collections.Generic.IEnumerable<T> Items { get; set; }
        public T SelectedItem { get; set; }
        public bool PresentationOnly { get; set; }
        public System.Windows.Style ItemContainerStyle { get { return (System.Windows.Style)_itemContainerStyle; } set { _itemContainerStyle = value; } }
        public System.Windows.Controls.ScrollBarVisibility HorizontalScrollBarVisibilityOfParentScrollViewer { get { return _horizontalScrollBarVisibility == null ? default(System.Windows.Controls.ScrollBarVisibility) : (System.Windows.Controls.ScrollBarVisibility)_horizontalScrollBarVisibility; } set { _horizontalScrollBarVisibility = value; } }
        // The item template (a WPF DataTemplate) is taken as object so that a caller without WPF can build the settings.
        public MultiMessageBoxOptionsSettings(string label, object itemTemplate, System.Collections.Generic.IEnumerable<T> items, object unused, T selectedItem) { Label = label; _itemTemplate = itemTemplate; Items = items; SelectedItem = selectedItem; }
    }
}
