/*
 * Handles the custom command using the test text box. Text starting with "Run:" asks for two
 * parameters and passes the rest of the text to the app's automation action. Empty text with no
 * selected document runs the EULA check instead. Any exception goes to the app's error handler.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives; // TextAlignment
using System.Windows.Documents; // FlowDocument & Run
using System.Windows.Input;
using static Spanner2.AppObj;
using Microsoft.Win32; // OpenFileDialog & SaveFileDialog
using LiveChartsCore;
using static System.Collections.Specialized.BitVector32;
using System.Text.Json;
using Microsoft.Identity.Client;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using System.CodeDom;
using System.Windows.Media.TextFormatting;
using System.CodeDom.Compiler;
using Task = System.Threading.Tasks.Task;

namespace Spanner2
{
    public partial class MainWindow : Window
    {

        /// <summary>
        /// The method is async void, so the catch below is the only place its exceptions are
        /// handled.
        /// </summary>
        public async void CustomCommandBinding_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                if (!string.IsNullOrEmpty(TextBox_Test.Text))
                {
                    // Non-empty text that does not start with "Run:" does nothing.
                    if (TextBox_Test.Text.StartsWith("Run:"))
                    {
                        InputStringDialog input1 = new InputStringDialog("Command", "Parameter 1", false);
                        input1.ShowDialog();
                        // The second prompt is shown even when the first was cancelled.
                        InputStringDialog input2 = new InputStringDialog("Command", "Parameter 2", false);
                        input2.ShowDialog();
                        // Substring(4) drops the "Run:" prefix, so "Run:Export" passes "Export". A
                        // cancelled prompt passes an empty parameter.
                        SpannerApp.RunAutomationAction(new StringStringStringObj { String1 = TextBox_Test.Text.Substring(4), String2 = input1.DialogResult == true ? input1.InputtedText : string.Empty, String3 = input2.DialogResult == true ? input2.InputtedText : string.Empty });
                    }
                }
                else if (SpannerApp.SelectedDocument == null)
                {
                    SpannerApp.CheckAndOpenEULA();
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }
    }
}
