using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Spanner2;

/// <summary>
/// A colour swatch that opens the system colour dialog. Colour is the colour as text
/// ("#AARRGGBB"), bound two-way by default; ColourChanged is raised after the user picks one.
/// When the picker edits an object of a planogram directly, the planogram is told the change
/// comes from the picker, so the object's setter records it for undo.
/// </summary>
public class ColourPicker : UserControl
{
    public static readonly DependencyProperty ColourProperty = DependencyProperty.Register(nameof(Colour), typeof(string), typeof(ColourPicker),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnColourChanged));

    public static readonly RoutedEvent ColourChangedEvent = EventManager.RegisterRoutedEvent(nameof(ColourChanged), RoutingStrategy.Bubble,
        typeof(RoutedEventHandler), typeof(ColourPicker));

    private readonly Border swatch = new Border { BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(2) };

    public string Colour
    {
        get => (string)GetValue(ColourProperty);
        set => SetValue(ColourProperty, value);
    }

    public event RoutedEventHandler ColourChanged
    {
        add => AddHandler(ColourChangedEvent, value);
        remove => RemoveHandler(ColourChangedEvent, value);
    }

    public ColourPicker()
    {
        MinWidth = 24;
        MinHeight = 18;
        Button button = new Button { Content = swatch, Padding = new Thickness(2), Background = Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand };
        button.Click += (s, e) => PickColour();
        Content = button;
    }

    private static void OnColourChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
    {
        if (obj is ColourPicker picker)
        {
            picker.swatch.Background = ToBrush(e.NewValue as string);
        }
    }

    private static Brush ToBrush(string colour)
    {
        try
        {
            return string.IsNullOrEmpty(colour) ? Brushes.Transparent : new SolidColorBrush((Color)ColorConverter.ConvertFromString(colour));
        }
        catch (System.FormatException)
        {
            return Brushes.Transparent;
        }
    }

    private void PickColour()
    {
        using System.Windows.Forms.ColorDialog dialog = new System.Windows.Forms.ColorDialog { FullOpen = true, AnyColor = true };
        if (ToBrush(Colour) is SolidColorBrush current)
        {
            dialog.Color = System.Drawing.Color.FromArgb(current.Color.A, current.Color.R, current.Color.G, current.Color.B);
        }
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
        {
            return;
        }
        string picked = Color.FromArgb(255, dialog.Color.R, dialog.Color.G, dialog.Color.B).ToString();
        if (picked == Colour)
        {
            return;
        }
        if (DataContext is PhysicalObj physical && physical.Planogram != null)
        {
            physical.Planogram.editting = "ColourPicker";
        }
        // SetCurrentValue keeps the binding (an editor's OneWay binding names the property it changes).
        SetCurrentValue(ColourProperty, picked);
        RaiseEvent(new RoutedEventArgs(ColourChangedEvent, this));
    }
}
