using System.Windows;

namespace Spanner2;

/// <summary>
/// The window that sets the Y axis shape of a document, opened from the main menu.
/// </summary>
public class YAxisShape : Window
{
    public DocumentObj Doc { get; }

    public YAxisShape(DocumentObj doc)
    {
        Doc = doc;
        Title = "Y Axis Shape";
        Width = 420;
        Height = 320;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
    }
}
