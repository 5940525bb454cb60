/*
 * A modal prompt that asks for one string, in either a single-line layout or a taller wrapping
 * layout chosen at construction. The layout choice is kept as the InputWrap string, and the key
 * handlers check it so that Enter accepts only in single-line mode. When Enter accepts, the
 * handlers copy the text box into InputtedText before setting DialogResult. Escape and the red
 * cross cancel.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace Spanner2;

public partial class InputStringDialog : Window
{
    public string InputTitle { get; set; } = null!;
    public string InputMessage { get; set; } = null!;
    public string InputtedText { get; set; } = null!;
    public double InputTextHeight { get; set; }
    public string InputWrap { get; set; } = null!;

    public InputStringDialog(string title, string message, bool expectMultiLine)
    {
        InitializeComponent();

        try
        {
            InputTitle = title;
            InputMessage = message;
            InputtedText = string.Empty;
            // Multi-line mode uses a 100-high wrapping box in a 215-high window; otherwise the box
            // is 20 high in a 135-high window, with no wrap.
            InputTextHeight = expectMultiLine ? 100 : 20;
            Height = expectMultiLine ? 215 : 135;
            InputWrap = expectMultiLine ? "Wrap" : "NoWrap";
            DataContext = this;
            // Both keyboard focus and logical focus go to the box, so typing starts there without
            // a click.
            Keyboard.Focus(TextBox_InputBox);
            TextBox_InputBox.Focus();
        }
        catch (System.Exception createException)
        {
            MainWindow.SharedApp.ProcessError(createException);
        }
    }

    private void RedCross_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            DialogResult = false;
            Close();
        }
        catch (System.Exception createException)
        {
            MainWindow.SharedApp.ProcessError(createException);
        }
    }

    private void GreenTick_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            DialogResult = true;
            Close();
        }
        catch (System.Exception createException)
        {
            MainWindow.SharedApp.ProcessError(createException);
        }
    }

    private void Grid_KeyDown(object sender, KeyEventArgs e)
    {
        try
        {
            // In wrapping mode Enter is ignored here, so it does not close the dialog.
            if (e.Key == Key.Enter && InputWrap == "NoWrap")
            {
                InputtedText = TextBox_InputBox.Text;
                // A result that is already true is left as it is before closing.
                if (DialogResult != true)
                {
                    DialogResult = true;
                }
                Close();
            }
        }
        catch (System.Exception createException)
        {
            MainWindow.SharedApp.ProcessError(createException);
        }
    }

    private void TextBox_InputBox_KeyDown(object sender, KeyEventArgs e)
    {
        try
        {
            if (e.Key == Key.Enter && InputWrap == "NoWrap")
            {
                InputtedText = TextBox_InputBox.Text;
                // InputtedText is filled before DialogResult, because setting DialogResult on a
                // modal window closes it.
                DialogResult = true;
                Close();
            }
        }
        catch (System.Exception createException)
        {
            MainWindow.SharedApp.ProcessError(createException);
        }
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        try
        {
            if (e.Key == Key.Escape)
            {
                DialogResult = false;
                Close();
            }
        }
        catch (System.Exception createException)
        {
            MainWindow.SharedApp.ProcessError(createException);
        }
    }

    private void Window_ContentRendered(object sender, EventArgs e)
    {
        try
        {
            // Preselecting existing text lets the first keystroke replace it; an empty box is left
            // alone.
            if (TextBox_InputBox.Text.Length > 0)
            {
                TextBox_InputBox.SelectAll();
            }
        }
        catch (System.Exception createException)
        {
            MainWindow.SharedApp.ProcessError(createException);
        }
    }
}
