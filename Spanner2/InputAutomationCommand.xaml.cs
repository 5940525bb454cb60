/*
 * A dialog for picking an automation command from a list sorted by its first entry, with a text
 * box that narrows the list. Each command is a list of strings. Selecting one copies entry 0 into
 * InputAutomation.String1 and entries 1 and 2 into AutomationInfo for display. Typing rebuilds
 * autoFilter, which the CollectionViewSource filter reads whenever the view is refreshed. The
 * green tick or Enter closes the dialog with true, and the red cross or Escape closes it with
 * false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace Spanner2;

public partial class InputAutomationCommand : Window
{
    public StringStringStringObj InputAutomation { get; set; } = null!;
    public List<List<string>> InputAutomationList { get; set; } = null!;
    public StringStringStringObj AutomationInfo { get; set; } = null!;
    /// <summary>
    /// Holds the search tokens from the text box; when it is empty, every command passes the
    /// filter.
    /// </summary>
    public List<string> autoFilter;

    public InputAutomationCommand()
    {
        InitializeComponent();

        try
        {
            InputAutomation = new StringStringStringObj() { String1 = string.Empty, String2 = string.Empty, String3 = string.Empty };
            InputAutomationList = [.. SpannerFunctions.AutomationCommands().OrderBy(x => x[0])];
            AutomationInfo = new StringStringStringObj();
            autoFilter = [];
            DataContext = this;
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
            // DialogResult can only be set on a window shown with ShowDialog; otherwise the
            // exception goes to ProcessError.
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

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        try
        {
            if (e.Key == Key.Escape)
            {
                DialogResult = false;
                Close();
            }
            else if (e.Key == Key.Enter)
            {
                DialogResult = true;
                Close();
            }
        }
        catch (System.Exception createException)
        {
            MainWindow.SharedApp.ProcessError(createException);
        }
    }

    private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        try
        {
            if (sender is ComboBox comboBox)
            {
                // A command needs entries 0 to 2. A null or non-list selection, such as a cleared
                // choice, blanks all three strings instead.
                if (comboBox.SelectedValue is List<string> command)
                {
                    InputAutomation.String1 = command[0];
                    AutomationInfo.String2 = command[1];
                    AutomationInfo.String3 = command[2];
                }
                else
                {
                    InputAutomation.String1 = string.Empty;
                    AutomationInfo.String2 = string.Empty;
                    AutomationInfo.String3 = string.Empty;
                }
            }
        }
        catch (System.Exception createException)
        {
            MainWindow.SharedApp.ProcessError(createException);
        }
    }

    /// <summary>
    /// An item passes when there are no tokens, or when its entry 0 contains every token, ignoring
    /// case. For example, the tokens "set col" accept "SetColumn" but not "SetRow".
    /// </summary>
    private void CollectionViewSource_Filter(object sender, FilterEventArgs e)
        => e.Accepted = autoFilter.Count == 0 || autoFilter.All(af => ((List<string>)e.Item)[0].Contains(af, StringComparison.OrdinalIgnoreCase));

    private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        try
        {
            if (sender is TextBox textBox)
            {
                // Splitting on single spaces leaves empty pieces between repeated spaces. These
                // are dropped, so "a  b" yields two tokens and blank text yields none.
                autoFilter = [.. textBox.Text.Split(" ").Where(s => !string.IsNullOrEmpty(s))];

                if (Resources["CollectionViewSource_Automations"] is object)
                {
                    if (Resources["CollectionViewSource_Automations"] is CollectionViewSource collectionViewSource)
                    {
                        if (collectionViewSource.View != null)
                        {
                            // The filter runs only when the view refreshes, so without this call
                            // the list would not follow the new tokens.
                            collectionViewSource.View.Refresh();
                        }
                    }
                }
            }
        }
        catch (System.Exception createException)
        {
            MainWindow.SharedApp.ProcessError(createException);
        }
    }
}
