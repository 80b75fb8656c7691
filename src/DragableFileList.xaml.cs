/*
 * Shows files with short descriptions, lets the user drag the selected file out as a file drop,
 * and opens its folder on double-click. Callers fill it through SetFileList. A mouse-down sets the
 * dragStarted flag. The next mouse move over the list builds a payload from the selection and
 * starts the drag. Mouse-up or the end of a drag clears the flag.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows;
using DentalConfig.Utils;

namespace DentalHelperLib
{
    public partial class DragableFileList : UserControl, IDisposable
    {
        public bool FileListNotEmpty
        {
            get
            {
                // Reports false when the list control or its item collection is missing, rather
                // than throwing.
                if (fileList == null || fileList.Items == null)
                {
                    return false;
                }

                return fileList.Items.Count > 0;
            }
        }

        private bool dragStarted;
        public DragableFileList()
            : base()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Declared with new, so it hides any inherited Dispose; it only drops the bound list so
        /// the control stops referencing it.
        /// </summary>
        public new void Dispose()
        {
            if (fileList != null)
            {
                fileList.ItemsSource = null;
            }
        }

        public void SetFileList(List<ToothPart> parts, bool useFileNameInsteadOfSaveFileName = false)
        {
            List<FilenameWithDescription> fileInfos = new();
            foreach (ToothPart part in parts)
            {
                // With the flag set, FileName becomes the dragged and opened path; by default
                // SaveFileName is used. NameShort becomes the description.
                fileInfos.Add(new FilenameWithDescription((useFileNameInsteadOfSaveFileName ? part.FileName : part.SaveFileName), part.NameShort));
            }
            SetFileList(fileInfos);
        }

        public void SetFileList(List<FilenameWithDescription> fileInfos)
        {
            // The list is bound by reference; List<T> raises no change notifications, so later
            // edits need another SetFileList call to show.
            fileList.ItemsSource = fileInfos;
        }

        private void ListBoxItemDragBegin(object sender, MouseButtonEventArgs e)
        {
            dragStarted = true;
            base.OnPreviewMouseDown(e);
        }

        private void ListBoxItemDragMove(object sender, MouseEventArgs e)
        {
            if (dragStarted && sender is ListBox)
            {
                ListBox? list = sender as ListBox;
                DataObject? data = CreateDataObjectFromList(list);
                if (data != null)
                {
                    // Holding either Shift key offers Move instead of Copy; DoDragDrop returns
                    // only once the drop has finished.
                    DragDrop.DoDragDrop(list, data, (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)) ? DragDropEffects.Move : DragDropEffects.Copy);
                }
                // Cleared even when no payload was built, so one mouse-down starts at most one
                // drag.
                dragStarted = false;
                base.OnPreviewMouseMove(e);
            }
        }

        private DataObject? CreateDataObjectFromList(ListBox list)
        {
            DataObject data = new DataObject();

            FilenameWithDescription? selectedFile = list.SelectedItem as FilenameWithDescription;
            if (selectedFile != null)
            {
                try
                {
                    // An empty or missing path yields null and nothing is dragged; if the
                    // existence check throws, the catch lets the path through unchecked.
                    if (String.IsNullOrEmpty(selectedFile.Filename) || !File.Exists(selectedFile.Filename))
                    {
                        return null;
                    }
                }
                catch (Exception)
                {
                }
                data.SetData(DataFormats.FileDrop, new string[] { selectedFile.Filename });
            }
            else
            {
                return null;
            }
            return data;
        }

        private void ListBoxItemDragEnd(object sender, MouseButtonEventArgs e)
        {
            dragStarted = false;
        }

        private void fileList_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (fileList != null && fileList.SelectedItem != null)
            {
                FilenameWithDescription? selectedFile = (fileList.SelectedItem as FilenameWithDescription);
                if ((selectedFile != null) && (selectedFile.Filename != null))
                {
                    try
                    {
                        // Opens the containing folder rather than the file itself, only if that
                        // folder exists; any exception is swallowed.
                        string? directory = Path.GetDirectoryName(selectedFile.Filename);
                        if ((directory != null) && Directory.Exists(directory))
                        {
                            ProcessFactory.Start(directory);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
    }
}
