/*
 * GetFixtureData answers a tool call with plain text describing planogram fixtures. It first
 * checks that a document and at least one planogram exist, then reads the request's Detail field.
 * "Tree" goes to GetFixtureLogicalTree, "Clashes" runs ClashList on the UI thread, and an empty or
 * "Full" value builds a tab-separated dump. For that dump it sorts the requested IDs into
 * planograms, bays, fittings, positions and points of sale, can add their descendants, and writes
 * one tagged section per type. Every outcome, including a thrown exception, comes back as a
 * string, because the tool channel only carries text.
 */
#pragma warning disable CS8602 // Suppress CS8602 Warning C# (constructors etc.)

using System.Globalization;
using System.Net.Http.Headers;
using System.Reflection;
// ReSharper disable PossibleLossOfFraction
using System.Text.Json;
using static Spanner2.AiDataTransferModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using ResizeMode = System.Windows.ResizeMode;

namespace Spanner2;

/// <summary>
///     OpenAI does not directly support tools that return anything other than a string.
///     Tools for providing data to Spanner to improve the accuracy and speed of op/planogram creation.
/// </summary>
public static partial class AiTools
{
    // ReSharper disable once UnusedMember.Global
    public static string GetFixtureData(JsonElement arguments)
    {
        // Any exception below, including a JsonException from malformed arguments, is caught at
        // the end and its message is returned as the tool result, so the caller gets text instead
        // of a failure.
        try
        {
            // The selected document supplies the classification headings and the fallback
            // planogram used later, so without it there is nothing to describe.
            if (SpannerApp.SelectedDocument == null)
                return "No active document";
            // This checks planograms across every open document, not only the selected one.
            if (!SpannerApp.Documents.SelectMany(d => d.Planograms).Any())
                return "No active planograms";
            // Case-insensitive matching lets JSON keys such as "detail" or "IDCODES" bind to the
            // model's properties.
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var req = JsonSerializer.Deserialize<AiDataTransferModels.GetFixtureData>(arguments, options)!;

            // 'Tree' returns the logical tree of the planograms.
            // 'Clashes' is used to list clashes and overhangs.
            if (string.Equals(req.Detail, "Tree", StringComparison.OrdinalIgnoreCase))
                return GetFixtureLogicalTree(arguments);

            // The clash report only works on planograms. Other ID kinds in idCodes are filtered
            // out rather than resolved to their parent planogram.
            if (string.Equals(req.Detail, "Clashes", StringComparison.OrdinalIgnoreCase))
            {
                // Null entries and any ID not starting with "PLN" (in any letter case) are
                // silently dropped. For example, ["PLN1", "BAY3", null] becomes ["PLN1"].
                var planIDs = (req.idCodes ?? []).Where(id => id != null && id.StartsWith("PLN", StringComparison.OrdinalIgnoreCase)).ToList();
                // Falls back to the selected planogram only when no usable planogram ID was
                // passed.
                if (planIDs.Count == 0 && SpannerApp.SelectedDocument.SelectedPlanogram != null)
                    planIDs.Add(SpannerApp.SelectedDocument.SelectedPlanogram.ID);
                if (planIDs.Count == 0)
                    return "No planogram is selected; pass planogram IDs in idCodes.";
                // Dispatcher.Invoke runs ClashList synchronously on the UI thread and blocks this
                // call until it returns. Empty strings in its result are discarded so they do not
                // count as clashes.
                var clashLines = Application.Current.Dispatcher.Invoke(() => ClashList(planIDs))
                    .Where(s => s.Length > 0).ToList();
                // With no remaining lines, the reply names the checked planograms, e.g. "No
                // clashes or overhangs on PLN1, PLN2.". Otherwise it returns one clash per line.
                return clashLines.Count == 0
                    ? "No clashes or overhangs on " + string.Join(", ", planIDs) + "."
                    : string.Join("\n", clashLines);
            }

            // A null, blank or "Full" Detail (trimmed, any case) falls through to the full dump.
            // Any other value is rejected with the list of accepted options.
            if (!string.IsNullOrWhiteSpace(req.Detail) && !string.Equals(req.Detail.Trim(), "Full", StringComparison.OrdinalIgnoreCase))
                return "Detail '" + req.Detail + "' isn't available in this version of Spanner; use Full, Tree or Clashes.";

            // fixtureData collects the output lines in order. The five lists hold the items to
            // describe, grouped by runtime type, so each type can be written as its own section
            // with its own columns.
            var fixtureData = new List<string>();
            var plnsToGetDetailsOn = new List<PlanogramObj>();
            var baysToGetDetailsOn = new List<BayObj>();
            var fittingsToGetDetailsOn = new List<FittingObj>();
            var posToGetDetailsOn = new List<PositionObj>();
            var pososToGetDetailsOn = new List<PointOfSaleObj>();
            // cI holds indexes into the document's ClassificationHeadings. These become extra
            // position columns.
            List<int> cI;
            // A null includeProductClassifications means no classification columns. An empty list
            // means all headings. A non-empty list selects headings by name.
            if (req.includeProductClassifications != null)
            {
                if (req.includeProductClassifications.Count == 0)
                {
                    // For a document with three headings this yields [0, 1, 2].
                    cI = Enumerable.Range(0, SpannerApp.SelectedDocument.ClassificationHeadings.Count).ToList();
                }
                else
                {
                    // Names are looked up by exact match, and unknown names (index -1) are
                    // dropped. For example, headings [Brand, Size, Colour] with a request of
                    // ["Size", "Flavour"] give cI = [1].
                    cI = req.includeProductClassifications.Select(s => SpannerApp.SelectedDocument.ClassificationHeadings.IndexOf(s))
                        .Where(i => i >= 0).ToList();
                }
            }
            else
            {
                cI = new List<int>();
            }

            // With no IDs, only the selected planogram is described.
            if (req.idCodes == null || req.idCodes.Count == 0)
            {
                if (SpannerApp.SelectedDocument.SelectedPlanogram == null)
                    return "Current document has no active planogram"; //protect against an unlikely error
                plnsToGetDetailsOn.Add(SpannerApp.SelectedDocument.SelectedPlanogram);
            }
            else
            {
                foreach (var id in req.idCodes)
                {
                    // Each ID is resolved and filed by its runtime type. An unresolved ID adds a
                    // "not found" line but does not stop the others being processed. Repeated IDs
                    // are added repeatedly and so produce repeated rows.
                    var itm = GetItemFromID(string.Empty, id);
                    if (itm is PlanogramObj pln)
                        plnsToGetDetailsOn.Add(pln);
                    else if (itm is BayObj bay)
                        baysToGetDetailsOn.Add(bay);
                    else if (itm is FittingObj fit)
                        fittingsToGetDetailsOn.Add(fit);
                    else if (itm is PositionObj pos)
                        posToGetDetailsOn.Add(pos);
                    else if (itm is PointOfSaleObj posO)
                        pososToGetDetailsOn.Add(posO);
                    else
                        fixtureData.Add(id + " not found");
                }
            }

            // "No items found" is written only when nothing at all resolved. Any earlier "not
            // found" lines stay above it.
            if (plnsToGetDetailsOn.Count == 0 && fittingsToGetDetailsOn.Count == 0 && baysToGetDetailsOn.Count == 0
                && posToGetDetailsOn.Count == 0 && pososToGetDetailsOn.Count == 0)
            {
                fixtureData.Add("No items found");
            }
            else
            {
                // Descendant expansion happens in two steps, and the order matters. Planograms
                // first add their bays, fittings and points of sale. Then every fitting, whether
                // named directly or added from a planogram, adds its positions. No de-duplication
                // is done, so an item named directly and also reached through its parent appears
                // twice.
                if (req.includeDescendants)
                {
                    foreach (var pln in plnsToGetDetailsOn)
                    {
                        baysToGetDetailsOn.AddRange(pln.Bays);
                        fittingsToGetDetailsOn.AddRange(pln.Fittings);
                        pososToGetDetailsOn.AddRange(pln.PointsOfSale);
                    }

                    foreach (var fitting in fittingsToGetDetailsOn)
                        posToGetDetailsOn.AddRange(fitting.Positions);
                }

                if (plnsToGetDetailsOn.Count > 0)
                {
                    // The order of this reflection list fixes the column order of the Planograms
                    // section. The header and every data row are built from the same list, so they
                    // line up.
                    var properties = new List<PropertyInfo>
                    {
                        typeof(PlanogramObj).GetProperty("Name")!, typeof(PlanogramObj).GetProperty("ID")!,
                        typeof(PlanogramObj).GetProperty("DocumentID")!, typeof(PlanogramObj).GetProperty("Index")!,
                        typeof(PlanogramObj).GetProperty("SelectedOutlet")!,
                        typeof(PlanogramObj).GetProperty("SelectedChannel")!,
                        typeof(PlanogramObj).GetProperty("CaseRule")!,
                        typeof(PlanogramObj).GetProperty("MinimumDaysCover")!, typeof(PlanogramObj).GetProperty("DesiredDaysCover")!,
                        typeof(PlanogramObj).GetProperty("Stores")!, typeof(PlanogramObj).GetProperty("Weighted")!,
                        typeof(PlanogramObj).GetProperty("Comments")!
                    };
                    // Rotations gets a column only when at least one requested planogram has
                    // rotations.
                    if (plnsToGetDetailsOn.Any(pln => pln.Rotations.Count > 0)) properties.Add(typeof(PlanogramObj).GetProperty("Rotations")!);
                    if (plnsToGetDetailsOn.Any(pln => pln.ViewPoints.Count > -1)) properties.Add(typeof(PlanogramObj).GetProperty("ViewPoints")!);
                    properties.AddRange([typeof(PlanogramObj).GetProperty("BayIDs")!, typeof(PlanogramObj).GetProperty("FittingIDs")!,
                                         typeof(PlanogramObj).GetProperty("PointOfSaleIDs")!, typeof(PlanogramObj).GetProperty("Classifications")!]);
                    // Each section is wrapped in tag-like opening and closing lines so the reader
                    // can tell where one table ends and the next starts.
                    fixtureData.Add("<Planograms>");
                    // The header row is the tab-joined property names, with a fixed list of labels
                    // appended after the last name, Classifications.
                    fixtureData.Add(string.Join("\t", properties.Select(p => p.Name)) + ": Group, Department, Category, SubCategory, Cluster, Region, Status");
                    // One row per planogram, with each value formatted by PropertyString in the
                    // same order as the header.
                    plnsToGetDetailsOn.ForEach(pln => fixtureData.Add(
                        string.Join("\t", properties.Select(p => PropertyString(pln, p)))));
                    fixtureData.Add("</Planograms>");
                }

                if (baysToGetDetailsOn.Count > 0)
                {
                    // The bay columns are fixed. Values go through PropertyString, just as for
                    // planograms.
                    PropertyInfo[] properties = [
                        typeof(BayObj).GetProperty("ID")!, typeof(BayObj).GetProperty("PlanogramID")!, typeof(BayObj).GetProperty("Index")!,
                        typeof(BayObj).GetProperty("Height")!, typeof(BayObj).GetProperty("Width")!, typeof(BayObj).GetProperty("Depth")!,
                        typeof(BayObj).GetProperty("BaseHeight")!, typeof(BayObj).GetProperty("Thickness")!, typeof(BayObj).GetProperty("NotchSeparation")!,
                        typeof(BayObj).GetProperty("NotchOffset")!, typeof(BayObj).GetProperty("Colour")!, typeof(BayObj).GetProperty("BorderColour")!,
                        typeof(BayObj).GetProperty("BaseColour")!, typeof(BayObj).GetProperty("BaseBorderColour")!, typeof(BayObj).GetProperty("BorderThickness")!
                    ];
                    fixtureData.Add("<Bays>");
                    // Only the header spelling changes from "Colour" to "Color" (e.g.
                    // BaseBorderColour becomes BaseBorderColor). The property values are read
                    // unchanged.
                    fixtureData.Add(string.Join("\t", properties.Select(p => p.Name.Replace("Colour", "Color"))));
                    baysToGetDetailsOn.ForEach(b => fixtureData.Add(
                        string.Join("\t", properties.Select(p => PropertyString(b, p)))));
                    fixtureData.Add("</Bays>");
                }

                if (fittingsToGetDetailsOn.Count > 0)
                {
                    // These are the fitting columns common to every fitting type. Type-specific
                    // settings go into a trailing "Other Details" column, added in the header
                    // below.
                    PropertyInfo[] properties = [
                        typeof(FittingObj).GetProperty("ID")!, typeof(FittingObj).GetProperty("PlanogramID")!,
                        typeof(FittingObj).GetProperty("FittingType")!, typeof(FittingObj).GetProperty("Height")!,
                        typeof(FittingObj).GetProperty("Width")!, typeof(FittingObj).GetProperty("Depth")!,
                        typeof(FittingObj).GetProperty("X")!, typeof(FittingObj).GetProperty("Y")!, typeof(FittingObj).GetProperty("Z")!,
                        typeof(FittingObj).GetProperty("Flow")!,
                        typeof(FittingObj).GetProperty("MaxMerchHeight")!, typeof(FittingObj).GetProperty("Colour")!,
                        typeof(FittingObj).GetProperty("BorderColour")!, typeof(FittingObj).GetProperty("BorderThickness")!,
                        typeof(FittingObj).GetProperty("PositionIDs")!
                    ];
                    fixtureData.Add("<Fittings>");
                    fixtureData.Add(string.Join("\t", properties.Select(p => p.Name.Replace("Colour", "Color"))) + "\tOther Details");
                    foreach (var fitting in fittingsToGetDetailsOn)
                    {
                        // lineData starts with the fixed columns. extraData gathers "Name: value"
                        // pairs that become a single comma-separated last column.
                        var lineData = properties.Select(p => PropertyString(fitting, p)).ToList();
                        var extraData = new List<string>(); //data output differently per fitting type
                        // Each optional setting is written only when non-zero, which keeps rows
                        // short. The stored integer is scaled on output, e.g. AngleDown 1500 is
                        // written as "Angle: 15".
                        if (fitting.AngleDown != 0)
                            extraData.Add("Angle: " + (fitting.AngleDown / 100.0).ToString(CultureInfo.InvariantCulture));
                        // Length-like settings are divided by 1000, e.g. a MaxMerchDepth of 25000
                        // is written as 25. InvariantCulture keeps '.' as the decimal separator
                        // whatever the machine locale.
                        if (fitting.MaxMerchDepth != 0)
                            extraData.Add("MaxMerchDepth: " + (fitting.MaxMerchDepth / 1000.0).ToString(CultureInfo.InvariantCulture));
                        if (fitting.YOffset != 0)
                            extraData.Add("YOffset: " + (fitting.YOffset / 1000.0).ToString(CultureInfo.InvariantCulture));
                        if (fitting.ZOffset != 0)
                            extraData.Add("ZOffset: " + (fitting.ZOffset / 1000.0).ToString(CultureInfo.InvariantCulture));
                        if (fitting.MinimumSeparation != 0)
                            extraData.Add("MinimumSeparation: " + (fitting.MinimumSeparation / 1000.0).ToString(CultureInfo.InvariantCulture));
                        if (fitting.MinimumFacingWidth != 0)
                            extraData.Add("MinimumFacingWidth: " + (fitting.MinimumFacingWidth / 1000.0).ToString(CultureInfo.InvariantCulture));
                        if (fitting.EdgeSeparation != 0)
                            extraData.Add("EdgeSeparation: " + (fitting.EdgeSeparation / 1000.0).ToString(CultureInfo.InvariantCulture));
                        if (fitting.BackSeparation != 0)
                            extraData.Add("BackSeparation: " + (fitting.BackSeparation / 1000.0).ToString(CultureInfo.InvariantCulture));
                        // MerchandiseAngle is divided by -100, so its sign is flipped as well as
                        // scaled: 1500 becomes -15.
                        if (fitting.MerchandiseAngle != 0)
                            extraData.Add("MerchandiseAngle: " + (fitting.MerchandiseAngle / -100.0).ToString(CultureInfo.InvariantCulture));
                        if (fitting.ArmAngle != 0)
                            extraData.Add("ArmAngle: " + (fitting.ArmAngle / 100.0).ToString(CultureInfo.InvariantCulture));
                        // The flag appears only when true, so its absence means false.
                        if (fitting.ExcludeProductReport)
                            extraData.Add("ExcludeFromReport: " + fitting.ExcludeProductReport.ToString(CultureInfo.InvariantCulture));
                        // The riser colours are listed only alongside a positive riser value.
                        if (fitting.Riser > 0)
                        {
                            extraData.Add("Riser: " + (fitting.Riser / 1000.0).ToString(CultureInfo.InvariantCulture));
                            extraData.Add("RiserColor: " + fitting.RiserColour);
                            extraData.Add("RiserBorderColor: " + fitting.RiserBorderColour);
                        }

                        // The FittingType match is exact and case-sensitive. Types not listed here
                        // get only the common extras above.
                        switch (fitting.FittingType)
                        {
                            // Chest fittings write all of their wall and floor values even when
                            // they are zero, unlike the optional extras above.
                            case "Chest":
                                extraData.Add("FrontWall: " + (fitting.FrontWall / 1000.0).ToString(CultureInfo.InvariantCulture));
                                extraData.Add("LeftWall: " + (fitting.LeftWall / 1000.0).ToString(CultureInfo.InvariantCulture));
                                extraData.Add("RightWall: " + (fitting.RightWall / 1000.0).ToString(CultureInfo.InvariantCulture));
                                extraData.Add("BackWall: " + (fitting.BackWall / 1000.0).ToString(CultureInfo.InvariantCulture));
                                extraData.Add("FloorHeight: " + (fitting.FloorHeight / 1000.0).ToString(CultureInfo.InvariantCulture));
                                extraData.Add("ZFlow: " + fitting.ZFlow);
                                break;
                            // Table and Curved Shelf share the corner radii and PositionCover.
                            // Only Table continues on to the leg settings below.
                            case "Table":
                            case "Curved Shelf":
                                extraData.Add("FrontLeftRadius: " + (fitting.FrontLeftRadius / 1000.0).ToString(CultureInfo.InvariantCulture));
                                extraData.Add("FrontRightRadius: " + (fitting.FrontRightRadius / 1000.0).ToString(CultureInfo.InvariantCulture));
                                extraData.Add("BackLeftRadius: " + (fitting.BackLeftRadius / 1000.0).ToString(CultureInfo.InvariantCulture));
                                extraData.Add("BackRightRadius: " + (fitting.BackRightRadius / 1000.0).ToString(CultureInfo.InvariantCulture));
                                // PositionCover uses a scale of 10000, not 1000, e.g. 7500 is
                                // written as 0.75.
                                extraData.Add("PositionCover: " + (fitting.PositionCover / 10000.0).ToString(CultureInfo.InvariantCulture));
                                if (fitting.FittingType == "Table")
                                {
                                    extraData.Add("LegDisplay: " + fitting.LegDisplay);
                                    extraData.Add("LegOffset: " + (fitting.LegOffset / 1000.0).ToString(CultureInfo.InvariantCulture));
                                }

                                break;
                            // Both pegboard types write the first hole grid and arm depth.
                            // "Pegboard Multi" also writes the second grid below.
                            case "Pegboard":
                            case "Pegboard Multi":
                                extraData.Add("XHoleOffset: " + (fitting.XHoleOffset / 1000.0).ToString(CultureInfo.InvariantCulture));
                                extraData.Add("XHoleSeparation: " + (fitting.XHoleSeparation / 1000.0).ToString(CultureInfo.InvariantCulture));
                                extraData.Add("YHoleOffset: " + (fitting.YHoleOffset / 1000.0).ToString(CultureInfo.InvariantCulture));
                                extraData.Add("YHoleSeparation: " + (fitting.YHoleSeparation / 1000.0).ToString(CultureInfo.InvariantCulture));
                                extraData.Add("ArmDepth: " + (fitting.ArmDepth / 1000.0).ToString(CultureInfo.InvariantCulture));
                                if (fitting.FittingType == "Pegboard Multi")
                                {
                                    extraData.Add("X2HoleOffset: " + (fitting.X2HoleOffset / 1000.0).ToString(CultureInfo.InvariantCulture));
                                    extraData.Add("X2HoleSeparation: " + (fitting.X2HoleSeparation / 1000.0).ToString(CultureInfo.InvariantCulture));
                                    extraData.Add("Y2HoleOffset: " + (fitting.Y2HoleOffset / 1000.0).ToString(CultureInfo.InvariantCulture));
                                    extraData.Add("Y2HoleSeparation: " + (fitting.Y2HoleSeparation / 1000.0).ToString(CultureInfo.InvariantCulture));
                                }

                                break;
                            // A Bar adds only its arm depth.
                            case "Bar":
                                extraData.Add("ArmDepth: " + (fitting.ArmDepth / 1000.0).ToString(CultureInfo.InvariantCulture));
                                break;
                        }

                        // The extras are joined with ", " rather than tabs, so they stay within
                        // the single "Other Details" column.
                        lineData.Add(string.Join(", ", extraData));
                        fixtureData.Add(string.Join("\t", lineData));
                    }

                    fixtureData.Add("</Fittings>");
                }

                // Position columns come first, then one column per selected classification, then a
                // single "Other Merchandising Details" column.
                if (posToGetDetailsOn.Count > 0)
                {
                    PropertyInfo[] properties = [
                        typeof(PositionObj).GetProperty("ID")!, typeof(PositionObj).GetProperty("ProductID")!, typeof(PositionObj).GetProperty("FittingID")!,
                        typeof(PositionObj).GetProperty("Index")!, typeof(PositionObj).GetProperty("Height")!, typeof(PositionObj).GetProperty("Width")!,
                        typeof(PositionObj).GetProperty("Depth")!, typeof(PositionObj).GetProperty("X")!, typeof(PositionObj).GetProperty("Y")!,
                        typeof(PositionObj).GetProperty("Z")!, typeof(PositionObj).GetProperty("MerchStyle")!, typeof(PositionObj).GetProperty("LinearFacings")!,
                        typeof(PositionObj).GetProperty("VerticalFacings")!, typeof(PositionObj).GetProperty("RearFacings")!
                    ];
                    fixtureData.Add("<Positions>");
                    // The classification header cells are taken from the headings at the cI
                    // indexes. With no indexes the header gets no extra cells.
                    var classificationData = cI.Count == 0 ? string.Empty : "\t" + string.Join("\t", cI.Select(i => SpannerApp.SelectedDocument.ClassificationHeadings[i]));
                    fixtureData.Add(string.Join("\t", properties.Select(p => p.Name)) + classificationData + "\tOther Merchandising Details");
                    foreach (var position in posToGetDetailsOn)
                    {
                        var lineData = properties.Select(p => PropertyString(position, p)).ToList();
                        // A product with fewer classifications than an index gets an empty cell,
                        // which keeps the columns aligned. For example, with cI = [0, 2] and a
                        // product classified ["A", "B"], the cells are "A" and "".
                        lineData.AddRange(cI.Select(i => i < position.Product.Classifications.Count
                            ? position.Product.Classifications[i]
                            : string.Empty));
                        var extraData = new List<string>();
                        // Orientation is listed only when it differs from 4.
                        if (position.Orientation != 4)
                            extraData.Add("Orientation: " + PropertyString(position, typeof(PositionObj).GetProperty("Orientation")!));
                        // Squeeze values are written as one minus the stored factor and are
                        // omitted at 1.0. For example, a SqueezeFacing of 0.75 is written as
                        // "SqueezeFacing: 0.25".
                        if (position.SqueezeFacing != 1.0)
                            extraData.Add("SqueezeFacing: " + (1 - position.SqueezeFacing).ToString(CultureInfo.InvariantCulture));
                        if (position.MaxStack != 0)
                            extraData.Add("MaxStack: " + position.MaxStack.ToString(CultureInfo.InvariantCulture));
                        if (position.MaxBack != 0)
                            extraData.Add("MaxBack: " + position.MaxBack.ToString(CultureInfo.InvariantCulture));
                        // A non-zero MaxCaps turns on the whole group of cap settings. Without it,
                        // none of the cap fields are written.
                        if (position.MaxCaps != 0)
                        {
                            extraData.Add("MaxCaps: " + position.MaxCaps.ToString(CultureInfo.InvariantCulture));
                            extraData.Add("CapLinearFacings: " + position.CapLinearFacings.ToString(CultureInfo.InvariantCulture));
                            extraData.Add("CapVerticalFacings: " + position.CapVerticalFacings.ToString(CultureInfo.InvariantCulture));
                            extraData.Add("CapRearFacings: " + position.CapRearFacings.ToString(CultureInfo.InvariantCulture));
                            extraData.Add("CapMerchStyle: " + position.CapMerchStyle);
                            extraData.Add("CapOrientation: " + PropertyString(position, typeof(PositionObj).GetProperty("CapOrientation")!));
                            if (position.SqueezeCap != 1.0)
                                extraData.Add("SqueezeCap: " + (1 - position.SqueezeCap).ToString(CultureInfo.InvariantCulture));
                        }

                        // Side-cap settings are written only when there is at least one side-cap
                        // linear facing.
                        if (position.SideCapLinearFacings > 0)
                        {
                            extraData.Add("SideCapLinearFacings: " + position.SideCapLinearFacings.ToString(CultureInfo.InvariantCulture));
                            extraData.Add("SideCapVerticalFacings: " + position.SideCapVerticalFacings.ToString(CultureInfo.InvariantCulture));
                            extraData.Add("SideCapRearFacings: " + position.SideCapRearFacings.ToString(CultureInfo.InvariantCulture));
                            extraData.Add("SideCapToRight: " + position.SideCapToRight.ToString(CultureInfo.InvariantCulture));
                            extraData.Add("SideCapMerchStyle: " + position.SideCapMerchStyle);
                            extraData.Add("SideCapOrientation: " + PropertyString(position, typeof(PositionObj).GetProperty("SideCapOrientation")!));
                            if (position.SqueezeSideCap != 1.0)
                                extraData.Add("SqueezeSideCap: " + (1 - position.SqueezeSideCap).ToString(CultureInfo.InvariantCulture));
                        }

                        // The "Pegboard" prefix covers both "Pegboard" and "Pegboard Multi", so
                        // both get RowX/RowY. Only the Multi type adds NormalRow.
                        if (position.Fitting.FittingType.StartsWith("Pegboard"))
                        {
                            extraData.Add("RowX: " + position.RowX.ToString(CultureInfo.InvariantCulture));
                            extraData.Add("RowY: " + position.RowY.ToString(CultureInfo.InvariantCulture));
                            if (position.Fitting.FittingType == "Pegboard Multi")
                                extraData.Add("NormalRow: " + position.NormalRow.ToString(CultureInfo.InvariantCulture));
                        }

                        // Chest positions report their row coordinates only when the chest's flow
                        // is "Manual".
                        if (position.Fitting.FittingType == "Chest" && position.Fitting.Flow == "Manual")
                        {
                            extraData.Add("RowX: " + position.RowX.ToString(CultureInfo.InvariantCulture));
                            extraData.Add("RowY: " + position.RowY.ToString(CultureInfo.InvariantCulture));
                        }

                        lineData.Add(string.Join(", ", extraData));
                        fixtureData.Add(string.Join("\t", lineData));
                    }

                    fixtureData.Add("</Positions>");
                }

                if (pososToGetDetailsOn.Count > 0)
                {
                    // ID and PlanogramID are not in this reflection list. They are written by hand
                    // as the first two cells of each row, matching the literal header prefix
                    // below.
                    PropertyInfo[] properties = [
                        //Not much in the PointOfSaleObj
                        typeof(PointOfSaleObj).GetProperty("Height")!, typeof(PointOfSaleObj).GetProperty("Width")!, typeof(PointOfSaleObj).GetProperty("Depth")!,
                        typeof(PointOfSaleObj).GetProperty("X")!, typeof(PointOfSaleObj).GetProperty("Y")!, typeof(PointOfSaleObj).GetProperty("Z")!,
                        typeof(PointOfSaleObj).GetProperty("AngleX")!, typeof(PointOfSaleObj).GetProperty("AngleY")!,
                        typeof(PointOfSaleObj).GetProperty("DisAppear")!, typeof(PointOfSaleObj).GetProperty("Obstructs")!,
                        typeof(PointOfSaleObj).GetProperty("Colour")!,
                        typeof(PointOfSaleObj).GetProperty("BorderColour")!, typeof(PointOfSaleObj).GetProperty("BorderThickness")!
                    ];
                    fixtureData.Add("<PointOfSale>");
                    // Text is the last column and is taken from Txt.
                    fixtureData.Add("ID\tPlanogramID\t" + string.Join("\t", properties.Select(p => p.Name.Replace("Colour", "Color"))) + "\tText");
                    // A point of sale without a planogram gets "ERROR" in the PlanogramID cell. In
                    // the text, tabs become spaces and CR/LF become the literal characters \r and
                    // \n, so each point of sale stays on one line and its columns stay intact.
                    pososToGetDetailsOn.ForEach(pos =>
                        fixtureData.Add(string.Join("\t", new[] { pos.ID, pos.Planogram == null ? "ERROR" : pos.Planogram.ID }
                            .Concat(properties.Select(p => PropertyString(pos, p)))
                            .Append(pos.Txt.Replace("\t", " ").Replace("\r", "\\r").Replace("\n", "\\n"))))
                    );
                    fixtureData.Add("</PointOfSale>");
                }
            }

            // The sections appear in a fixed order: Planograms, Bays, Fittings, Positions,
            // PointOfSale. Any "not found" lines come first, and everything is joined with
            // newlines into the single string the tool returns.
            return string.Join("\n", fixtureData);
        }
        catch (Exception err)
        {
            // Only the message is returned, without the exception type or stack trace.
            return err.Message;
        }
    }
}
