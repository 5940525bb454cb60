using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Spanner2
{
public partial class RoundedJellyButton : System.Windows.Controls.UserControl
{
    /// <summary>
    /// XAML and bindings set the value through SetValue directly, not through this wrapper. Any
    /// side effects belong in OnButtonTextChanged, not in the setter.
    /// </summary>
    public string ButtonText
    {
        get
        {
            return (string)GetValue(ButtonTextProperty);
        }
        set
        {
            SetValue(ButtonTextProperty, (object)value);
        }
    }

    /// <summary>
    /// Property-changed callbacks do not run for the default value. The template parts keep their
    /// XAML settings until a property is actually set, so defaults here and in the XAML should
    /// agree.
    /// </summary>
    private static void OnButtonTextChanged(System.Windows.DependencyObject obj, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        try
        {
            // A null ButtonText fails the string check, so the text block keeps its previous text
            // instead of clearing.
            if (obj != null && obj is RoundedJellyButton && e.NewValue is string)
            {
                ((RoundedJellyButton)obj).TextBlock_Text.Text = (string)e.NewValue;
            }
        }
        catch (System.Exception ex)
        {
            // Exceptions are shown in a message box rather than propagated to whoever called
            // SetValue.
            System.Windows.MessageBox.Show(ex.Message);
        }
    }

    public string ButtonSubText
    {
        get
        {
            return (string)GetValue(ButtonSubTextProperty);
        }
        set
        {
            SetValue(ButtonSubTextProperty, (object)value);
        }
    }

    private static void OnButtonSubTextChanged(System.Windows.DependencyObject obj, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        try
        {
            if (obj != null && obj is RoundedJellyButton)
            {
                RoundedJellyButton roundedJellyButton = (RoundedJellyButton)obj;
                string text = e.NewValue as string;
                roundedJellyButton.TextBlock_SubText.Text = text;
                // A null or empty sub text collapses the block so it takes no layout space. Any
                // other value makes it visible again.
                roundedJellyButton.TextBlock_SubText.Visibility = (string.IsNullOrEmpty(text) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible);
            }
        }
        catch (System.Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message);
        }
    }

    public double ButtonSubTextFontSize
    {
        get
        {
            return (double)GetValue(ButtonSubTextFontSizeProperty);
        }
        set
        {
            SetValue(ButtonSubTextFontSizeProperty, (object)value);
        }
    }

    private static void OnButtonSubTextFontSizeChanged(System.Windows.DependencyObject obj, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        try
        {
            if (obj != null && obj is RoundedJellyButton && e.NewValue is double)
            {
                ((RoundedJellyButton)obj).TextBlock_SubText.FontSize = (double)e.NewValue;
            }
        }
        catch (System.Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message);
        }
    }

    public System.Windows.TextAlignment ButtonTextAlignment
    {
        get
        {
            return (System.Windows.TextAlignment)GetValue(ButtonTextAlignmentProperty);
        }
        set
        {
            SetValue(ButtonTextAlignmentProperty, (object)value);
        }
    }

    private static void OnButtonTextAlignmentChanged(System.Windows.DependencyObject obj, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        try
        {
            if (obj != null && obj is RoundedJellyButton && e.NewValue is System.Windows.TextAlignment)
            {
                RoundedJellyButton roundedJellyButton = (RoundedJellyButton)obj;
                // One alignment value drives both the main text and the sub text.
                roundedJellyButton.TextBlock_Text.TextAlignment = (System.Windows.TextAlignment)e.NewValue;
                roundedJellyButton.TextBlock_SubText.TextAlignment = (System.Windows.TextAlignment)e.NewValue;
            }
        }
        catch (System.Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message);
        }
    }

    public double ButtonWidth
    {
        get
        {
            return (double)GetValue(ButtonWidthProperty);
        }
        set
        {
            SetValue(ButtonWidthProperty, (object)value);
        }
    }

    private static void OnButtonWidthChanged(System.Windows.DependencyObject obj, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        try
        {
            if (obj != null && obj is RoundedJellyButton && e.NewValue is double)
            {
                ((RoundedJellyButton)obj).Grid_Gradient.Width = (double)e.NewValue;
            }
        }
        catch (System.Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message);
        }
    }

    public double ButtonHeight
    {
        get
        {
            return (double)GetValue(ButtonHeightProperty);
        }
        set
        {
            SetValue(ButtonHeightProperty, (object)value);
        }
    }

    private static void OnButtonHeightChanged(System.Windows.DependencyObject obj, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        try
        {
            if (obj != null && obj is RoundedJellyButton && e.NewValue is double)
            {
                ((RoundedJellyButton)obj).Grid_Gradient.Height = (double)e.NewValue;
            }
        }
        catch (System.Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message);
        }
    }

    public System.Windows.CornerRadius ButtonCornerRadius
    {
        get
        {
            return (System.Windows.CornerRadius)GetValue(ButtonCornerRadiusProperty);
        }
        set
        {
            SetValue(ButtonCornerRadiusProperty, (object)value);
        }
    }

    private static void OnButtonCornerRadiusChanged(System.Windows.DependencyObject obj, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        try
        {
            if (obj != null && obj is RoundedJellyButton && e.NewValue is System.Windows.CornerRadius)
            {
                RoundedJellyButton roundedJellyButton = (RoundedJellyButton)obj;
                System.Windows.CornerRadius cornerRadius = (System.Windows.CornerRadius)e.NewValue;
                roundedJellyButton.Border_Body.CornerRadius = cornerRadius;
                // The highlight covers only the top half of the body (see
                // Grid_Gradient_SizeChanged), so only its top corners follow the body. For
                // example, CornerRadius(10) becomes (10, 10, 0, 0) on the highlight.
                roundedJellyButton.Border_Highlight.CornerRadius = new System.Windows.CornerRadius(cornerRadius.TopLeft, cornerRadius.TopRight, 0.0, 0.0);
            }
        }
        catch (System.Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message);
        }
    }

    public System.Windows.UIElement PreText
    {
        get
        {
            return preText;
        }
        set
        {
            // The element is added to the BeforeText panel only if it is not already a child.
            // Earlier values are not removed from the panel; only the stored reference changes.
            if (!((System.Windows.Controls.Panel)BeforeText).Children.Contains(value))
            {
                ((System.Windows.Controls.Panel)BeforeText).Children.Add(value);
            }
            preText = value;
        }
    }

    public System.Windows.UIElement PostText
    {
        get
        {
            return postText;
        }
        set
        {
            // Same rule as PreText, applied to the AfterText panel.
            if (!((System.Windows.Controls.Panel)AfterText).Children.Contains(value))
            {
                ((System.Windows.Controls.Panel)AfterText).Children.Add(value);
            }
            postText = value;
        }
    }

    public event System.Windows.RoutedEventHandler Click;

    public RoundedJellyButton()
    {
        InitializeComponent();
    }

    private void Grid_Gradient_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
    {
        if (e.HeightChanged)
        {
            // The highlight is kept at half the gradient height, for example 40 gives 20. Only
            // height changes matter, because width changes do not affect it.
            Border_Highlight.Height = e.NewSize.Height / 2.0;
        }
    }

    private void Button_Jelly_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Only clicks whose original source is Button_Jelly itself are forwarded. Clicks bubbling
        // up from elements nested inside it are ignored here.
        if (e.OriginalSource != Button_Jelly)
        {
            return;
        }
        // Copying to a local means a handler removed between the null check and the call cannot
        // leave a null delegate to invoke.
        System.Windows.RoutedEventHandler click = Click;
        if (click != null)
        {
            click(this, e);
        }
    }

    /// <summary>
    /// Static initializers run in textual order, so each metadata field must stay above the
    /// Register call that uses it. If it were moved below, Register would receive null metadata and
    /// the change callback would never be attached.
    /// </summary>
    private static System.Windows.FrameworkPropertyMetadata ButtonTextMetaData = new System.Windows.FrameworkPropertyMetadata(null, System.Windows.FrameworkPropertyMetadataOptions.AffectsRender, OnButtonTextChanged);

    public static readonly System.Windows.DependencyProperty ButtonTextProperty = System.Windows.DependencyProperty.Register("ButtonText", typeof(string), typeof(RoundedJellyButton), ButtonTextMetaData);

    private static System.Windows.FrameworkPropertyMetadata ButtonSubTextMetaData = new System.Windows.FrameworkPropertyMetadata(null, System.Windows.FrameworkPropertyMetadataOptions.AffectsRender, OnButtonSubTextChanged);

    public static readonly System.Windows.DependencyProperty ButtonSubTextProperty = System.Windows.DependencyProperty.Register("ButtonSubText", typeof(string), typeof(RoundedJellyButton), ButtonSubTextMetaData);

    private static System.Windows.FrameworkPropertyMetadata ButtonSubTextFontSizeMetaData = new System.Windows.FrameworkPropertyMetadata((object)10.0, System.Windows.FrameworkPropertyMetadataOptions.AffectsRender, OnButtonSubTextFontSizeChanged);

    public static readonly System.Windows.DependencyProperty ButtonSubTextFontSizeProperty = System.Windows.DependencyProperty.Register("ButtonSubTextFontSize", typeof(double), typeof(RoundedJellyButton), ButtonSubTextFontSizeMetaData);

    private static System.Windows.FrameworkPropertyMetadata ButtonTextAlignmentMetaData = new System.Windows.FrameworkPropertyMetadata((object)System.Windows.TextAlignment.Center, System.Windows.FrameworkPropertyMetadataOptions.AffectsRender, OnButtonTextAlignmentChanged);

    public static readonly System.Windows.DependencyProperty ButtonTextAlignmentProperty = System.Windows.DependencyProperty.Register("ButtonTextAlignment", typeof(System.Windows.TextAlignment), typeof(RoundedJellyButton), ButtonTextAlignmentMetaData);

    /// <summary>
    /// The NaN default leaves the width unset so layout sizes the grid. A set value is copied onto
    /// Grid_Gradient.Width.
    /// </summary>
    private static System.Windows.FrameworkPropertyMetadata ButtonWidthMetaData = new System.Windows.FrameworkPropertyMetadata((object)double.NaN, System.Windows.FrameworkPropertyMetadataOptions.AffectsRender, OnButtonWidthChanged);

    public static readonly System.Windows.DependencyProperty ButtonWidthProperty = System.Windows.DependencyProperty.Register("ButtonWidth", typeof(double), typeof(RoundedJellyButton), ButtonWidthMetaData);

    /// <summary>
    /// The NaN default leaves the height unset so layout sizes the grid. A set value is copied onto
    /// Grid_Gradient.Height and, through SizeChanged, also resizes the highlight.
    /// </summary>
    private static System.Windows.FrameworkPropertyMetadata ButtonHeightMetaData = new System.Windows.FrameworkPropertyMetadata((object)double.NaN, System.Windows.FrameworkPropertyMetadataOptions.AffectsRender, OnButtonHeightChanged);

    public static readonly System.Windows.DependencyProperty ButtonHeightProperty = System.Windows.DependencyProperty.Register("ButtonHeight", typeof(double), typeof(RoundedJellyButton), ButtonHeightMetaData);

    private static System.Windows.FrameworkPropertyMetadata ButtonCornerRadiusMetaData = new System.Windows.FrameworkPropertyMetadata((object)new System.Windows.CornerRadius(10.0), System.Windows.FrameworkPropertyMetadataOptions.AffectsRender, OnButtonCornerRadiusChanged);

    public static readonly System.Windows.DependencyProperty ButtonCornerRadiusProperty = System.Windows.DependencyProperty.Register("ButtonCornerRadius", typeof(System.Windows.CornerRadius), typeof(RoundedJellyButton), ButtonCornerRadiusMetaData);

    private System.Windows.UIElement preText;

    private System.Windows.UIElement postText;

}
}
