/*
 * Keeps one edited color in step across a selected color entry, a hex code text and two slider
 * sets (RGB and HSL), and picks which color of the entry to edit by the Name of the selected tab.
 * Setting the entry or the tab loads that tab's color into DisplayedColor with write-back switched
 * off. Setting DisplayedColor refreshes the sliders and, unless write-back is off, writes the hex
 * code back to the entry or to its matching color property. Slider setters feed DisplayedColor
 * only while _enableSliderUpdates is true, and UpdateSliderValues clears that flag during its own
 * writes so the update does not loop. SelectedEntryBackup, assigned from outside, is what
 * RevertColorChange restores from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using DentalConfig.Utils;
using DentalGUIHelper;
using System.Windows.Media;

namespace DentalHelperLib;

internal class ColorEditorViewModel : INotifyPropertyChanged
{
    private TabItem _selectedColorEditorTab;
    /// <summary>
    /// Tab names are compared with TabItem.Name; a tab with any other name is treated as the
    /// keyword of a color property of the selected entry.
    /// </summary>
    private const string MAIN_COLOR_TABNAME = "MainColor";
    private const string OTHER_TABNAME = "Other";
    PrimaryColorFileEntry _selectedColorEntry;
    /// <summary>
    /// Assigned by the owner with a clone of the entry when it is selected; RevertColorChange reads
    /// the earlier colors from it.
    /// </summary>
    public PrimaryColorFileEntry SelectedEntryBackup;
    /// <summary>
    /// True while a color is being loaded from the entry, so the DisplayedColor setter does not
    /// write the same value straight back into the entry.
    /// </summary>
    bool disabledFileUpdate;
    private Color _displayedColor;
    private double _rgbSliderRedValue;
    private double _rgbSliderGreenValue;
    private double _rgbSliderBlueValue;
    private double _hslSliderHueValue;
    private double _hslSliderSaturationValue;
    private double _hslSliderLightnessValue;
    private bool _isColorEditorOpen;
    /// <summary>
    /// Starts false, so slider values set before the first UpdateSliderValues run do not change the
    /// color.
    /// </summary>
    private bool _enableSliderUpdates;
    /// <summary>
    /// Set while the color comes from the HSL sliders, so the values the user is dragging are not
    /// replaced by values recomputed from the resulting color.
    /// </summary>
    bool _freezeHSLSlider;
    public TabItem SelectedColorEditorTab
    {
        get { return _selectedColorEditorTab; }
        set
        {
            if (value != _selectedColorEditorTab)
            {
                _selectedColorEditorTab = value;
                OnPropertyChanged("SelectedColorEditorTab");
                // A tab switch reloads the color shown, because each tab edits a different color
                // of the entry.
                UpdateDisplayedColor();
            }
        }
    }

    public PrimaryColorFileEntry SelectedColorEntry
    {
        get { return _selectedColorEntry; }
        set
        {
            if (_selectedColorEntry != value)
            {
                _selectedColorEntry = value;
                OnPropertyChanged("SelectedColorEntry");
                UpdateDisplayedColor();
            }
        }
    }

    public Color DisplayedColor
    {
        get
        {
            return _displayedColor;
        }
        set
        {
            // The equality check ends the chain slider → DisplayedColor → UpdateSliderValues →
            // slider setter, because the second slider write carries a value that is already
            // stored.
            if(_displayedColor!= value)
            {
                _displayedColor = value;
                OnPropertyChanged("DisplayedColor");
                // DisplayedColorCode has no field of its own, so its change is raised together
                // with DisplayedColor.
                OnPropertyChanged("DisplayedColorCode");
                // Sliders are refreshed before the write-back, so they already match the new color
                // when the entry raises its own change events.
                UpdateSliderValues();
                if (!disabledFileUpdate)
                {
                    UpdateSelectedEntryProperties();
                }
            }
            
        }
    }
    public string DisplayedColorCode
    {
        get
        {
            return ColorUtil.ColorToHexCode(DisplayedColor);
        }
        set
        {
            // ColorConverter accepts hex forms such as "#FF8000" as well as named colors, and
            // throws on text it cannot parse.
            DisplayedColor = (Color)ColorConverter.ConvertFromString(value);
        }
    }

    public List<ColorFileEntry> NumericProperties
    {
        get
        {
            // Each read builds a new list, so changing the returned list does not change the
            // entry; the setter is the way to write back.
            return SelectedColorEntry.NumericProperties.ToList();
        }
        set
        {
            // Only the first item of the assigned list is used. For current [a=1, b=2], assigning
            // [b=5] sets b to 5, and assigning [c=3] gives [a, b, c]. An empty list makes First
            // throw.
            ColorFileEntry newEntry = value.First();
            List<ColorFileEntry> currentNumericProperties = NumericProperties;
            ColorFileEntry foundPropert = currentNumericProperties.FirstOrDefault(x => x.Keyword == newEntry.Keyword);
            if (foundPropert != null)
            {
                foundPropert.Value = newEntry.Value;
            }
            else
            {
                currentNumericProperties.Add(newEntry);
            }
            // The entry's collection is replaced by a new one, not edited in place.
            SelectedColorEntry.NumericProperties = new System.Collections.ObjectModel.ObservableCollection<ColorFileEntry>(currentNumericProperties);
        }
    }

    public double RGBSliderRedValue
    {
        get { return _rgbSliderRedValue; }
        set
        {
            if (_rgbSliderRedValue != value)
            {
                _rgbSliderRedValue = value;
                OnPropertyChanged("RGBSliderRedValue");
                if(_enableSliderUpdates) UpdateDisplayedColorByRGBValues();
            }
        }
    }
    public double RGBSliderGreenValue
    {
        get { return _rgbSliderGreenValue; }
        set
        {
            if (_rgbSliderGreenValue != value)
            {
                _rgbSliderGreenValue = value;
                OnPropertyChanged("RGBSliderGreenValue");
                if (_enableSliderUpdates) UpdateDisplayedColorByRGBValues();
            }
        }
    }
    public double RGBSliderBlueValue
    {
        get { return _rgbSliderBlueValue; }
        set
        {
            if (_rgbSliderBlueValue != value)
            {
                _rgbSliderBlueValue = value;
                OnPropertyChanged("RGBSliderBlueValue");
                if (_enableSliderUpdates) UpdateDisplayedColorByRGBValues();
            }
        }
    }
  
    /// <summary>
    /// Hue is held in 0..1 rather than degrees because UpdateSliderValues divides by 360, so 180°
    /// shows as 0.5; saturation and lightness are also 0..1.
    /// </summary>
    public double HSLSliderHueValue
    {
        get { return _hslSliderHueValue; }
        set
        {
            if (_hslSliderHueValue != value)
            {
                _hslSliderHueValue = value;
                OnPropertyChanged("HSLSliderHueValue");
                if (_enableSliderUpdates) UpdateDisplayedColorByHSLValues();
            }
        }
    }
    public double HSLSliderSaturationValue
    {
        get { return _hslSliderSaturationValue; }
        set
        {
            if (_hslSliderSaturationValue != value)
            {
                _hslSliderSaturationValue = value;
                OnPropertyChanged("HSLSliderSaturationValue");
                if (_enableSliderUpdates) UpdateDisplayedColorByHSLValues();
            }
        }
    }
    public double HSLSliderLightnessValue
    {
        get { return _hslSliderLightnessValue; }
        set
        {
            if (_hslSliderLightnessValue != value)
            {
                _hslSliderLightnessValue = value;
                OnPropertyChanged("HSLSliderLightnessValue");
                if (_enableSliderUpdates) UpdateDisplayedColorByHSLValues();
            }
        }
    }

    public bool IsColorEditorOpen
    {
        get { return _isColorEditorOpen; }
        set
        {
            if (_isColorEditorOpen != value)
            {
                _isColorEditorOpen = value;
                OnPropertyChanged("IsColorEditorOpen");
            }
        }
    }

    bool _isEditorPropertyDefined = true;
    public bool IsEditorPropertyDefined//one of the editor properties has no entry and is not hardcoded through win id
    {
        get { return _isEditorPropertyDefined; }
        set
        {
            if (_isEditorPropertyDefined != value)
            {
                _isEditorPropertyDefined = value;
                OnPropertyChanged(nameof(IsEditorPropertyDefined));
                OnPropertyChanged(nameof(ColorEditorContentOpacity));
            }
        }
    }
    /// <summary>
    /// Dims the editor content to 0.05 opacity while the selected tab's color property is missing
    /// from the entry.
    /// </summary>
    public float ColorEditorContentOpacity
    {
        get
        {
            if (!IsEditorPropertyDefined)
            {
                return 0.05f;
            }
            else
            {
                return 1;
            }
        }
    }
    #region utils
    public event PropertyChangedEventHandler PropertyChanged;
    //Create the OnPropertyChanged method to raise the event 
    public void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    #endregion
    public RelayCommand AddPropertyCommand { get; set; }
    public RelayCommand CloseEditorCommand { get; set; }
    public RelayCommand RevertColorChangesCommand { get; set; }

    public ColorEditorViewModel()
    {
        AddPropertyCommand = new RelayCommand(param => AddProperty());
        CloseEditorCommand = new RelayCommand(param => IsColorEditorOpen = false);
        RevertColorChangesCommand = new RelayCommand(param => RevertColorChange());
        IsColorEditorOpen = true;
    }

    private void UpdateDisplayedColor()
    {
        if (SelectedColorEntry == null || SelectedColorEditorTab == null) return;

        // The Other tab has no color of its own, so the color shown stays as it is.
        if (SelectedColorEditorTab.Name == OTHER_TABNAME) return;
      

        // Reset before the lookup, so moving from a tab with a missing property to one that has it
        // shows the content again.
        IsEditorPropertyDefined = true;
        ColorFileEntry entryToSet;

        if (SelectedColorEditorTab.Name == MAIN_COLOR_TABNAME)
        {
            entryToSet = SelectedColorEntry;
        }
        else
        {//find property of the selected entry (property keyword is determined by name attribute of tabitem
            // Yields null when the entry has no color property with the tab's keyword, which hides
            // the editor content below.
            entryToSet = SelectedColorEntry.ColorProperties.FirstOrDefault(x => x.Keyword == SelectedColorEditorTab.Name);
        }

        if (entryToSet == null)
        {
            IsEditorPropertyDefined = false;
            return;
        }
        // Loading only displays the stored value; without the flag, the setter would write it back
        // into the entry and raise change events on it.
        disabledFileUpdate = true;
        DisplayedColor = (Color)ColorConverter.ConvertFromString(entryToSet.Value);
        disabledFileUpdate = false;
    }

    public void CheckColorUpdate(ColorFileEntry property)
    {
        if (SelectedColorEntry == null || SelectedColorEditorTab == null) return;
        // Accepts either a property whose keyword equals the tab name or the selected entry itself
        // (the main color); any other entry is ignored because it is not on display.
        if (property.Keyword != SelectedColorEditorTab.Name && property != SelectedColorEntry) return;
        disabledFileUpdate = true;
        DisplayedColor = (Color)ColorConverter.ConvertFromString(property.Value);
        disabledFileUpdate = false;
    }

    private void UpdateSelectedEntryProperties()
    {
        if (SelectedColorEntry == null || SelectedColorEditorTab == null) return;
        if (SelectedColorEditorTab.Name == MAIN_COLOR_TABNAME)
        {
            SelectedColorEntry.Value = ColorUtil.ColorToHexCode(DisplayedColor);
        }
        else if (SelectedColorEditorTab.Name == OTHER_TABNAME)
        {
            return;
        }
        else
        {
            // Expects the entry to hold a color property whose keyword equals the tab name; First
            // throws if it does not.
            SelectedColorEntry.ColorProperties.First(x => x.Keyword == SelectedColorEditorTab.Name).Value = ColorUtil.ColorToHexCode(DisplayedColor);
        }
    }
    /// <summary>
    /// updates the sliders after new color is selected
    /// </summary>
    private void UpdateSliderValues()
    {
        // Turned off so that the slider setters below do not feed back into DisplayedColor.
        _enableSliderUpdates = false;
        RGBSliderRedValue = DisplayedColor.R;
        RGBSliderGreenValue = DisplayedColor.G;
        RGBSliderBlueValue = DisplayedColor.B;

        //update HSL slider
        System.Drawing.Color drawingColor = System.Drawing.Color.FromArgb(DisplayedColor.A, DisplayedColor.R, DisplayedColor.G, DisplayedColor.B);
        if (!_freezeHSLSlider)
        {
            HSLSliderHueValue = drawingColor.GetHue() / 360.0f;
            HSLSliderSaturationValue = drawingColor.GetSaturation();
            HSLSliderLightnessValue = drawingColor.GetBrightness();
        }
        _enableSliderUpdates = true;
    }

    private void UpdateDisplayedColorByRGBValues()
    {
        // Alpha is always 255. Convert.ToByte rounds the slider value to the nearest whole number
        // (127.6 gives 128) and throws for values outside 0..255.
        Color newColor = new Color
        {
            A = Convert.ToByte(255),
            R = Convert.ToByte(RGBSliderRedValue),
            G = Convert.ToByte(RGBSliderGreenValue),
            B = Convert.ToByte(RGBSliderBlueValue)
        };
        DisplayedColor = newColor;
    }

    private void UpdateDisplayedColorByHSLValues()
    {
        _freezeHSLSlider = true;
        DisplayedColor = ColorUtil.ColorFromHSL(HSLSliderHueValue, HSLSliderSaturationValue, HSLSliderLightnessValue);
        _freezeHSLSlider = false;
    }
    public void UpdateNumericProperty(string propertyName, string newValue)
    {
        // Updates the numeric property with this keyword in place, or appends a new one if none
        // exists; the ColorFileEntry constructor takes the value first and the keyword second.
        ColorFileEntry numericPropertyToChange = SelectedColorEntry.NumericProperties.FirstOrDefault(x => x.Keyword == propertyName);
        if (numericPropertyToChange == null)
        {
            SelectedColorEntry.NumericProperties.Add(new ColorFileEntry(newValue, propertyName));
            return;
        }
        numericPropertyToChange.Value = newValue;
    }


    public void AddProperty()
    {
        // A new property starts black and takes the keyword from the current tab's name;
        // CheckColorUpdate then shows it, because it matches the tab.
        ColorFileEntry newEntry = new ColorFileEntry(colorValueString: "#000000", keyword: SelectedColorEditorTab.Name);
        SelectedColorEntry.ColorProperties.Add(newEntry);
        IsEditorPropertyDefined = true;
        CheckColorUpdate(newEntry);
    }
    private void RevertColorChange()
    {
        if(SelectedColorEditorTab.Name == MAIN_COLOR_TABNAME)
        {
            // DisplayedColor is set with write-back on, so a revert is stored in the entry just
            // like a slider change.
            DisplayedColor = (Color)ColorConverter.ConvertFromString(SelectedEntryBackup.Value);
            return;
        }

        string colorToReset = SelectedEntryBackup.ColorProperties.FirstOrDefault(x => x.Keyword == SelectedColorEditorTab.Name)?.Value;
        // A property added after the backup was taken has nothing to revert to, so it is left
        // unchanged.
        if (colorToReset == null)
        {
            return;
        }
        DisplayedColor = (Color)ColorConverter.ConvertFromString(colorToReset);

    }
}
