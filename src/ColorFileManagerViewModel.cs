/*
 * Loads an XML color file through ColorFileXMLManager into an observable list of entries and
 * writes later edits back. Every entry in the list gets Entry_PropertyChanged attached, and that
 * handler passes the changed entry to UpdateEntryInFile. The add, duplicate and delete commands
 * change both the file manager and the list. Selecting an entry hands it to the one
 * ColorEditorViewModel and also stores a cloned backup there for reverts. A color picker popup
 * writes the chosen hex code into an entry and lets the editor refresh if that color is on
 * display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Windows;
using System.Windows.Media;
using DentalGUIHelper;
using System.ComponentModel;
using System.Collections.ObjectModel;
using Microsoft.Win32;
using System.Collections.Specialized;
using DentalConfig.Utils;

namespace DentalHelperLib;

internal class ColorFileManagerViewModel : INotifyPropertyChanged
{
    private string _filePath;
    private ObservableCollection<PrimaryColorFileEntry> _colorFileEntries;
    ColorFileXMLManager FileEditor;
    /// <summary>
    /// Turned off while a file is loading, so attaching handlers and filling the list do not
    /// trigger file writes.
    /// </summary>
    bool _fileUpdatesEnabled = true;
    public string FilePath
    {
        get { return _filePath; }
        set
        {
            if (_filePath != value)
            {
                _filePath = value;
                OnPropertyChanged("FilePath");
            }
        }
    }
    public ObservableCollection<PrimaryColorFileEntry> ColorFileEntries
    {
        get { return _colorFileEntries; }
        set 
        {
            _colorFileEntries = value;
            // The handler is attached to each list that is assigned. It only wires up items added
            // later; the items loaded from the file are wired in LoadColorFile.
            _colorFileEntries.CollectionChanged += _colorFileEntries_CollectionChanged;
            OnPropertyChanged("ColorFileEntries");
        }
    }

    public PrimaryColorFileEntry SelectedEntry
    {
        get { return ColorEditor.SelectedColorEntry; }
        set
        {
            ColorEditor.SelectedColorEntry = value;
            OnPropertyChanged("SelectedEntry");
            if (value != null)//on switch to empty entry cant be backuped
            {
                // The clone keeps the colors and keyword as they were at selection time; reverts
                // and keyword changes rely on these values.
                ColorEditor.SelectedEntryBackup = value.Clone();
            }
      
        }
    }

    /// <summary>
    /// color editor window is instantiated once and will privide editor window content and logic for whole lifetime of filemanger
    /// </summary>
    public ColorEditorViewModel ColorEditor { get; set; }
    #region utils
    public event PropertyChangedEventHandler PropertyChanged;
    //Create the OnPropertyChanged method to raise the event 
    public void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    #endregion

    public RelayCommand LoadFileCommand { get; set; }
    public RelayCommand OpenColorEditorPopupCommand { get; set; }
    public RelayCommand AddColorEntryCommand { get; set; }
    public RelayCommand EditColorEntryCommand { get; set; }
    public RelayCommand DuplicateColorEntryCommand { get; set; }
    public RelayCommand DeleteColorEntryCommand { get; set; }
    public RelayCommand DeletePropertyCommand { get; set; }

    public ColorFileManagerViewModel()
    {
        FileEditor = new ColorFileXMLManager();
        ColorEditor = new();
        LoadFileCommand = new RelayCommand(param => LoadColorFile());
        OpenColorEditorPopupCommand = new RelayCommand(param => OpenColorEditorPopup(param as ColorFileEntry));
        AddColorEntryCommand = new RelayCommand(param => AddColorEntry());
        EditColorEntryCommand = new RelayCommand(param => ColorEditor.IsColorEditorOpen = true);
        DuplicateColorEntryCommand = new RelayCommand(param => DuplicateEntry(param as PrimaryColorFileEntry));
        // The second lambda is the can-execute check, so deleting an entry is always enabled.
        DeleteColorEntryCommand = new RelayCommand(param => DeleteEntry(param as PrimaryColorFileEntry),x=>true);
        DeletePropertyCommand = new RelayCommand(param =>  { 
            // Expects an object array holding the property first and its owning entry second.
            object[] parameters = param as object[]; 
            DeleteProperty(parameters[0] as ColorFileEntry, parameters[1] as PrimaryColorFileEntry); 
        });
    }



    private void LoadColorFile()
    {
        OpenFileDialog fileDialog = new();
        fileDialog.Filter = "Color Files (*.xml)|*.xml";
        if (fileDialog.ShowDialog() == false)
        {
            return;
        }
        _fileUpdatesEnabled = false;
        FilePath = fileDialog.FileName;
        List<PrimaryColorFileEntry> fileEntries = FileEditor.LoadFile(fileDialog.FileName);
        // Handlers are attached here because building the ObservableCollection from a list raises
        // no CollectionChanged for its first items.
        fileEntries.ForEach(x => x.PropertyChanged += Entry_PropertyChanged);
        ColorFileEntries = new ObservableCollection<PrimaryColorFileEntry>(fileEntries);
        _fileUpdatesEnabled = true;
    }
    private void OpenColorEditorPopup(ColorFileEntry sender)
    {
        ColorPickerWindow colorPickerWindow = new()
        {
            Color = (Color)ColorConverter.ConvertFromString(sender.Value)
        };

        //######### popup positioning #################
        colorPickerWindow.IsColorGridVisible = false;
        Point mousepos = Mouse.GetPosition(null);
        // The popup is placed its own width to the left of the mouse and 40 units above it; adding
        // the active window's Left and Top then gives a screen point. For example, mouse (300,
        // 200), width 250 and window at (100, 50) give (150, 210).
        Point popupPos = new(mousepos.X - colorPickerWindow.Width, mousepos.Y - 40);
        Window windowOwner = Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive);
        colorPickerWindow.StartupLocationOrNullForDefault = new Point(popupPos.X + windowOwner.Left, popupPos.Y + windowOwner.Top);

        colorPickerWindow.ShowDialog();
        // Only a Result of None writes the picked color back into the entry.
        if (colorPickerWindow.Result == MessageBoxResult.None)
        {
            sender.Value = ColorUtil.ColorToHexCode(colorPickerWindow.Color);

            // Refreshes the editor in case this color is the one on display there.
            ColorEditor.CheckColorUpdate(sender);
        }
    }

    private void AddColorEntry()
    {
        PrimaryColorFileEntry newEntry = FileEditor.AddEntry();
        ColorFileEntries.Add(newEntry);
        // Selecting the new entry opens it in the editor and takes its backup.
        SelectedEntry = newEntry;
    }

    private void DuplicateEntry(PrimaryColorFileEntry entryToDuplicate)
    {
        PrimaryColorFileEntry copy = FileEditor.DuplicateEntry(entryToDuplicate);
        // The copy goes directly after the original: a copy of the entry at index 2 is inserted at
        // index 3.
        ColorFileEntries.Insert(ColorFileEntries.IndexOf(entryToDuplicate) + 1, copy);
        SelectedEntry = copy;
    }
    private void DeleteEntry(PrimaryColorFileEntry entryToDelete)
    {
        FileEditor.RemoveEntry(entryToDelete);
        ColorFileEntries.Remove(entryToDelete);
        // Clearing the selection skips the backup, because the setter only clones a non-null
        // entry.
        SelectedEntry = null;
    }
    private void DeleteProperty(ColorFileEntry property, PrimaryColorFileEntry propertyOwner)
    {
        propertyOwner.ColorProperties.Remove(property);
    }


    /// <summary>
    /// is registered on every colorfileentry in collection and updates entry in file
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void Entry_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (!_fileUpdatesEnabled)
        {
            return;
        }
        PrimaryColorFileEntry changedEntry = sender as PrimaryColorFileEntry;
        // When Keyword changes, the file still holds the old keyword, so it is taken from the
        // backup of the selected entry. Renaming "A" to "B" passes "A" to find the stored entry.
        string winIdToUpdate = e.PropertyName == "Keyword" ? ColorEditor.SelectedEntryBackup.Keyword: changedEntry.Keyword;//see keyword property of PrimaryColorFileEntry

        FileEditor.UpdateEntryInFile(changedEntry, winIdToUpdate);
    }

    /// <summary>
    /// registers the file update handler on every entry added to the collection
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void _colorFileEntries_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        // NewItems is null for changes that add nothing, such as Remove or Reset, so there is
        // nothing to wire up.
        if (e.NewItems == null)
        {
            return;
        }
        foreach (var newItem in e.NewItems)
        {
            ((PrimaryColorFileEntry)newItem).PropertyChanged += Entry_PropertyChanged;
        }
        
    }
}
