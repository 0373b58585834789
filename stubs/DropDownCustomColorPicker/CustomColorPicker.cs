// Stand-in for DropDownCustomColorPicker.CustomColorPicker: a drop-down of the named colours of System.Windows.Media.Colors.
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace DropDownCustomColorPicker
{
    public delegate void SelectedColorChangedHandler(Color color);

    public class CustomColorPicker : UserControl
    {
        private readonly ComboBox _comboBox = new ComboBox();
        private Color _selectedColor;

        public event SelectedColorChangedHandler SelectedColorChanged;

        public CustomColorPicker()
        {
            foreach (var property in typeof(Colors).GetProperties(BindingFlags.Public | BindingFlags.Static))
                _comboBox.Items.Add(NewItem((Color)property.GetValue(null, null), property.Name));
            _comboBox.SelectionChanged += (sender, e) =>
            {
                var item = _comboBox.SelectedItem as ComboBoxItem;
                if (item != null) SelectedColor = (Color)item.Tag;
            };
            Content = _comboBox;
        }

        public Color SelectedColor
        {
            get { return _selectedColor; }
            set
            {
                _selectedColor = value;
                var item = _comboBox.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (Color)i.Tag == value);
                if (item == null)
                    _comboBox.Items.Add(item = NewItem(value, value.ToString()));
                if (_comboBox.SelectedItem != item)
                    _comboBox.SelectedItem = item;
                if (SelectedColorChanged != null) SelectedColorChanged(value);
            }
        }

        private static ComboBoxItem NewItem(Color color, string name)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(new Rectangle { Width = 16, Height = 16, Margin = new Thickness(0, 0, 4, 0), Fill = new SolidColorBrush(color), Stroke = Brushes.Black });
            panel.Children.Add(new TextBlock { Text = name });
            return new ComboBoxItem { Content = panel, Tag = color };
        }
    }
}
