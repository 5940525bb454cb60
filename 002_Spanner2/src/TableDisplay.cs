using System.Windows;
using System.Windows.Controls;

namespace Spanner2;

/// <summary>
/// Shows a report table of the main window's Report tab.
/// </summary>
public class TableDisplay : UserControl
{
    public static readonly DependencyProperty TableProperty = DependencyProperty.Register(nameof(Table), typeof(TableDefinitionObj), typeof(TableDisplay));

    public TableDefinitionObj Table
    {
        get => (TableDefinitionObj)GetValue(TableProperty);
        set => SetValue(TableProperty, value);
    }
}
