/*
 * A read-only window that shows a list of text lines under a title, binding to its own properties,
 * and copies all the lines to the clipboard joined by CRLF. Each constructor sizes the window from
 * the line count, and long lists keep the height set in XAML.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Spanner2;

public partial class InfoText : Window
{
    public string TitleText { get; set; }
    public IEnumerable<string> InfoTexts { get; set; }
    public double InfoFontSize { get; set; }

    public InfoText(string titleText, IEnumerable<string> infoText, double fontSize)
    {
        InitializeComponent();
        TitleText = titleText;
        InfoTexts = infoText;
        InfoFontSize = fontSize;

        // The int count is divided by a double font size, so the result is fractional. For
        // example, 11 lines at size 11.0 give 1.0, which is under 1.18, so Height becomes 11 × 11
        // × 2.67 + 60 ≈ 383.
        if (infoText.Count() / fontSize < 1.18)
        {
            Height = infoText.Count() * fontSize * 2.67 + 60;
        }

        DataContext = this;
    }

    public InfoText(string titleText, IEnumerable<string> infoText)
    {
        InitializeComponent();
        TitleText = titleText;
        InfoTexts = infoText;
        InfoFontSize = 11.0;

        // Lists under 13 lines get 30 per line plus 60, so 5 lines give 210.
        if (infoText.Count() < 13)
        {
            Height = infoText.Count() * 30 + 60;
        }

        DataContext = this;
    }

    public InfoText(IEnumerable<string> infoText)
    {
        InitializeComponent();
        TitleText = string.Empty;
        InfoTexts = infoText;
        InfoFontSize = 11.0;

        if (infoText.Count() < 13)
        {
            Height = infoText.Count() * 30 + 60;
        }

        DataContext = this;
    }

    private void RedCross_Click(object sender, RoutedEventArgs e) => Close();

    private void Button_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Clipboard.SetText(string.Join("\r\n", InfoTexts));
        }
        catch (System.Exception createException)
        {
            MainWindow.SharedApp.ProcessError(createException);
        }
    }
}
