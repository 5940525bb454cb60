/*
 * Compares a demand model's predicted sales for two planograms and writes the result as text.
 * DemandModelCompare resolves the planogram to compare and the one to compare with, then predicts
 * sales for each one's range. It applies the document's space model when there is one and splits
 * each product's change into range effect and merchandising effects. It then builds tab-separated
 * tables by segment and by product. DemandSalesDataText and DemandMeasureNotes describe which
 * sales data the model reads and what it lacks; each check that fails returns a sentence in place
 * of the tables.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using static Spanner2.AiDataTransferModels;

namespace Spanner2
{
	public static partial class AiTools
	{
/// <summary>An outlet's or channel's name in quotes, "(none)" where there is none.</summary>
static string SubsName(string name) => string.IsNullOrEmpty(name) ? "(none)" : "'" + name + "'";

/// <summary>
/// Used in the comparison's heading. Substitute demand replaces the sales data entirely, so in that
/// case outlet, channel and measures go unmentioned.
/// </summary>
static string DemandSalesDataText(DocumentObj doc, CoverageDemandModel model, int outlet, int channel)
{
	if (model.UsesSubstituteDemand)
	{
		return "No rate of sale measure is named, so each product's total demand in substitute data set '" + model.SubstituteSetName + "' stands in for its rate of sale; products with no data there count as nothing.";
	}

	// A distribution code counts only if it is named and matches one of the document's measures,
	// so a code with no match reads the same as no code.
	var hasDistribution = !string.IsNullOrEmpty(model.DistributionMeasureCode) && doc.Measures.Any(m => m.Code == model.DistributionMeasureCode);
	return "Sales data: outlet " + SubsName(doc.OutletByIndex(outlet)) + ", channel " + SubsName(doc.ChannelByIndex(channel)) + ", " + DemandMeasureName(doc, model.RateOfSaleMeasureCode) + ", " + DemandTime(doc, model.TimeIndex) + (hasDistribution ? string.Empty : ", with no distribution measure") + ".";
}

/// <summary>Says what the model needs from the document's data, and what of it is missing.</summary>
static List<string> DemandMeasureNotes(DocumentObj doc, CoverageDemandModel model)
{
	// The branches run in order of what blocks prediction most, so at most one note is given; the
	// list comes back empty when the model has everything it needs.
	var notes = new List<string>();
	if (model.UsesSubstituteDemand)
	{
		notes.Add("The model names no rate of sale measure, so it predicts with each product's total demand in substitute data set '" + model.SubstituteSetName + "' in place of a rate of sale: products with no data there count as nothing, and the figures are in the data's units. Give RateOfSaleMeasure (here or with Action 'Edit') to predict from the document's sales data.");
	}
	else if (doc.Measures.All(m => m.Code != model.RateOfSaleMeasureCode))
	{
		notes.Add("The model can't predict yet: its rate of sale measure is " + DemandMeasureName(doc, model.RateOfSaleMeasureCode) + ". Give RateOfSaleMeasure, here or with Action 'Edit'.");
	}
	else if (string.IsNullOrEmpty(model.DistributionMeasureCode))
	{
		notes.Add("The model names no distribution measure, so each product's rate of sale is taken as it is, the outlet's where it has one and otherwise the channel's. With DistributionMeasure, a product with little distribution is given the rate of sale of products like it.");
	}
	else if (doc.Measures.All(m => m.Code != model.DistributionMeasureCode))
	{
		notes.Add("The model's distribution measure is " + DemandMeasureName(doc, model.DistributionMeasureCode) + ", so it predicts without one: each product's rate of sale is taken as it is.");
	}

	return notes;
}

static string DemandModelCompare(DocumentObj doc, CoverageDemandModel model, AiDataTransferModels.DemandModelRequest request)
{
	// A non-null text from DemandPlanogram ends the comparison and is returned as it is; otherwise
	// the out value holds the planogram, which may still be null and is checked below.
	var planText = DemandPlanogram(doc, request.Planogram, doc.SelectedPlanogram, out var after);
	if (planText != null) return planText;
	var comparisonText = DemandPlanogram(doc, request.CompareWith, doc.ComparisonPlan, out var before);
	if (comparisonText != null) return comparisonText;
	if (after == null) return "No planogram is selected: name the planogram to compare in Planogram.";
	if (before == null) return "The document has no comparison planogram: name the planogram to compare with in CompareWith.";
	// The same object on both sides would give a change of zero for every product.
	if (ReferenceEquals(before, after)) return "Planogram '" + after.Name + "' would be compared with itself: name another planogram in CompareWith.";
	// MaxRows of zero or less means 50; otherwise it is held to 1 to 2000, so 5000 gives 2000 and
	// 7 stays 7.
	var maximum = System.Math.Max(1, System.Math.Min(2000, request.MaxRows <= 0 ? 50 : request.MaxRows));
	// Outlet and channel come from the planogram being compared, falling back to the document's
	// defaults when its index is below zero. Both predictions use the same pair, so any difference
	// comes from range and space alone.
	var outlet = ((after.SelectedOutletIndex > -1) ? after.SelectedOutletIndex : doc.DefaultSelectedOutletIndex);
	var channel = ((after.SelectedChannelIndex > -1) ? after.SelectedChannelIndex : doc.DefaultSelectedChannelIndex);
	// Positions without a product are dropped, and a product placed several times counts once.
	var beforeRange = new HashSet<ProductObj>(before.Positions().Select(psn => psn.Product).Where(pr => pr != null));
	var afterRange = new HashSet<ProductObj>(after.Positions().Select(psn => psn.Product).Where(pr => pr != null));
	// Only values above zero get a plus; zero shows no sign.
	string Signed(double value) => (value > 0 ? "+" : string.Empty) + SubsAmount(value);
	var beforePrediction = model.Predict(doc, beforeRange, outlet, channel, false);
	var afterPrediction = model.Predict(doc, afterRange, outlet, channel, false);
	if (beforePrediction == null || afterPrediction == null) return DemandCantPredict(doc, model);
	var space = doc.SpaceModel;
	// With no space model, Apply gets no index lookup and 1 as its last argument. With one, a
	// product missing from the planogram's indices is given NaN.
	CoverageSpaceResult ApplySpace(CoveragePredictionResult demand, HashSet<ProductObj> range, PlanogramObj plan)
	{
		if (space == null) return CoverageSpace.Apply(model, demand, range, null, 1);
		var indices = space.MerchandisingIndices(plan);
		return CoverageSpace.Apply(model, demand, range, pr => indices.TryGetValue(pr, out var index) ? index : double.NaN, space.Incremental);
	}
	var beforeSpace = ApplySpace(beforePrediction, beforeRange, before);
	var afterSpace = ApplySpace(afterPrediction, afterRange, after);
	var split = CoverageSplit.Compare(model, beforeSpace, afterSpace);
	// Rows are sorted by membership: added rows are missing from before, removed rows are missing
	// from after, and the rest are on both.
	var added = split.Where(r => !r.InBefore).ToList();
	var removed = split.Where(r => !r.InAfter).ToList();
	var both = split.Where(r => r.InBefore && r.InAfter).ToList();
	var salesChange = afterSpace.RangeSales - beforeSpace.RangeSales;
	var rangeEffect = split.Sum(r => r.RangeEffect);
	var ownSpaceEffect = split.Sum(r => r.SpaceEffect);
	var othersSpaceEffect = split.Sum(r => r.OthersSpaceEffect);
	var lines = new List<string>
	{
		"Demand model '" + model.Name + "'" + ((space != null) ? " with the space model '" + space.Name + "'" : string.Empty) + ". " +
		"From planogram '" + before.Name + "' (" + before.ID + "), " + SubsCount(beforeRange.Count, "product") + ", " +
		"to planogram '" + after.Name + "' (" + after.ID + "), " + SubsCount(afterRange.Count, "product") + ": " +
		added.Count + " added, " + removed.Count + " removed, " + both.Count + " on both. " +
		"For both: " + DemandSalesDataText(doc, model, outlet, channel) + (model.UsesSubstituteDemand ? string.Empty : " (the outlet and channel of '" + after.Name + "')")
	};
	// The percentage is shown only when the before total is above zero, which avoids dividing by
	// zero. For example, 200 before and 230 after gives +30 (+15.0%). Invariant culture keeps the
	// decimal point the same whatever the machine's settings.
	lines.Add("Predicted sales " + SubsAmount(beforeSpace.RangeSales) + " before, " + SubsAmount(afterSpace.RangeSales) + " after: " + Signed(salesChange) + (beforeSpace.RangeSales > 0 ? " (" + ((salesChange >= 0) ? "+" : string.Empty) + (100 * salesChange / beforeSpace.RangeSales).ToString("0.0", CultureInfo.InvariantCulture) + "%)" : string.Empty) + ". " +
		"Range effect " + Signed(rangeEffect) + ": products added " + Signed(added.Sum(r => r.RangeEffect)) + ", products removed " + Signed(removed.Sum(r => r.RangeEffect)) + ", products on both " + Signed(both.Sum(r => r.RangeEffect)) + ". " +
		((space != null) ? $"Space effect {Signed(ownSpaceEffect + othersSpaceEffect)}: the products' own merchandising {Signed(ownSpaceEffect)}, other products' merchandising {Signed(othersSpaceEffect)}." : "The document has no space model, so the whole change is range effect."));
	lines.Add("For a product on both planograms: range effect = the change in its demand model sales x the average of its two merchandising indices; own merchandising = the change in its index x the average of its two demand model sales. The two add up to its change exactly, whichever is thought of as coming first. Other products' merchandising = the change in what their lifts take from it and their losses give it. A product on one planogram only is all range effect.");
	lines.Add("Segment\tBefore\tAfter\tChange\tRange effect\tOwn merchandising\tOther products' merchandising");
	// Rows with a null segment are summed together under "(no segment)".
	foreach (var segment in split.GroupBy(r => r.Segment ?? "(no segment)"))
	{
		lines.Add($"{segment.Key}\t{SubsAmount(segment.Sum(r => r.Before))}\t{SubsAmount(segment.Sum(r => r.After))}\t{Signed(segment.Sum(r => r.Change))}\t{Signed(segment.Sum(r => r.RangeEffect))}\t{Signed(segment.Sum(r => r.SpaceEffect))}\t{Signed(segment.Sum(r => r.OthersSpaceEffect))}");
	}

	// The totals use the range sales of the two space results, while the effect columns are sums
	// over the split rows.
	lines.Add($"Total\t{SubsAmount(beforeSpace.RangeSales)}\t{SubsAmount(afterSpace.RangeSales)}\t{Signed(salesChange)}\t{Signed(rangeEffect)}\t{Signed(ownSpaceEffect)}\t{Signed(othersSpaceEffect)}");
	// Rows with no change are left out. The rest are ranked by size whatever their sign, so a drop
	// of 40 comes before a rise of 30.
	var rows = split.Where(r => r.Change != 0).OrderByDescending(r => System.Math.Abs(r.Change)).ToList();
	// The note on MaxRows appears only when rows are cut off.
	lines.Add("Products, the largest change first" + ((rows.Count > maximum) ? $" ({maximum} of {rows.Count}; raise MaxRows for more)" : string.Empty) + ":");
	lines.Add("ID\tName\tSegment\tOn\tBefore\tAfter\tChange\tRange effect\tOwn merchandising\tOther products' merchandising");
	foreach (var row in rows.Take(maximum))
	{
		// The merchandising columns are left blank for a product on one planogram only, since all
		// its change is range effect.
		lines.Add($"{row.Product.ID}\t{row.Product.Name}\t{row.Segment ?? "(no segment)"}\t{(row.InBefore ? (row.InAfter ? "Both" : "Removed") : "Added")}\t{SubsAmount(row.Before)}\t{SubsAmount(row.After)}\t{Signed(row.Change)}\t{Signed(row.RangeEffect)}\t{(row.InBefore && row.InAfter ? Signed(row.SpaceEffect) : string.Empty)}\t{(row.InBefore && row.InAfter ? Signed(row.OthersSpaceEffect) : string.Empty)}");
	}

	// When every product's change is zero, the table stays empty, so this line says why.
	if (rows.Count == 0) lines.Add("(no product's predicted sales differ)");
	return string.Join("\n", lines);
}
	}
}
