// Stand-in for the host program's DentalConfig.Utils.DragDropHelper; it declares what DentalHelperLib uses of it.
namespace DentalConfig.Utils
{
    public class DragDropHelper
    {
        public static System.Collections.Generic.IList<System.IO.FileInfo> GetFileInfosFromDragDropEvent(System.Windows.Forms.DragEventArgs e) { return ToFileInfos(e.Data?.GetData(System.Windows.Forms.DataFormats.FileDrop) as string[]); }
        public static System.Collections.Generic.IList<System.IO.FileInfo> GetFileInfosFromDragDropEvent(System.Windows.DragEventArgs e) { return ToFileInfos(e.Data?.GetData(System.Windows.DataFormats.FileDrop) as string[]); }
        private static System.Collections.Generic.IList<System.IO.FileInfo> ToFileInfos(string[] names) { return names == null ? null : System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(names, n => new System.IO.FileInfo(n))); }
    }
}
