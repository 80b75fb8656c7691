// Stand-in for the host program's DentalGUIHelper.RelayCommand; it declares what DentalHelperLib uses of it.
namespace DentalGUIHelper
{
    public class RelayCommand : System.Windows.Input.ICommand
    {
        private readonly System.Action<object> _execute;
        public RelayCommand(System.Action<object> execute) { _execute = execute; }
        public event System.EventHandler CanExecuteChanged;
        public bool CanExecute(object parameter) { return true; }
        public void Execute(object parameter) { _execute(parameter); }
    }
}
