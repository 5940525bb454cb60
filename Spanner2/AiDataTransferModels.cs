/*
 * Builds snapshot objects of the shared application's selected document, user settings and UI
 * state, for serialization and handing to an AI service. It also defines the JSON shapes of that
 * service's metadata, its tool definitions and the argument records of a tool. Every value is read
 * in a property initializer, so an object shows the state at the moment it is constructed and goes
 * stale after that. Reads of UI selections and filters are marshalled onto the WPF dispatcher
 * thread. Nearly every DocumentContext initializer dereferences SelectedDocument directly, so
 * constructing one with no document selected throws.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Spanner2
{
    public static partial class AiDataTransferModels
    {
        /// <summary>
        /// Expression-bodied, so each access reads MainWindow.SharedApp again rather than keeping a
        /// cached reference.
        /// </summary>
        public static AppObj SpannerApp => MainWindow.SharedApp;

        public class DocumentContext
        {
            /// <summary>
            /// Prefixes the numeric id with "D", so id 7 gives "D7". This is the form the Comments
            /// description asks for as itemID.
            /// </summary>
            public string DocumentID { get; set; } = $"D{SpannerApp.SelectedDocument.id}";
            public string DocumentName { get; set; } = SpannerApp.SelectedDocument.Name;

            [Description("Notes on the document from the user or the AI, e.g. 'PSA key field: UPC' when the retailer's product code is in UPC rather than ID (no note means ID). Change them with EditDocument: action Change, entityType Document, itemID this DocumentID, properties {\"Comments\": \"...\"} (the whole text, replacing the old).")]
            public string Comments { get; set; } = SpannerApp.SelectedDocument.Comments;
            /// <summary>
            /// Holds only short descriptions. The measure codes needed for formulas are in
            /// FullDocumentContext.MeasureTable.
            /// </summary>
            public string[] Measures { get; set; } = SpannerApp.SelectedDocument.Measures.Select(m => m.ShortDescription).ToArray();
            /// <summary>
            /// Keeps only the outlets at the indices OutletIndicesWithSales returns, in that order.
            /// Indices [0, 3] give Outlets[0] then Outlets[3].
            /// </summary>
            public string[] Outlets { get; set; } = SpannerApp.SelectedDocument.OutletIndicesWithSales()
                .Select(i => SpannerApp.SelectedDocument.Outlets[i]).ToArray();

            /// <summary>
            /// Builds one phrase per movementProtocol tuple and joins them with " then: " in lookup
            /// order. Item3 == 1 picks Time1 and any other value picks Time2. Item4 == "YA" picks
            /// Previous and anything else picks Latest. With Time1 = 52, the tuple (Units, X, 1,
            /// "YA") reads "Units for the X 52 weeks " followed by the Previous text.
            /// </summary>
            [Description("How the movement data is selcted from sales data")]
            public string MovementProtocol { get; set; } =
                "Each planogram has a selected outlet and selected channel, the application looks for non zero movement figures, it looks in: " +
                string.Join(" then: ", SpannerApp.SelectedDocument.movementProtocol.Select(tpl => $"{tpl.Item1.ShortDescription} for the {tpl.Item2} {(tpl.Item3 == 1 ? SpannerApp.SelectedDocument.Time1 : SpannerApp.SelectedDocument.Time2)} weeks {(tpl.Item4 == "YA" ? SpannerApp.SelectedDocument.Previous : SpannerApp.SelectedDocument.Latest)}"));
            [Description("Time duration 1 description")]
            public string Time1 { get; set; } = $"{SpannerApp.SelectedDocument.Time1} weeks";
            [Description("Time duration 2 description")]
            public string Time2 { get; set; } = $"{SpannerApp.SelectedDocument.Time2} weeks";

            [Description("Description for the 'previous' time period")]
            public string Previous { get; set; } = SpannerApp.SelectedDocument.Previous;

            [Description("Description for the 'latest' time period")]
            public string Latest { get; set; } = SpannerApp.SelectedDocument.Latest;
            public string[] ClassificationHeaders { get; set; } = SpannerApp.SelectedDocument.ClassificationHeadings.ToArray();
            public string CalculatedClassifications { get; set; } = CalculatedClassificationTable();
            /// <summary>
            /// Caps how many IDs IDList writes out before it summarizes the rest.
            /// </summary>
            private const int SelectionListLimit = 50;

            // One line per calculated classification among the classification headings: name and formula, with a note when it
            // is not working. Returns null when there are none.
            private static string CalculatedClassificationTable()
            {
                // The early return gives null only when the collection is null or empty. If the
                // collection has entries but none are among the headings, the join yields an empty
                // string instead.
                DocumentObj doc = SpannerApp.SelectedDocument;
                if (doc.CalculatedClassifications == null || doc.CalculatedClassifications.Count == 0) return null;
                // A null from CalculatedClassificationInUse marks the entry as not working. The
                // stored Error is shown when present; otherwise the fallback text names a mutual
                // test.
                return string.Join("\n", doc.CalculatedClassifications
                    .Where(c => doc.ClassificationHeadings.Contains(c.Name))
                    .Select(c => c.Name + "\t" + c.Formula +
                        (doc.CalculatedClassificationInUse(c.Name) == null ? "\t(not working: " + (c.Error ?? "it tests a calculated classification that tests it") + ")" : string.Empty)));
            }
            /// <summary>
            /// Null when the document has no coverage model.
            /// </summary>
            public string DemandModel { get; set; } = SpannerApp.SelectedDocument.CoverageModel?.Name;
            public int PlanogramCount { get; set; } = SpannerApp.SelectedDocument.Planograms.Count;
            /// <summary>
            /// Comma-separated planogram IDs; an empty string when there are no planograms.
            /// </summary>
            public string PlanogramIDs { get; set; } = string.Join(", ", SpannerApp.SelectedDocument.Planograms.Select(pln => pln.ID));
            public string SelectedPlanogram { get; set; } = SpannerApp.SelectedDocument.SelectedPlanogram == null ? null : SpannerApp.SelectedDocument.SelectedPlanogram.Name;
            /// <summary>
            /// Uses the same "PLN" + id form as ComparisonPlanogramID.
            /// </summary>
            public string SelectedPlanogramID { get; set; } = SpannerApp.SelectedDocument.SelectedPlanogram == null ? null : $"PLN{SpannerApp.SelectedDocument.SelectedPlanogram.id}";
            public string ComparisonPlanogramID { get; set; } = SpannerApp.SelectedDocument.ComparisonPlan == null ? null : $"PLN{SpannerApp.SelectedDocument.ComparisonPlan.id}";
            /// <summary>
            /// Reports "None" both when Highlight is null and when its Type is null or empty.
            /// </summary>
            public string HighlightType { get; set; } = string.IsNullOrEmpty(SpannerApp.SelectedDocument.Highlight?.Type) ? "None" : SpannerApp.SelectedDocument.Highlight.Type;
            public bool ShowImages { get; set; } = SpannerApp.SelectedDocument.ShowImages;
            public int ProductCount { get; set; } = SpannerApp.SelectedDocument.Products.Count;
            /// <summary>
            /// Any system ending in "cm" maps to "cm" and exactly "mm" maps to "mm". Every other
            /// value falls through to "inches".
            /// </summary>
            public string UserDimensionBaseUnit { get; set; } = SpannerApp.measurementSystem.EndsWith("cm") ? "cm"
            : (SpannerApp.measurementSystem == "mm" ? "mm" : "inches");
            /// <summary>
            /// Declared as object, so System.Text.Json serializes whatever SalesDataAvailability
            /// returns by its runtime type.
            /// </summary>
            public object SelectedPlanogramSalesDataAvailability { get; set; } = SpannerApp.SelectedDocument.SelectedPlanogram == null ? null
            : SpannerApp.SelectedDocument.SelectedPlanogram.SalesDataAvailability();

            [Description("IDs of the objects the user has selected on the selected planogram, outlined in gold (B bays, F fittings, P positions, S point of sale); empty when nothing is selected.")]
            public string SelectedObjectIDs { get; set; } = SelectedObjectList();

            [Description("IDs of the products selected on the navigator's Products tab; empty when none.")]
            public string SelectedProductIDs { get; set; } = SelectedProductList();

            [Description("The product filter below the menu bar, e.g. 'Category = Cola, Energy Drink; Sub-Category ≠ Sugar'; empty when off. It narrows the Products tab and the reports that use it; the AI's own tools don't apply it.")]
            public string ProductFilter { get; set; } = ProductFilterDescription();

            [Description("The planogram filter below the menu bar, e.g. 'Cluster = Large'; empty when off. It narrows the Planograms tab and the reports that use it.")]
            public string PlanogramFilter { get; set; } = PlanogramFilterDescription();

            /// <summary>
            /// With 73 IDs this writes the first 50 followed by " and 23 more". With up to 50 IDs
            /// it writes all of them, and an empty list gives an empty string.
            /// </summary>
            private static string IDList(List<string> ids)
            {
                if (ids.Count > SelectionListLimit)
                    return string.Join(", ", ids.Take(SelectionListLimit)) + $" and {ids.Count - SelectionListLimit} more";
                return string.Join(", ", ids);
            }
            /// <summary>
            /// Runs the read directly when already on the dispatcher thread. Otherwise it blocks on
            /// Dispatcher.Invoke until the UI thread has run it, because the initializers may run
            /// on a worker thread.
            /// </summary>
            private static T OnUIThread<T>(Func<T> read) => System.Windows.Application.Current.Dispatcher.CheckAccess() ? read() : System.Windows.Application.Current.Dispatcher.Invoke(read);

            /// <summary>
            /// Any exception, including one from the dispatcher, becomes an empty string so the
            /// rest of the context can still be built.
            /// </summary>
            private static string SelectedObjectList()
            {
                try
                {
                    return OnUIThread(() =>
                    {
                        // Returns an empty string when there is no document, no selected planogram
                        // or no selection list. Null entries are skipped on the next line.
                        if (SpannerApp.SelectedDocument?.SelectedPlanogram?.SelectedObjects == null) return string.Empty;
                        List<string> ids = SpannerApp.SelectedDocument.SelectedPlanogram.SelectedObjects.Where(o => o != null).Select(o => o.ID).ToList();
                        return IDList(ids);
                    });
                }
                catch { return string.Empty; }
            }
            private static string SelectedProductList()
            {
                try
                {
                    return OnUIThread(() =>
                    {
                        // Lists products whose SelectedInList flag is set, in the document's
                        // product order, capped through IDList.
                        List<string> ids = SpannerApp.SelectedDocument.Products.Where(pr => pr.SelectedInList).Select(pr => pr.ID).ToList();
                        return IDList(ids);
                    });
                }
                catch { return string.Empty; }
            }
            private static string ProductFilterDescription()
            {
                try
                {
                    return OnUIThread(() =>
                    {
                        if (SpannerApp.SelectedDocument.ProductFilter == null) return string.Empty;
                        // Skips filter levels with no selections. InOut true writes "=" and false
                        // writes "≠", levels are joined with "; " and selections with ", ". Level
                        // Category, InOut true, selections Cola and Energy Drink gives "Category =
                        // Cola, Energy Drink".
                        return string.Join("; ", SpannerApp.SelectedDocument.ProductFilter
                            .Where(s => s.Selections.Count > 0)
                            .Select(s => $"{s.LevelDescription} {(s.InOut ? "=" : "≠")} {string.Join(", ", s.Selections)}"));
                    });
                }
                catch { return string.Empty; }
            }
            private static string PlanogramFilterDescription()
            {
                try
                {
                    return OnUIThread(() =>
            {
                if (SpannerApp.SelectedDocument.PlanogramFilter == null) return string.Empty;
                // Same format as the product filter, but labels each level with
                // ClassificationDisplay.
                return string.Join("; ", SpannerApp.SelectedDocument.PlanogramFilter
                    .Where(s => s.Selections.Count > 0)
                    .Select(s => $"{s.ClassificationDisplay} {(s.InOut ? "=" : "≠")} {string.Join(", ", s.Selections)}"));
            });
                }
                catch { return string.Empty; }
            }
        }

        /// <summary>
        /// Extends DocumentContext with tab-separated tables of measures, calculated measures and
        /// each planogram's outlet and channel, plus the document defaults.
        /// </summary>
        public class FullDocumentContext : DocumentContext
        {
            public string Notes { get; set; } = "Labels, highlights and calculations use the codes below, not the descriptions. A calculated measure's Type is Product or Position, then Double (a number) or String (text). Where a planogram has no outlet or channel of its own (blank in PlanogramOutletTable), DefaultOutlet and DefaultChannel apply.";
            /// <summary>
            /// One header row, then one tab-separated row per measure in document order.
            /// </summary>
            public string MeasureTable { get; set; } = "Code\tShort description\tLong description\tHidden\tCalculation\n" +
            string.Join("\n", SpannerApp.SelectedDocument.Measures.Select(m => $"{m.Code}\t{m.ShortDescription}\t{m.LongDescription}\t{m.Hide}\t{m.CalculationString}"));
            /// <summary>
            /// Writes "(none)" instead of a header-only table when there are no calculated
            /// measures.
            /// </summary>
            public string CalculatedMeasureTable { get; set; } = SpannerApp.SelectedDocument.CalculatedMeasures.Count == 0 ? "(none)" : "Code\tDescription\tType\tGroup\tFormula\n" +
            string.Join("\n", SpannerApp.SelectedDocument.CalculatedMeasures.Select(cm => $"{cm.Code}\t{cm.Description}\t{cm.Type}\t{cm.Group}\t{cm.Formula}"));
            public string[] OutletsAndChannels { get; set; } = SpannerApp.SelectedDocument.Outlets.ToArray();
            /// <summary>
            /// Returns an empty string for any index outside the outlet list, such as -1. This is
            /// what leaves a planogram's outlet or channel blank in the table, which the Notes text
            /// explains as meaning the defaults apply.
            /// </summary>
            private static string OutletAt(int index)
            {
                return index >= 0 && index < SpannerApp.SelectedDocument.Outlets.Count ? SpannerApp.SelectedDocument.Outlets[index] : string.Empty;
            }
            public string DefaultOutlet { get; set; } = OutletAt(SpannerApp.SelectedDocument.DefaultSelectedOutletIndex);
            public string DefaultChannel { get; set; } = OutletAt(SpannerApp.SelectedDocument.DefaultSelectedChannelIndex);
            /// <summary>
            /// Rows hold each planogram's ID, name, outlet and channel, with outlet and channel
            /// resolved by index through OutletAt.
            /// </summary>
            public string PlanogramOutletTable { get; set; } = "ID\tName\tOutlet\tChannel\n" +
            string.Join("\n", SpannerApp.SelectedDocument.Planograms.Select(pln => $"{pln.ID}\t{pln.Name}\t{OutletAt(pln.SelectedOutletIndex)}\t{OutletAt(pln.SelectedChannelIndex)}"));
            /// <summary>
            /// Empty body: every value comes from the property initializers of this class and the
            /// base class.
            /// </summary>
            public FullDocumentContext() : base()
            {
            }
        }


        public class ApplicationContext
        {
            /// <summary>
            /// Empty when there is no entry assembly or it carries no version.
            /// </summary>
            public string Version { get; set; } = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? string.Empty;
            /// <summary>
            /// A new AiPermissions reads the current user settings each time an ApplicationContext
            /// is built.
            /// </summary>
            public AiPermissions AiPermissions { get; set; } = new AiPermissions();
            public string ActiveMainTab { get; set; } = SpannerApp.ActiveMainTab;
            /// <summary>
            /// Makes the same dispatcher check as OnUIThread, but without a try, so a failure here
            /// propagates to the caller.
            /// </summary>
            public string ActiveNavigatorTab { get; set; } = System.Windows.Application.Current.Dispatcher.CheckAccess() ?
            SpannerApp.ActiveNavigatorTab :
            System.Windows.Application.Current.Dispatcher.Invoke(() => SpannerApp.ActiveNavigatorTab);
        }

        /// <summary>
        /// Copies each AI permission flag from user settings at construction. WriteSettings takes
        /// its value from the AiAddSettings setting.
        /// </summary>
        public class AiPermissions
        {
            public bool ReadSettings { get; set; } = Properties.Settings.Default.AiReadSettings;
            public bool WriteSettings { get; set; } = Properties.Settings.Default.AiAddSettings;
            public bool DeleteSettings { get; set; } = Properties.Settings.Default.AiDeleteSettings;
            public bool ReadFiles { get; set; } = Properties.Settings.Default.AiReadFile;
            public bool WriteFiles { get; set; } = Properties.Settings.Default.AiWriteFile;
            public bool DeleteFiles { get; set; } = Properties.Settings.Default.AiDeleteFile;
            public bool SearchLocalDirectories { get; set; } = Properties.Settings.Default.AiDirLocal;
            public bool SearchNetworkDirectories { get; set; } = Properties.Settings.Default.AiDirNetwork;
            public bool WebSearch { get; set; } = Properties.Settings.Default.AiWebSearch;
        }

        /// <summary>
        /// JsonPropertyName fixes the lower-camel JSON names, independent of any naming policy the
        /// serializer uses.
        /// </summary>
        public class AiServiceMetadata
        {
            [JsonPropertyName("systemInstructions")]
            public string SystemInstructions { get; set; } = string.Empty;
            [JsonPropertyName("tools")]
            public List<SpannerToolDefinition> Tools { get; set; } = new();
        }

        public class SpannerToolDefinition
        {
            [JsonPropertyName("name")]
            public string Name { get; set; } = string.Empty;
            [JsonPropertyName("description")]
            public string Description { get; set; } = string.Empty;
            [JsonPropertyName("toolset")]
            public string Toolset { get; set; } = string.Empty;
            /// <summary>
            /// Holds the raw schema JSON as a JsonElement. When nothing sets it, it stays default,
            /// with ValueKind Undefined.
            /// </summary>
            [JsonPropertyName("inputSchema")]
            public JsonElement InputSchema { get; set; }
            [Description("Holds the pre-evaluated Markdown for the static API documentation tools")]
            [JsonPropertyName("staticOutput")]
            public string? StaticOutput { get; set; }
            [JsonPropertyName("schemaOnRequest")]
            public bool SchemaOnRequest { get; set; }
        }

        /// <summary>
        /// Every parameter has a default: the filter lists default to null and Content defaults to
        /// "Data".
        /// </summary>
        public record GetSelectedDocumentProductsArgument(
            bool includeDisplayInfo = false, 
            List<SalesDataRequest> measuresOutletsTimes = null,
            List<ClassificationFilter> classificationFilters = null, 
            List<string> positionFilter = null, 
            string Content = "Data"
            );

        public partial record SalesDataRequest(
            string Measure,
            string OutletOrChannel,
            int WeeksDuration, 
            string  PreviousOrLatest,
            List<SalesDataFilter> Filters = null
            );
    }
}
