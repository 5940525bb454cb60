using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Spanner2;

/// <summary>
/// A named list of automation commands (String1 the command, String2 and String3 its
/// parameters), shown in the Automation menu when its Criteria is met: "None" always,
/// "Document" with a document open, "Planogram" with a planogram selected.
/// Stored in Settings.Default.Automations as one line: Name|Criteria|command|p1|p2|command|p1|p2...,
/// with "|" in a field written as "&lt;pipe&gt;".
/// </summary>
public class AutomationObj : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;

    private string name = string.Empty;
    private string criteria = "None";

    public string Name
    {
        get => name;
        set { name = value ?? string.Empty; NotifyPropertyChanged(); }
    }

    public string Criteria
    {
        get => criteria;
        set { criteria = string.IsNullOrEmpty(value) ? "None" : value; NotifyPropertyChanged(); }
    }

    public ObservableCollection<StringStringStringObj> Actions { get; set; } = new ObservableCollection<StringStringStringObj>();

    public AutomationObj()
    {
    }

    /// <summary>
    /// Reads an automation from its settings line; a line without "|" is a new automation's name.
    /// </summary>
    public AutomationObj(string settingsString)
    {
        string[] parts = (settingsString ?? string.Empty).Split('|');
        Name = Unescape(parts[0]);
        if (parts.Length > 1)
            Criteria = Unescape(parts[1]);
        // Three fields per action; a last action short of fields takes empty parameters.
        for (int i = 2; i < parts.Length; i += 3)
            Actions.Add(new StringStringStringObj(Unescape(parts[i]), i + 1 < parts.Length ? Unescape(parts[i + 1]) : string.Empty, i + 2 < parts.Length ? Unescape(parts[i + 2]) : string.Empty));
    }

    public string SettingsString()
    {
        List<string> strs = new List<string>() { Escape(Name), Escape(Criteria) };
        foreach (StringStringStringObj action in Actions)
        {
            strs.Add(Escape(action.String1));
            strs.Add(Escape(action.String2));
            strs.Add(Escape(action.String3));
        }
        return string.Join("|", strs);
    }

    public override string ToString() => Name;

    private static string Escape(string s) => (s ?? string.Empty).Replace("|", "<pipe>");

    private static string Unescape(string s) => s.Replace("<pipe>", "|");

    private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
