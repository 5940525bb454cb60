/*
 * A styled button control that shows its text in an inner text block and raises its own Click,
 * with this control as sender, when the inner button is clicked. ButtonText and ButtonWidth are
 * dependency properties whose change callbacks push their values into TextBlock_Text and
 * Grid_Gradient. PreText and PostText place extra elements before and after the text. A Content
 * coercion keeps the inner button as the control's content.
 */
using System.Windows;
using System.Windows.Controls;

namespace Spanner2;

public partial class JellyButton : UserControl
{
    private UIElement? preText;
    private UIElement? postText;

    private static FrameworkPropertyMetadata ButtonTextMetaData = new FrameworkPropertyMetadata(null,
        FrameworkPropertyMetadataOptions.AffectsRender, new PropertyChangedCallback(OnButtonTextChanged));

    public static readonly DependencyProperty ButtonTextProperty = DependencyProperty.Register(nameof(ButtonText),
        typeof(string), typeof(JellyButton), ButtonTextMetaData);

    public string ButtonText
    {
        get => (string)GetValue(ButtonTextProperty);
        set => SetValue(ButtonTextProperty, value);
    }

    private static void OnButtonTextChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
    {
        try
        {
            if (obj != null)
            {
                if (obj is JellyButton jelly)
                {
                    // Only string values are copied, so setting ButtonText to null leaves the last
                    // text shown.
                    if (e.NewValue is string buttonText)
                    {
                        jelly.TextBlock_Text.Text = buttonText;
                    }
                }
            }
        }
        catch (System.Exception exception)
        {
            _ = MessageBox.Show(exception.Message);
        }
    }

    /// <summary>
    /// The 50.0 default does not run the callback, so Grid_Gradient keeps its XAML width until
    /// ButtonWidth is set.
    /// </summary>
    private static FrameworkPropertyMetadata ButtonWidthMetaData = new FrameworkPropertyMetadata(50.0,
        FrameworkPropertyMetadataOptions.AffectsRender, new PropertyChangedCallback(OnButtonWidthChanged));

    public static readonly DependencyProperty ButtonWidthProperty = DependencyProperty.Register(nameof(ButtonWidth),
        typeof(double), typeof(JellyButton), ButtonWidthMetaData);

    public double ButtonWidth
    {
        get => (double)GetValue(ButtonWidthProperty);
        set => SetValue(ButtonWidthProperty, value);
    }

    private static void OnButtonWidthChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
    {
        try
        {
            if (obj != null)
            {
                if (obj is JellyButton jelly)
                {
                    if (e.NewValue is double d)
                    {
                        jelly.Grid_Gradient.Width = d;
                    }
                }
            }
        }
        catch (System.Exception exception)
        {
            _ = MessageBox.Show(exception.Message);
        }
    }

    public UIElement? PreText
    {
        get => preText;
        set
        {
            // The element is added only if it is not already in the panel. An earlier element
            // stays in the panel beside a new one, while preText tracks only the latest.
            if (!BeforeText.Children.Contains(value))
            {
                BeforeText.Children.Add(value);
            }

            preText = value;
        }
    }

    public UIElement? PostText
    {
        get => postText;
        set
        {
            if (!AfterText.Children.Contains(value))
            {
                AfterText.Children.Add(value);
            }

            postText = value;
        }
    }

    public JellyButton()
    {
        InitializeComponent();
    }

    /// <summary>
    /// A view that sets Content (text or a binding) gives the button its text: Content is coerced back to the inner button,
    /// which raises Click, so the view's value (and a binding's later values) only change the text.
    /// </summary>
    static JellyButton()
    {
        ContentProperty.OverrideMetadata(typeof(JellyButton), new FrameworkPropertyMetadata(null, null, CoerceContent));
    }

    private static object CoerceContent(DependencyObject obj, object baseValue)
    {
        JellyButton jelly = (JellyButton)obj;
        // Until Button_Jelly is wired by InitializeComponent, and whenever the value is the inner
        // button itself, the value passes through unchanged and the text is left as it is.
        if (jelly.Button_Jelly == null || ReferenceEquals(baseValue, jelly.Button_Jelly))
            return baseValue;
        // Any value is shown through ToString, so Content = 42 displays "42", and null shows empty
        // text.
        jelly.TextBlock_Text.Text = baseValue?.ToString() ?? string.Empty;
        return jelly.Button_Jelly;
    }

    public event RoutedEventHandler? Click;

    private void Button_Jelly_Click(object sender, RoutedEventArgs e) => Click?.Invoke(this, e);
}
