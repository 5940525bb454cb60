/*
 * A test window that sends either a numbered connection test or a named-model prompt through
 * AIObjects and shows the reply in TextBox_Response, with the remaining credits shown in
 * TextBlock_Credits when the window opens. The async methods are started without being awaited.
 * Each one catches its own exceptions, puts the message in the response box and copies the stack
 * trace to the clipboard, updating the controls through the application dispatcher.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Spanner2
{
    /// <summary>
    /// Lightweight AI test window for Spanner.
    /// Uses AIObjects to exercise the AI pipeline.
    /// </summary>
    public partial class AITestX : Window
    {
        public AITestX()
        {
            InitializeComponent();

#pragma warning disable CS4014
            // The credit check runs without being awaited, so the window opens before the count
            // arrives, and a failure shows in the response box instead of stopping construction.
            CheckCredits();
#pragma warning restore CS4014
        }

        private void JellyButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The box is cleared first because the new result arrives later, so an old reply
                // is not left showing next to the new request.
                TextBox_Response.Text = string.Empty;

                // An empty or all-whitespace route does nothing at all.
                if (TextBox_Route.Text.Length > 0 && !string.IsNullOrWhiteSpace(TextBox_Route.Text))
                {
                    // A positive integer such as "3" runs the numbered test. "0", "-2" or any
                    // non-numeric text is treated as a model route instead.
                    if (int.TryParse(TextBox_Route.Text, out int result) && result > 0)
                    {
#pragma warning disable CS4014
                        TestConnection(result);
#pragma warning restore CS4014
                    }
                    else
                    {
#pragma warning disable CS4014
                        TestModelConnection();
#pragma warning restore CS4014
                    }
                }
            }
            catch (Exception ex)
            {
                // This only catches failures raised before each test reaches its first await;
                // errors after that are handled inside the test methods.
                TextBox_Response.Text = $"{ex.Message}";
                Clipboard.SetText(ex.StackTrace);
            }
        }

        private async Task TestConnection(int i)
        {
            string response;
            try
            {
                // The raw flag is true only when the second entry of ComboBox_Raw is selected.
                response = await AIObjects.TestConnection(i, ComboBox_Raw.SelectedIndex == 1);

                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    TextBox_Response.Text = response;
                }));

                System.Threading.Thread.Sleep(100);
            }
            catch (Exception ex)
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    TextBox_Response.Text = $"{ex.Message}";
                    Clipboard.SetText(ex.StackTrace);
                }));
            }
        }

        /// <summary>
        /// Test a specific model with an optional custom prompt.
        /// </summary>
        private async Task TestModelConnection()
        {
            string response;
            try
            {
                // Only the route is trimmed; the model name, region and prompt are passed exactly
                // as typed.
                response = await AIObjects.TestModelResponse(
                    TextBox_Route.Text.Trim(),
                    TextBox_ModelName.Text,
                    TextBox_Region.Text,
                    TextBox_Prompt.Text,
                    ComboBox_Raw.SelectedIndex == 1);

                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    TextBox_Response.Text = response;
                }));

                System.Threading.Thread.Sleep(100);
            }
            catch (Exception ex)
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    TextBox_Response.Text = $"{ex.Message}";
                    Clipboard.SetText(ex.StackTrace);
                }));
            }
        }

        private async Task CheckCredits()
        {
            try
            {
                // The count is read before the dispatcher call, so only the text update runs on
                // the UI thread.
                int credits = await AIObjects.GetRemainingCredits();

                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    TextBlock_Credits.Text = $"credits: {credits}";
                }));
            }
            catch (Exception ex)
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    TextBox_Response.Text = $"{ex.Message}";
                    Clipboard.SetText(ex.StackTrace);
                }));
            }
        }
    }
}
