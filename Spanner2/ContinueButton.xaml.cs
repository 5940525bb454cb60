/*
 * Wraps a button in a user control and re-raises its click as the control's own Click event,
 * passing the control as sender.
 */
using System.Windows;
using System.Windows.Controls;

namespace Spanner2
{
    /// <summary>
    /// Interaction logic for ContinueButton.xaml
    /// </summary>
    public partial class ContinueButton : UserControl
    {
        public ContinueButton()
        {
            InitializeComponent();
        }
        public event RoutedEventHandler Click;
        private void Button_ContinueButton_Click(object sender, RoutedEventArgs e)
        {
            if (Click != null)
                Click(this, e);
        }
    }


}
