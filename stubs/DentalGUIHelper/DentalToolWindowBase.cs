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
    }
}
