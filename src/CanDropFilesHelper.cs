/*
 * Wires file drag-and-drop on either a Windows Forms control or a WPF element to an
 * ICanDropFilesToMainWindow implementation. Each overload enables AllowDrop and attaches two
 * handlers: the drag-over handler asks the interface whether the dragged files are acceptable and,
 * if so, shows the copy effect, while the drop handler asks again and passes the list to
 * DropFiles. CanDropFiles takes the list by ref, so it may filter or replace it before the null
 * and empty checks run.
 */
using DentalConfig.Utils;


namespace DentalHelperLib
{
    public static class CanDropFilesHelper
    {
        public static void ICanDropFilesToMainWindow_AllowDropOnControl(ICanDropFilesToMainWindow ifc, System.Windows.Forms.Control control)
        {
            control.AllowDrop = true;

            control.DragOver += (sender, e) =>
            {
                var filename_list = DragDropHelper.GetFileInfosFromDragDropEvent(e);

                if (filename_list != null && filename_list.Count > 0)
                {
                    // If the interface rejects the files or leaves no list, the effect is left
                    // unchanged and nothing is signalled.
                    if (!ifc.CanDropFiles(ref filename_list) || filename_list == null || filename_list.Count == 0) { return; }
                    e.Effect = System.Windows.Forms.DragDropEffects.Copy;
                }
            };

            // The list is fetched and checked again here because nothing from the drag-over
            // handler is kept between events.
            control.DragDrop += (sender, e) =>
            {
                var filename_list = DragDropHelper.GetFileInfosFromDragDropEvent(e);
                if (filename_list != null && filename_list.Count > 0)
                {
                    if (!ifc.CanDropFiles(ref filename_list) || filename_list == null || filename_list.Count == 0) { return; }
                    ifc.DropFiles(filename_list);
                }
            };
        }


        /// <summary>
        /// WPF counterpart of the overload above, setting Effects and handling Drop instead of
        /// Effect and DragDrop.
        /// </summary>
        public static void ICanDropFilesToMainWindow_AllowDropOnControl(ICanDropFilesToMainWindow ifc, System.Windows.FrameworkElement control)
        {
            control.AllowDrop = true;

            control.DragOver += (sender, e) =>
            {
                var filename_list = DragDropHelper.GetFileInfosFromDragDropEvent(e);

                if (filename_list != null && filename_list.Count > 0)
                {
                    if (!ifc.CanDropFiles(ref filename_list) || filename_list == null || filename_list.Count == 0) { return; }
                    e.Effects = System.Windows.DragDropEffects.Copy;
                }
            };

            control.Drop += (sender, e) =>
            {
                var filename_list = DragDropHelper.GetFileInfosFromDragDropEvent(e);
                if (filename_list != null && filename_list.Count > 0)
                {
                    if (!ifc.CanDropFiles(ref filename_list) || filename_list == null || filename_list.Count == 0) { return; }
                    ifc.DropFiles(filename_list);
                }
            };
        }
    }
}
