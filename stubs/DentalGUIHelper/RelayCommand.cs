// Stand-in for the host program's DentalGUIHelper.RelayCommand; it declares what DentalHelperLib uses of it.
namespace DentalGUIHelper
{
    public class RelayCommand : System.Windows.Input.ICommand
    {
        private readonly System.Action<object> _execute;

        private readonly System.Predicate<object> _canExecute;

        public RelayCommand(System.Action<object> execute)
        {
            _execute = execute;
        }

        public RelayCommand(System.Action<object> execute, System.Predicate<object> canExecute)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event System.EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return _canExecute == null || _canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }
    }
}
