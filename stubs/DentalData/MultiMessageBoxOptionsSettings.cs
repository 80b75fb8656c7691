// Stand-in for the host program's DentalData.MultiMessageBoxOptionsSettings; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class MultiMessageBoxOptionsSettings<T>
    {
        public string Label { get; set; }
        public System.Windows.DataTemplate ItemTemplate { get; set; }
        public System.Collections.Generic.IEnumerable<T> Items { get; set; }
        public T SelectedItem { get; set; }
        public bool PresentationOnly { get; set; }
        public System.Windows.Style ItemContainerStyle { get; set; }
        public System.Windows.Controls.ScrollBarVisibility HorizontalScrollBarVisibilityOfParentScrollViewer { get; set; }
        public MultiMessageBoxOptionsSettings(string label, System.Windows.DataTemplate itemTemplate, System.Collections.Generic.IEnumerable<T> items, object unused, T selectedItem) { Label = label; ItemTemplate = itemTemplate; Items = items; SelectedItem = selectedItem; }
    }
}
