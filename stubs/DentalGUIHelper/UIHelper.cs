// Stand-in for the host program's DentalGUIHelper.UIHelper; it declares what DentalHelperLib uses of it.
namespace DentalGUIHelper
{
    public class UIHelper
    {
        public static System.Collections.Generic.List<T> FindElementsOfClassTypeInVisualTreeAsT<T>(System.Windows.DependencyObject root) where T : System.Windows.DependencyObject { return new System.Collections.Generic.List<T>(); }
        // Walks the WPF visual tree from root and collects the elements whose type matches.
        public static System.Collections.Generic.List<System.Windows.DependencyObject> VisualTreeFindDependencyObjectsOfSameType(System.Windows.DependencyObject root, System.Type type, bool includeRoot, int maxDepth, int maxCount, bool typeIsNotExactMatch, bool itemTypeIsParent, int depth)
        {
        var result = new System.Collections.Generic.List<System.Windows.DependencyObject>();
        if (root == null || depth > maxDepth || result.Count >= maxCount) return result;
        if (includeRoot && (typeIsNotExactMatch ? type.IsInstanceOfType(root) : type.IsAssignableFrom(root.GetType()))) result.Add(root);
        int n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < n && result.Count < maxCount; i++) result.AddRange(VisualTreeFindDependencyObjectsOfSameType(System.Windows.Media.VisualTreeHelper.GetChild(root, i), type, true, maxDepth, maxCount - result.Count, typeIsNotExactMatch, itemTypeIsParent, depth + 1));
        return result;
        }
        public static bool HasDependencyPropertyBinding(System.Windows.DependencyObject target, System.Windows.DependencyProperty property)
        {
            return target != null && System.Windows.Data.BindingOperations.IsDataBound(target, property);
        }
    }
}
