/*
 * Draws a gray hint as the background of an empty TextBox or PasswordBox, set through the attached
 * Hint property; the hint disappears as soon as text is entered.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace JallaLor.Styles
{
    /// <summary>
    ///     Подсказка (hint) в пустом TextBox или PasswordBox, нарисованная фоном поля.
    /// </summary>
    public static class TextBoxEx
    {
        private static readonly DependencyProperty HintProperty =
            DependencyProperty.RegisterAttached("Hint", typeof(string), typeof(TextBoxEx),
                new PropertyMetadata(null, Hint_Changed));

        public static void SetHint(DependencyObject element, string value)
        {
            element.SetValue(HintProperty, value);
        }

        private static void Hint_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is TextBox textBox)
            {
                // Detaching first keeps a repeated hint change from adding a second handler.
                textBox.TextChanged -= UpdateHint;
                textBox.TextChanged += UpdateHint;
            }
            else if (d is PasswordBox passwordBox)
            {
                passwordBox.PasswordChanged -= UpdateHint;
                passwordBox.PasswordChanged += UpdateHint;
            }

            // Applies the hint at once, before the first text change.
            UpdateHint(d, null);
        }

        private static void UpdateHint(object sender, RoutedEventArgs e)
        {
            var control = (Control) sender;
            var isEmpty = control is TextBox textBox ? textBox.Text == "" : ((PasswordBox) control).Password == "";
            // A new brush is built on each change to empty, with Stretch None so the text keeps
            // its size and stays left-aligned.
            if (isEmpty)
                control.Background = new VisualBrush(new TextBlock
                {
                    Text = (string) control.GetValue(HintProperty),
                    Foreground = Brushes.Gray,
                    Margin = new Thickness(3, 0, 0, 0)
                }) {Stretch = Stretch.None, AlignmentX = AlignmentX.Left};
            else
                control.ClearValue(Control.BackgroundProperty);
        }
    }
}
