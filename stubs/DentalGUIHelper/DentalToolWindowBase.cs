// Stand-in for the host program's DentalGUIHelper.DentalToolWindowBase; it declares what DentalHelperLib uses of it.
namespace DentalGUIHelper
{
    public class DentalToolWindowBase : System.Windows.Window, System.IDisposable
    {
        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
        public DentalToolWindowBase() { }
        public DentalToolWindowBase(System.Windows.Window owner, object content, string title)
        {
            Owner = owner;
            Content = content;
            Title = title;
        }
        public DentalToolWindowBase(System.Windows.Window owner, System.Windows.FrameworkElement controlToHold, string title, string keywordWindowPosition)
        {
            Owner = owner;
            Control = controlToHold as System.Windows.Controls.Control;
            Title = title;
            KeywordWindowPosition = keywordWindowPosition;
        }
        public System.Windows.Controls.Control Control { get; protected set; }
        public string KeywordWindowPosition { get; protected set; }
        public bool ShowTitleBar { get; set; }
        public bool DockingAllowed { get; set; }
        public DentalConfig.AnchorPositon AnchorPositon { get; set; }
        public int XOffset { get; set; }
        public int YOffset { get; set; }
        public int TitlebarHeight { get; set; }
        public bool IsClosingEventRunning { get; protected set; }
        public void UpdateAnchorFromWindowPosition(bool ignoreOldPositionInformationFromSerialization) { }
        public void CalculateAndPositionAsStickyChildWindow() { }
        protected System.Windows.Controls.Primitives.ToggleButton _hotKeysButton;
        protected System.Windows.Input.KeyBinding hotKeysKeyBinding;
        protected bool OnClosing_Check_CancelCloseOrReEmitClosingEventWhenDoWPFRedrawEventsActive { get; set; }
        protected bool CancelCloseOrReEmitClosingEventWhenDoWPFRedrawEventsActive(System.ComponentModel.CancelEventArgs e, bool checkCancel, bool reEmit) { return false; }
        protected void CreateKeyPressedCommandAndInitializeKeyBindings(System.Windows.Window window) { }
        protected void HotKeysButton_IsVisibleChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e) { }
        protected void HotKeysButton_Checked(object sender, System.Windows.RoutedEventArgs e) { }
        protected void HotKeysButton_Unchecked(object sender, System.Windows.RoutedEventArgs e) { }
        protected void ToggleHotkeysCommandBindingKeyPressedCommand_Executed(object parameter) { }
        protected void ToggleHotKeysButton() { }
    }
}
