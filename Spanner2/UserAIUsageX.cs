using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Spanner2;

/// <summary>
/// Shows the AI credits used on this machine, from the local AI usage log: a total, then the
/// credits by day, newest first.
/// </summary>
public class UserAIUsageX : Window
{
    public UserAIUsageX()
    {
        Title = "AI Usage";
        Width = 360;
        Height = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        TextBlock total = new TextBlock { Margin = new Thickness(8), FontWeight = FontWeights.Bold };
        ListView days = new ListView { Margin = new Thickness(8, 0, 8, 8) };
        GridView columns = new GridView();
        columns.Columns.Add(new GridViewColumn { Header = SpannerLanguage.Date, DisplayMemberBinding = new System.Windows.Data.Binding("Day") { StringFormat = "d" }, Width = 140 });
        columns.Columns.Add(new GridViewColumn { Header = "Usage", DisplayMemberBinding = new System.Windows.Data.Binding("Usage"), Width = 120 });
        days.View = columns;

        DockPanel dock = new DockPanel();
        DockPanel.SetDock(total, Dock.Top);
        dock.Children.Add(total);
        dock.Children.Add(days);
        Content = dock;

        // The log is read once each time the window loads, after it is shown, so the list and
        // total stay empty until the read finishes. Both come from that one read, so the total
        // always equals the sum of the day rows.
        Loaded += async (s, e) =>
        {
            var log = await AIObjects.GetLocalLogData();
            // Grouping on timestamp.Date drops the time of day. Example: usages of 2 at 09:00 and
            // 3 at 17:30 on the same day make a single row showing 5.
            days.ItemsSource = log.GroupBy(row => row.timestamp.Date)
                .OrderByDescending(day => day.Key)
                .Select(day => new { Day = day.Key, Usage = day.Sum(row => row.usage) })
                .ToList();
            total.Text = SpannerLanguage.Total + ": " + log.Sum(row => row.usage);
        };
    }
}
