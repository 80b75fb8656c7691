// Stand-in for the host program's DentalData.MultiMessageBoxItemData; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class MultiMessageBoxItemData
    {
        public MultiMessageBoxItemData(string caption, string description, object icon) { Caption = caption; Description = description; Icon = icon; }
        public string Caption { get; set; }
        public string Description { get; set; }
        public object Icon { get; set; }
        public bool IsCancel { get; set; }
    }
}
