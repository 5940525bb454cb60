/*
 * Debug window that reads a command and two parameter strings from its text boxes and hands them
 * to the shared app's automation runner when the button is clicked.
 */
using System;
using System.Windows;

namespace Spanner2
{
    public partial class DebugAutomationCommandX : Window
    {
        public DebugAutomationCommandX()
        {
            InitializeComponent();
        }

        private void JellyButton_Click(object sender, RoutedEventArgs e)
        {
            // Exceptions from running the action go to the shared error handler rather than
            // escaping the click handler.
            try
            {
                MainWindow.SharedApp.RunAutomationAction(new StringStringStringObj(TextBox_Command.Text, TextBox_P1.Text, TextBox_P2.Text));
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
    }
}
