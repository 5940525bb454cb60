using System.Windows;
using System.Windows.Controls;

namespace Spanner2
{
    /// <summary>
    /// A small dialog that shows a message and one button per option, and gives back the text of
    /// the option chosen (empty when the dialog is closed without a choice).
    /// </summary>
    public static class DynamicOptionsDialog
    {
        public static string Show(Window owner, string title, string message, string[] options)
        {
            string chosen = string.Empty;
            var window = new Window
            {
                Title = title,
                Owner = owner,
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            };
            var panel = new StackPanel { Margin = new Thickness(12) };
            if (!string.IsNullOrEmpty(message))
            {
                panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, MaxWidth = 400, Margin = new Thickness(0, 0, 0, 8) });
            }
            foreach (string option in options)
            {
                var button = new Button { Content = option, MinWidth = 200, Margin = new Thickness(0, 2, 0, 2), Padding = new Thickness(8, 2, 8, 2) };
                button.Click += (_, _) =>
                {
                    chosen = option;
                    window.DialogResult = true;
                };
                panel.Children.Add(button);
            }
            window.Content = panel;
            window.ShowDialog();
            return chosen;
        }
    }
}
