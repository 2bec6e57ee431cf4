// Stands in for WPFSpark's ToggleSwitch (WPFSpark.ToggleSwitch), a switch control that is not
// served as a package. Only the members the XAML and code use are here.
using System.Windows;
using System.Windows.Controls.Primitives;

namespace WPFSpark
{
    /// <summary>
    /// Stand-in for WPFSpark's ToggleSwitch (the package is not served): a ToggleButton that shows
    /// CheckedText while on and UncheckedText while off. IsChecked, Checked, Unchecked and Click
    /// are the ToggleButton's own.
    /// </summary>
    public class ToggleSwitch : ToggleButton
    {
        public static readonly DependencyProperty CheckedTextProperty = DependencyProperty.Register(
            "CheckedText", typeof(string), typeof(ToggleSwitch), new PropertyMetadata("ON", OnTextChanged));

        public static readonly DependencyProperty UncheckedTextProperty = DependencyProperty.Register(
            "UncheckedText", typeof(string), typeof(ToggleSwitch), new PropertyMetadata("OFF", OnTextChanged));

        public ToggleSwitch()
        {
            Checked += (s, e) => UpdateText();
            Unchecked += (s, e) => UpdateText();
            UpdateText();
        }

        public string CheckedText
        {
            get { return (string)GetValue(CheckedTextProperty); }
            set { SetValue(CheckedTextProperty, value); }
        }

        public string UncheckedText
        {
            get { return (string)GetValue(UncheckedTextProperty); }
            set { SetValue(UncheckedTextProperty, value); }
        }

        private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ToggleSwitch)d).UpdateText();
        }

        private void UpdateText()
        {
            Content = IsChecked == true ? CheckedText : UncheckedText;
        }
    }
}
