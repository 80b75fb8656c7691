// Stand-in for the host program's DentalConfig.DisposableAction; it declares what DentalHelperLib uses of it.
namespace DentalConfig
{
    public class DisposableAction : System.IDisposable
    {
        private System.Action _action;
        public DisposableAction(System.Action action, string name) { _action = action; }
        public void Dispose() { var action = _action; _action = null; action?.Invoke(); }
    }
}
