using System.Windows;
using System.Windows.Controls;

namespace Spanner2
{
    /// <summary>
    /// A small window shown while a product library interface connects to its source.
    /// </summary>
    public class ConnectingX : Window
    {
        public ConnectingX()
        {
            Title = "Spanner";
            Width = 260;
            Height = 110;
            ResizeMode = ResizeMode.NoResize;
            WindowStyle = WindowStyle.ToolWindow;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Topmost = true;
            Content = new TextBlock
            {
                Text = "Connecting...",
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
        }
    }
}
