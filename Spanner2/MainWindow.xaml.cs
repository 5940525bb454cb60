/*
 * Runs the substitutes tab of the main window. The first time the tab's visibility changes, it
 * subscribes once to SubstitutionMeasures.RefreshDone and binds the three items controls to their
 * row collections; every later showing refreshes the tab. The sales column is a
 * ProductNavigatorSalesDataObj that is resolved lazily and cached in a field.
 * SubstitutesSalesColumn turns it into an index into a product's flat Sales array, plus a number
 * format and a header label, and SalesOf reads that index with guards. The header's context menu
 * edits the same cached column object in place and then calls SaveAndRefreshSubstitutes.
 */
using LiveChartsCore.Kernel;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Drawing;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.Painting.Effects;
using LiveChartsCore.SkiaSharpView.VisualElements;
using Microsoft.Win32;
using SharpGLTF.Materials;
using SharpGLTF.Memory;
using SharpGLTF.Schema2;
using SharpGLTF.Scenes;
using SkiaSharp;
using System;
using System.Diagnostics.Metrics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using System.Windows.Media.TextFormatting;
using System.Windows.Threading;

namespace Spanner2;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : Window
{
    private bool substitutesTabSubscribed;       // one-time event-subscription guard
    private bool substitutesSuppressScope;
    private bool substitutesDetailsQueued;
    private ProductObj? substitutesSelectedProduct;
    /// <summary>
    /// Null until SubstitutesSalesColumnDefinition first runs; after that, every caller and every
    /// menu handler shares and mutates this one instance.
    /// </summary>
    private ProductNavigatorSalesDataObj? substitutesSalesColumn;   // chosen sales column, saved in the settings

    public System.Windows.Point dragStartPoint;
    /// <summary>
    /// Falls back to 0 when the combo box has not been created yet or has no selection
    /// (SelectedIndex -1).
    /// </summary>
    private int SubstitutesView => ComboBox_SubstitutesView != null && ComboBox_SubstitutesView.SelectedIndex >= 0 ? ComboBox_SubstitutesView.SelectedIndex : 0;

    private bool dragable;
    private bool suspend;

    private DispatcherTimer aiTooltipTimer;

    //Functions
    #region Substitutes Tab

    #region Event Subroutines

    private void Grid_Substitutes_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        try
        {
            if (!substitutesTabSubscribed)
            {
                // Set before subscribing because the handler is a lambda that can't be removed;
                // without the guard each showing would add another handler and bind again.
                substitutesTabSubscribed = true;
                // refresh when the measures are recomputed for the document on screen
                SubstitutionMeasures.RefreshDone += (DocumentObj doc) =>
                {
                    // Recomputes for documents other than the one on screen, or while the tab is
                    // hidden, are ignored.
                    if (Grid_Substitutes.IsVisible && doc == SpannerApp.SelectedDocument)
                        RefreshSubstitutesTab();
                };
                ItemsControl_SubstitutesProducts.ItemsSource = SubstituteProductRows;
                ItemsControl_SubstitutesGroups.ItemsSource = SubstituteGroupRows;
                ItemsControl_SubstitutesDetails.ItemsSource = SubstituteDetailRows;
            }
            // Hiding the tab also raises this event, but only a transition to visible triggers a
            // refresh.
            if (Grid_Substitutes.IsVisible)
                RefreshSubstitutesTab();
        }
        catch (Exception exc)
        {
            // Exceptions are routed to ProcessError instead of escaping the event handler.
            SpannerApp.ProcessError(exc);
        }
    }

    /// <summary>
    /// The result is cached, so later calls return the same object even for a different document.
    /// </summary>
    private ProductNavigatorSalesDataObj SubstitutesSalesColumnDefinition(DocumentObj doc)
    {
        // the saved column, else the first navigator column with a measure of the document,
        // else the document's first measure
        if (substitutesSalesColumn is null)
        {
            string saved = Properties.Settings.Default.SubstitutesSalesColumn;
            if (!string.IsNullOrEmpty(saved))
                substitutesSalesColumn = new ProductNavigatorSalesDataObj(saved);
            else
            {
                ProductNavigatorSalesDataObj? mirrored = SpannerApp.ProductNavigatorSalesData?.FirstOrDefault(nv => doc.Measures.Any(m => m.Code == nv.MeasureCode));
                // The navigator column is copied through its settings string, so edits to the copy
                // leave the navigator's own column object untouched.
                substitutesSalesColumn = mirrored is not null ? new ProductNavigatorSalesDataObj(mirrored.SettingsString())
                    : new ProductNavigatorSalesDataObj { MeasureCode = doc.Measures.Count > 0 ? doc.Measures[0].Code : string.Empty };
            }
        }
        return substitutesSalesColumn;
    }

    /// <summary>
    /// Stores the column in the same settings-string form that SubstitutesSalesColumnDefinition
    /// reads back.
    /// </summary>
    private void SaveSubstitutesSalesColumn()
    {
        Properties.Settings.Default.SubstitutesSalesColumn = substitutesSalesColumn.SettingsString();
        Properties.Settings.Default.Save();
    }

    /// <summary>
    /// Returns index -1 when the document has no measures or no outlet/channel is selected; in the
    /// latter case the label and format are still returned for the header.
    /// </summary>
    private (int, NumberFormatObj?, string) SubstitutesSalesColumn(DocumentObj doc)
    {
        // sales index, number format and header label of the chosen column
        if (doc.Measures.Count == 0)
            return (-1, null, string.Empty);
        ProductNavigatorSalesDataObj column = SubstitutesSalesColumnDefinition(doc);
        // A saved code that this document lacks falls back to the first measure.
        MeasureObj measure = doc.Measures.FirstOrDefault(m => m.Code == column.MeasureCode) ?? doc.Measures[0];
        PlanogramObj? plan = doc.SelectedPlanogram;
        // Uses the selected planogram's outlet or channel index, else the document defaults;
        // isOutlet picks which one.
        int outletIndex = plan != null ? (column.isOutlet ? plan.SelectedOutletIndex : plan.SelectedChannelIndex)
            : (column.isOutlet ? doc.DefaultSelectedOutletIndex : doc.DefaultSelectedChannelIndex);
        // Four lines: the outlet name if the index is valid (otherwise the generic outlet/channel
        // word), the measure, latest/previous, and the period in weeks.
        string label = (outletIndex >= 0 && outletIndex < doc.Outlets.Count ? doc.Outlets[outletIndex] : column.isOutlet ? SpannerLanguage.Outlet : SpannerLanguage.Channel)
            + "\r\n" + measure.ShortDescription + "\r\n"
            + (column.isPrevious ? SpannerLanguage.Previous : SpannerLanguage.Latest) + "\r\n" + (column.isTime1 ? doc.Time1 : doc.Time2) + " " + SpannerLanguage.Weeks;
        if (outletIndex < 0)
            return (-1, measure.SelectedNumberFormat, label);
        int measureCount = doc.Measures.Count;
        // Each outlet owns a block of 4 × measureCount slots, ordered time1-previous,
        // time1-latest, time2-previous, time2-latest, each block measureCount long and indexed by
        // measure.index. Example: 5 measures, outlet 2, time2 latest, measure 3 gives 40 + 10 + 5
        // + 3 = 58.
        int sales = outletIndex * measureCount * 4 + (column.isTime1 ? 0 : 2 * measureCount) + (column.isPrevious ? 0 : measureCount) + measure.index;
        return (sales, measure.SelectedNumberFormat, label);
    }

    /// <summary>
    /// Returns 0 for the -1 index, a missing array, an index past its end, and NaN or infinite
    /// values, so callers can sum without checks.
    /// </summary>
    private static double SalesOf(ProductObj product, int index)
    {
        // a filled sales slot, 0 where the SKU has no sales at that station
        return index >= 0 && product.Sales != null && index < product.Sales.Length && double.IsFinite(product.Sales[index]) ? product.Sales[index] : 0d;
    }

    private void TextBlock_SubstitutesSalesHeader_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // right-click the sales header to choose the measure, outlet and time of the sales column
        try
        {
            DocumentObj? doc = SpannerApp.SelectedDocument;
            if (doc == null || sender is not FrameworkElement header) return;
            ProductNavigatorSalesDataObj column = SubstitutesSalesColumnDefinition(doc);
            // Any existing menu is reused and cleared, so it is rebuilt on every opening with
            // current check marks and the current document's measures.
            ContextMenu menu = header.ContextMenu ?? new ContextMenu();
            menu.Items.Clear();
            MenuItem measureMenu = new MenuItem { Header = SpannerLanguage.Measure };
            foreach (MeasureObj measure in doc.Measures)
            {
                MeasureObj chosen = measure;
                MenuItem item = new MenuItem { Header = measure.LongDescription, IsCheckable = true, IsChecked = measure.Code == column.MeasureCode };
                // Mutates the cached column directly; the change is picked up by the next
                // SubstitutesSalesColumn call.
                item.Click += (s, a) => { column.MeasureCode = chosen.Code; SaveAndRefreshSubstitutes(); };
                measureMenu.Items.Add(item);
            }
            menu.Items.Add(measureMenu);
            MenuItem outletMenu = new MenuItem { Header = SpannerLanguage.Outlet };
            // Two choices, the selected outlet or the selected channel, which decide the index
            // used in SubstitutesSalesColumn.
            foreach (bool byOutlet in new[] { true, false })
            {
                bool chosen = byOutlet;
                MenuItem item = new MenuItem { Header = SpannerLanguage.Selected + " " + (byOutlet ? SpannerLanguage.Outlet : SpannerLanguage.Channel), IsCheckable = true, IsChecked = column.isOutlet == byOutlet };
                item.Click += (s, a) => { column.isOutlet = chosen; SaveAndRefreshSubstitutes(); };
                outletMenu.Items.Add(item);
            }
            menu.Items.Add(outletMenu);
            MenuItem timeMenu = new MenuItem { Header = SpannerLanguage.Time };
            // The four pairs map one-to-one onto the four slots of an outlet's block in the sales
            // index.
            foreach ((bool time1, bool previous) in new[] { (true, true), (true, false), (false, true), (false, false) })
            {
                bool t1 = time1;
                bool prev = previous;
                MenuItem item = new MenuItem
                {
                    Header = (t1 ? doc.Time1 : doc.Time2) + " " + SpannerLanguage.Weeks + " " + (prev ? SpannerLanguage.Previous : SpannerLanguage.Latest),
                    IsCheckable = true,
                    IsChecked = column.isTime1 == t1 && column.isPrevious == prev
                };
                item.Click += (s, a) => { column.isTime1 = t1; column.isPrevious = prev; SaveAndRefreshSubstitutes(); };
                timeMenu.Items.Add(item);
            }
            menu.Items.Add(timeMenu);
            // Attaches the menu so later openings reuse and clear it rather than creating another.
            header.ContextMenu = menu;
        }
        catch (Exception exc)
        {
            SpannerApp.ProcessError(exc);
        }
    }

    #endregion

    #endregion
}
