// Small working replacement for the Xceed WPF toolkit's PropertyGrid (the toolkit is not served here):
// lists the public properties of SelectedObject by name, one row each; a property that can be written
// and converted from text is edited in a text box and written back when the box loses focus.
[assembly: System.Windows.Markup.XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    public class PropertyGrid : System.Windows.Controls.UserControl
    {
        private readonly System.Windows.Controls.Grid _grid = new System.Windows.Controls.Grid();
        private object _selectedObject;

        public PropertyGrid()
        {
            _grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
            _grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
            Content = new System.Windows.Controls.ScrollViewer { Content = _grid };
        }

        public object SelectedObject
        {
            get { return _selectedObject; }
            set { _selectedObject = value; Fill(); }
        }

        private void Fill()
        {
            _grid.Children.Clear();
            _grid.RowDefinitions.Clear();
            if (_selectedObject == null)
                return;
            // Every public readable instance property gets a row, ungrouped and in reflection
            // order, including properties marked Browsable(false), unlike the Xceed grid, which
            // hides those and groups rows by category.
            foreach (var pi in _selectedObject.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
            {
                if (!pi.CanRead || pi.GetIndexParameters().Length > 0)
                    continue;
                object value;
                try { value = pi.GetValue(_selectedObject); }
                catch (System.Exception) { continue; }
                int row = _grid.RowDefinitions.Count;
                _grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
                var name = new System.Windows.Controls.TextBlock { Text = pi.Name, Margin = new System.Windows.Thickness(2) };
                var converter = System.ComponentModel.TypeDescriptor.GetConverter(pi.PropertyType);
                var box = new System.Windows.Controls.TextBox { Text = System.Convert.ToString(value), Margin = new System.Windows.Thickness(2) };
                box.IsReadOnly = !pi.CanWrite || converter == null || !converter.CanConvertFrom(typeof(string));
                var target = _selectedObject;
                box.LostFocus += (s, e) =>
                {
                    if (box.IsReadOnly)
                        return;
                    try { pi.SetValue(target, converter.ConvertFromString(box.Text)); }
                    catch (System.Exception) { box.Text = System.Convert.ToString(pi.GetValue(target)); }
                };
                System.Windows.Controls.Grid.SetRow(name, row);
                System.Windows.Controls.Grid.SetRow(box, row);
                System.Windows.Controls.Grid.SetColumn(box, 1);
                _grid.Children.Add(name);
                _grid.Children.Add(box);
            }
        }
    }
}
