// Stand-in for the host program's DentalBaseDotNet.WeakReferenceT; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet
{
    public class WeakReferenceT<T>
    {
        private readonly System.WeakReference _reference;
        public WeakReferenceT(T target)
        {
            _ref = new System.WeakReference(target);
        }
        public T Target => (T)_ref.Target;
        private readonly System.WeakReference _ref;
        public bool IsAlive => _ref.IsAlive;
    }
}
