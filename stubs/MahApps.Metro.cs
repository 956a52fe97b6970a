// Stand-in for MahApps.Metro (not served by any registry): the window, the toggle switch, the
// colour picker and the modal message that MeterUP calls, written from its callers.
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
    }

    // On/off switch; IsOn binds two-way by default, Toggled is raised when the user switches it.
    public class ToggleSwitch : CheckBox
    {
        public static readonly DependencyProperty IsOnProperty = DependencyProperty.Register("IsOn", typeof(bool), typeof(ToggleSwitch),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((ToggleSwitch)d).IsChecked = (bool)e.NewValue));
        public bool IsOn
        {
            get { return (bool)GetValue(IsOnProperty); }
            set { SetValue(IsOnProperty, value); }
        }
        public event RoutedEventHandler Toggled;

        public ToggleSwitch()
        {
            IsChecked = false;
        }
        protected override void OnClick()
        {
            base.OnClick();
            IsOn = IsChecked == true;
            Toggled?.Invoke(this, new RoutedEventArgs());
        }
    }

    // Picks one of the named WPF colours; SelectedColor binds two-way by default,
    // SelectedColorChanged is raised when the user picks another colour.
    public class ColorPicker : ComboBox
    {
        public static readonly DependencyProperty SelectedColorProperty = DependencyProperty.Register("SelectedColor", typeof(Color?), typeof(ColorPicker),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) =>
            {
                ColorPicker p = (ColorPicker)d;
                p.SelectedItem = p.Items.Cast<ComboBoxItem>().FirstOrDefault(i => Equals(i.Tag, e.NewValue)) ?? p.item(e.NewValue?.ToString(), e.NewValue as Color?);
            }));
        public Color? SelectedColor
        {
            get { return (Color?)GetValue(SelectedColorProperty); }
            set { SetValue(SelectedColorProperty, value); }
        }
        public event RoutedPropertyChangedEventHandler<Color?> SelectedColorChanged;

        public ColorPicker()
        {
            foreach (var c in typeof(Colors).GetProperties())
            {
                item(c.Name, (Color)c.GetValue(null));
            }
        }
        private ComboBoxItem item(string name, Color? c)
        {
            var i = new ComboBoxItem { Content = name, Tag = c, Background = new SolidColorBrush(c ?? Colors.Transparent) };
            Items.Add(i);
            return i;
        }
        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            Color? old = SelectedColor;
            if (SelectedItem is ComboBoxItem i && !Equals(old, i.Tag))
            {
                SelectedColor = (Color?)i.Tag;
                SelectedColorChanged?.Invoke(this, new RoutedPropertyChangedEventArgs<Color?>(old, SelectedColor));
            }
        }
    }
}

namespace MahApps.Metro.Controls.Dialogs
{
    public static class DialogManager
    {
        public static void ShowModalMessageExternal(this MetroWindow window, string title, string message)
        {
            MessageBox.Show(window, message, title);
        }
    }
}
