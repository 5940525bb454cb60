/*
 * Shows a message and a progress bar value; both setters run their update on the window's
 * dispatcher thread, so other threads can call them.
 */
using System.Windows;
using System.Windows.Controls;

namespace Spanner2
{
    /// <summary>
    /// Interaction logic for ProgressWindow.xaml
    /// </summary>
    public partial class ProgressWindow : Window
    {
        public ProgressWindow()
        {
            InitializeComponent();

        }

        public void SetMessage(string message)
        {
            // Invoke blocks the caller until the dispatcher runs this update at Background
            // priority.
            Dispatcher.Invoke(() =>
            {
                TextBlock_Message.Text = message;
            }, System.Windows.Threading.DispatcherPriority.Background);
        }

        public void SetProgress(double val)
        {
            Dispatcher.Invoke(() =>
            {
                ProgressBar_X.Value = val;
            }, System.Windows.Threading.DispatcherPriority.Background);
        }
    }
}
