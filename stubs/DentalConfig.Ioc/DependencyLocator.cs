// Stand-in for the host program's DentalConfig.Ioc.DependencyLocator; it declares what DentalHelperLib uses of it.
namespace DentalConfig.Ioc
{
    public class DependencyLocator
    {
        public static T GetDependency<T>()
        {
            object o;
            return Dependencies.TryGetValue(typeof(T), out o) ? (T)o : default(T);
        }
        public static void Register<T>(T instance) { Dependencies[typeof(T)] = instance; }
        /// <summary>Services a caller registers by type; an unregistered one is null.</summary>
        public static System.Collections.Generic.Dictionary<System.Type, object> Dependencies { get; } = new System.Collections.Generic.Dictionary<System.Type, object>();
    }
}
