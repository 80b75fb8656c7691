using System.Linq;
using System.Windows.Controls;

namespace DentalHelperLib.Animation
{
    /// <summary>
    /// Entry of the animation manager's key-frame tree: one per scene, per animated object and per
    /// key frame, found again by its header text.
    /// </summary>
    public class MenuItem : TreeViewItem
    {
        public MenuItem(string header)
        {
            Header = header;
        }

        /// <summary>
        /// The child entry with this header, or null.
        /// </summary>
        public MenuItem Get(string header)
        {
            return Items.OfType<MenuItem>().FirstOrDefault(item => Equals(item.Header, header));
        }
    }
}
