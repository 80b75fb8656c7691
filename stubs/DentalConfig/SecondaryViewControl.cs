// Stand-in for the host program's DentalConfig.SecondaryViewControl: the WinForms frame of a secondary view
// (click icons, menu, title). It keeps what is set on it; icons and drawing are engine work and do nothing.
// Setting types are the library's own enums, so they are taken as System.Enum.
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using static DentalBaseDotNet.VoxelationObject;

namespace DentalConfig
{
    public class SecondaryViewControl : UserControl
    {
        public enum ControlsList
        {
            Menu,
        }

        public DentalData.Scene MyScene { get; set; }
        public bool HideCutTextureIcon { get; set; }
        public bool HorizontalMenu { get; set; }
        public bool MenuAtTopOrLeft { get; set; }
        public List<VisualizationMode> VisualizationModesClickIconsToUse { get; set; } = new List<VisualizationMode>();
        public List<System.Enum> MenuItems { get; } = new List<System.Enum>();
        public void AddClickIcon(MouseEventHandler onClick, string iconName, string activeIconName, string toolTip, string name, ControlsList list, System.Enum settingType, bool isToggle) { }
        public void AddClickIcon(MouseEventHandler onClick, Bitmap icon, Bitmap activeIcon, string toolTip, string name, ControlsList list, System.Enum settingType, bool isToggle) { }
        public void AddClickIcon(MouseEventHandler onClick, VisualizationMode mode) { }
        public void AddIconWithColouredFrame(MouseEventHandler onClick, string iconName, string activeIconName, string toolTip, Color frameColor, MouseButtons buttons, System.Enum settingType) { }
        public void AddMenuItem(string text, System.EventHandler onClick, bool isChecked, System.Enum settingType) { MenuItems.Add(settingType); }
        public Label AddMenuItemText(string text) { return new Label { Text = text }; }
        public TrackBar AddMenuItemSlider(System.EventHandler onValueChanged, int value, int minimum, int maximum) { return new TrackBar { Minimum = minimum, Maximum = maximum, Value = System.Math.Min(System.Math.Max(value, minimum), maximum) }; }
        public void AddMenuSeparator() { }
        public void ClearMenuItems() { MenuItems.Clear(); }
        public void RemoveMenuItem(System.Enum settingType) { MenuItems.Remove(settingType); }
        public Bitmap GetIconFromString(string iconName) { return null; }
        public Bitmap ColorizeIcon(Bitmap icon) { return icon; }
        public Bitmap GenerateActiveIcon(Bitmap icon) { return icon; }
        public void SetClickIconActive(string name, bool active) { }
        public void SetControlEnabled(System.Enum settingType, bool enabled) { }
        public void SyncControlState(System.Enum settingType) { }
        public void UpdateDisplayTitleWidth() { }
        public void UpdateIcons() { }
        public void UpdateVisualizationModeIndicator(VisualizationMode mode) { }
        // The view that owns the frame is a type of the library itself, so it is taken as object.
        public SecondaryViewControl(object ownerView, bool option1, bool option2) { }
    }
}
