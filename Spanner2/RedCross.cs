/*
 * A user control that re-raises its inner button's click as its own Click event, with the control
 * itself as the sender.
 */
using System.Windows;
using System.Windows.Controls;

namespace Spanner2;

/// <summary>
/// Interaction logic for RedCross.xaml
/// </summary>
public partial class RedCross : UserControl
{
    public RedCross()
    {
        InitializeComponent();
    }
    public event RoutedEventHandler Click;
    private void Button_Red_Cross_Click(object sender, RoutedEventArgs e) => Click?.Invoke(this, e);
}
