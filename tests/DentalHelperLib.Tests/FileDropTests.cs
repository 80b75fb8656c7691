/*
 * The first two tests hook a fake main window onto a control through CanDropFilesHelper. They then
 * raise drag-over and drop directly and check that the window's own filter decides both the drag
 * effect and which names get dropped. The last test sets static settings and translations, then
 * checks the text and flags of FilenameWithDescription for a file that exists, is missing, is
 * switched off, is confidential, or has a save error.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace DentalHelperLib.Tests
{
    /// <summary>
    /// Dropping files onto a WinForms control of the main window, and the entries of the
    /// output file list.
    /// </summary>
    public class FileDropTests
    {
        /// <summary>
        /// OnDragOver and OnDragDrop are protected, so this subclass lets the tests fire the
        /// handlers the helper attached without a real drag.
        /// </summary>
        private class DropTarget : Control
        {
            public void Over(DragEventArgs e) => OnDragOver(e);

            public void Drop(DragEventArgs e) => OnDragDrop(e);
        }

        /// <summary>
        /// The generic CanDropFiles keeps only .stl entries and accepts, so a mixed list shrinks
        /// before DropFiles records the names.
        /// </summary>
        private class MainWindow : ICanDropFilesToMainWindow
        {
            public List<string> Dropped = new List<string>();

            public bool CanDropFiles<T>(ref IList<T> loadableFiles)
            {
                loadableFiles = loadableFiles.Where(f => (f as FileInfo).Extension == ".stl").ToList();
                return true;
            }

            public void DropFiles<T>(IList<T> loadableFiles)
            {
                Dropped.AddRange(loadableFiles.Select(f => (f as FileInfo).Name));
            }

            /// <summary>
            /// This overload always declines, with no drag-drop infos and no multiple selection.
            /// </summary>
            public bool CanDropFiles(ref IList<FileInfo> loadableFiles, out IList<DragDropInfo> dragDropInfos, out bool allowMultipleSelection)
            {
                dragDropInfos = null;
                allowMultipleSelection = false;
                return false;
            }

            public void DropFilesAs(IList<DragDropInfo> dragDropInfos)
            {
            }
        }

        /// <summary>
        /// The args carry the paths as FileDrop data, with key state and position 0, all effects
        /// allowed and an effect of None to start.
        /// </summary>
        private static DragEventArgs Drag(params string[] files)
        {
            var data = new DataObject(DataFormats.FileDrop, files);
            return new DragEventArgs(data, 0, 0, 0, DragDropEffects.All, DragDropEffects.None);
        }

        [Fact]
        public void DroppedFilesReachTheMainWindowAfterItsFilter()
        {
            var window = new MainWindow();
            var control = new DropTarget();
            CanDropFilesHelper.ICanDropFilesToMainWindow_AllowDropOnControl(window, control);

            // The drag-over args are kept so the effect the handler sets can be read afterwards,
            // and the drop gets fresh args.
            var over = Drag("/cases/upper.stl", "/cases/notes.txt");
            control.Over(over);
            control.Drop(Drag("/cases/upper.stl", "/cases/notes.txt"));

            Assert.True(control.AllowDrop);
            // One .stl survives the filter, so the effect is Copy even though the .txt was
            // refused.
            Assert.Equal(DragDropEffects.Copy, over.Effect);
            Assert.Equal(new[] { "upper.stl" }, window.Dropped);
        }

        [Fact]
        public void FilesTheMainWindowRefusesLeaveNoEffectAndAreNotDropped()
        {
            var window = new MainWindow();
            var control = new DropTarget();
            CanDropFilesHelper.ICanDropFilesToMainWindow_AllowDropOnControl(window, control);

            var over = Drag("/cases/notes.txt");
            control.Over(over);
            control.Drop(Drag("/cases/notes.txt"));

            // Here the filter accepts but leaves an empty list, and the effect stays None.
            Assert.Equal(DragDropEffects.None, over.Effect);
            Assert.Empty(window.Dropped);
        }
        [Fact]
        public void FileListEntryNamesWhyItsFileIsMissing()
        {
            // These globals fix the prefixes ToString adds, so the expected strings below are
            // known.
            DentalData.Config.ApplicationSettings.OutputDisabledFileExtensionMarker = ".disabled";
            DentalConfig.ConfigBase.Translation["DragableFileListMissing"] = "(missing) ";
            DentalConfig.ConfigBase.Translation["DragableFileListOutputDisabled"] = "(off) ";
            DentalConfig.ConfigBase.Translation["DragableFileListOutputConfidential"] = "(confidential) ";
            string existing = Path.GetTempFileName();
            try
            {
                // An existing file gets no prefix: the description, a newline, then the file name.
                Assert.Equal("Crown\n" + Path.GetFileName(existing), new FilenameWithDescription(existing, "Crown").ToString());
                Assert.Equal("(missing) Crown\ncrown.stl", new FilenameWithDescription("/nowhere/crown.stl", "Crown").ToString());
                // The marker ".disabled" matches ".DISABLED", so the comparison ignores case.
                Assert.Equal("(off) Crown\ncrown.DISABLED", new FilenameWithDescription("/nowhere/crown.DISABLED", "Crown").ToString());
                Assert.Equal("(confidential) Crown\ncrown.sdfa", new FilenameWithDescription("/nowhere/crown.sdfa", "Crown").ToString());
                // A text starting with "ErrorSavingFile:" is treated as a save error, not a file
                // name.
                Assert.True(new FilenameWithDescription("ErrorSavingFile: disk full", "Crown").ErrorSavingFileOrNoFileNameDetected);
                Assert.False(new FilenameWithDescription(null, "Crown").FileExists);
            }
            finally
            {
                File.Delete(existing);
            }
        }
    }
}
