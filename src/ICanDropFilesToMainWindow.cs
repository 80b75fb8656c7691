using System.Collections.Generic;
using System.IO;

namespace DentalHelperLib
{
    public interface ICanDropFilesToMainWindow
    {
        /// <summary>
        /// loadableFiles is passed by ref, so the implementation may replace the list the caller
        /// holds.
        /// </summary>
        bool CanDropFiles<T>(ref IList<T> loadableFiles);

        void DropFiles<T>(IList<T> loadableFiles);

        /// <summary>
        /// Determines if the files in loadableFiles could be loaded in the processors UI 
        /// although the DragDropInfo class does not support them.
        /// However, the loaded files must be attachable to the dragoverTarget proceessor.
        /// </summary>
        /// <param name="loadableFiles"></param>
        /// <param name="dragDropInfos"></param>
        /// <returns></returns>
        bool CanDropFiles(ref IList<FileInfo> loadableFiles, out IList<DragDropInfo> dragDropInfos, out bool allowMultipleSelection);

        /// <summary>
        /// Takes the DragDropInfo list produced by the out overload of CanDropFiles.
        /// </summary>
        void DropFilesAs(IList<DragDropInfo> dragDropInfos);
    }
}
