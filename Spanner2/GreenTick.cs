using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Spanner2;

/// <summary>
/// The green tick that confirms a dialog: a Button showing a tick, so views hook its Click and
/// set its Margin, Padding and Visibility as on any button.
/// </summary>
public class GreenTick : Button
{
    public GreenTick()
    {
        Content = "\u2714";
        Foreground = Brushes.Green;
        FontSize = 16;
        FontWeight = FontWeights.Bold;
        MinWidth = 32;
        MinHeight = 28;
        ToolTip = "OK";
    }
}
