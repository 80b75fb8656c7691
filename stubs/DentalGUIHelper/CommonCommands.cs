// Stand-in for the host program's DentalGUIHelper.CommonCommands; it declares what DentalHelperLib uses of it.
namespace DentalGUIHelper
{
    public class CommonCommands
    {
        public static System.Windows.Input.ICommand WindowPreviewMouseDown { get; set; } = new RelayCommand(o => { });
    }
}
