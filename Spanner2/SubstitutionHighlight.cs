/*
 * Colours the products of the selected planogram for the substitution highlight and builds its
 * legend, in one of three modes: by substitute circle, by whether a product has substitution data,
 * or by the substitute links of one anchor product. Highlight creates the settings and stores them
 * on the document. Set then rebuilds them: it fetches the measures for the selected planogram and
 * hands off to SetCircles, SetData or SetSubstitutes, which fill substitutionColours and Legend
 * before ApplyHighlight runs. ColourOf reads those colours back for each product. The document
 * keeps state between calls: circle colour indices keyed by lead product, the anchor product, and
 * a flag that allows only one pending queued refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace Spanner2;

public static class SubstitutionHighlight
{
    /// <summary>
    /// The Type value that marks a highlight as this one; SelectionChanged and its queued refresh
    /// both check it before acting.
    /// </summary>
    public const string HighlightType = "Substitution";

    /// <summary>
    /// Mode values stored in the highlight's Tag; Set treats any other Tag, including null or a
    /// non-string, as ByCircle.
    /// </summary>
    public const string ByCircle = "Circle";
    public const string ByData = "Data";
    public const string BySubstitutes = "Substitutes";

    /// <summary>
    /// Circles take colours from this list by index modulo its length, so with more circles than
    /// entries some colours repeat.
    /// </summary>
    internal static readonly Color[] palette =
    {
        Color.FromRgb  ( 31,119,180 ),
        Color.FromRgb ( 255,127, 14 ),
        Color.FromRgb (  44,160, 44 ),
        Color.FromRgb ( 214, 39, 40 ),
        Color.FromRgb ( 148,103,189 ),
        Color.FromRgb ( 140, 86, 75 ),
        Color.FromRgb ( 227,119,194 ),
        Color.FromRgb (  23,190,207 ),
        Color.FromRgb ( 188,189, 34 ),
        Color.FromRgb (  57, 59,121 ),
        Color.FromRgb ( 173, 73, 74 ),
        Color.FromRgb (  99,121, 57 ),
    };

    static readonly Color hasDataColour = Color.FromRgb( 70, 130, 180);
    static readonly Color noDataColour  = Color.FromRgb(255, 165,   0);

    /// <summary>
    /// Substitutes-mode colours: the anchor, products the anchor passes demand to, products passing
    /// demand to the anchor, links in both directions, and unlinked products.
    /// </summary>
    static readonly Color anchorColour     = Color.FromRgb(255, 215,  0);
    static readonly Color substituteColour = Color.FromRgb( 44, 160, 44);
    static readonly Color substituteOfColour = Color.FromRgb( 31,119,180);
    static readonly Color bothColour       = Color.FromRgb(148, 103, 189);
    static readonly Color noneColour       = Colors.Silver;

    public static void Highlight(DocumentObj doc, string option)
    {
        if ( doc == null ) return;
        // In substitutes mode an anchor is taken from the list selection only when none is set
        // yet; SetSubstitutes checks it again on every rebuild.
        if ( option == BySubstitutes && doc.substitutionHighlightAnchor == null ) doc.substitutionHighlightAnchor = SelectedProduct(doc);
        var highlight = new HighlightSettingsObj { Type = HighlightType, Tag = option};
        highlight.SetScope("Planogram");
        doc.Highlight = highlight;
        Set(highlight, doc);
    }

    /// <summary>
    /// A null highlight, a null product, a missing colour map or a product absent from the map all
    /// give the silver none colour.
    /// </summary>
    public static Color ColourOf(HighlightSettingsObj highlight, ProductObj product)
    {
        return highlight?.substitutionColours != null && product != null && highlight.substitutionColours.TryGetValue( product, out var colour) ? colour : noneColour;
    }

    /// <summary>
    /// The legend, calculated colours and colour map are cleared first so that each call rebuilds
    /// from nothing, whatever the mode.
    /// </summary>
    public static void Set(HighlightSettingsObj highlight, DocumentObj doc)
    {
        highlight.SetScope("Planogram");
        highlight.Legend.Clear();
        highlight.CalcColours.Clear();
        highlight.substitutionColours = new Dictionary<ProductObj, Color>();

        var option = highlight.Tag as string ?? ByCircle;
        var plan = doc.SelectedPlanogram;
        var result = plan == null ? null : SubstitutionMeasures.For(plan);

        // With no measures, a planogram whose document has no substitutes clears the highlight
        // entirely. Otherwise the legend title reports either no planogram or no data, and no
        // product gets a colour.
        if ( result == null )
        {
            if ( plan != null && ( doc.Substitutes == null || doc.Substitutes.Count == 0 ) ) {doc.ClearHighlight(); return;}
            highlight.LegendTitle = plan == null ? SpannerLanguage.No + " " + SpannerLanguage.Planogram
                                                 : $"{SpannerLanguage.No} {SpannerLanguage.Substitution} {SpannerLanguage.Data}";
            highlight.ApplyHighlight(doc);
            return;
        }

        // The measures cover the whole range, but the legends only count products positioned on
        // this planogram.
        var onPlan = new HashSet<ProductObj>(plan.Positions().Select(psn => psn.Product).Where(pr => pr != null));

        switch ( option )
        {
            case ByData  :                 SetData      (highlight, result, onPlan); break;
            case BySubstitutes : SetSubstitutes (highlight, doc, result, onPlan); break;
            default     :                 SetCircles   (highlight, doc, result, onPlan); break;
        }

        highlight.ApplyHighlight(doc);
    }

    static void SetCircles(HighlightSettingsObj highlight, DocumentObj doc, SubstitutionMeasuresResult result, HashSet<ProductObj> onPlan)
    {
        // The index map lives on the document and is created on first use, so a circle keeps its
        // colour across refreshes.
        var assigned = doc.substitutionCircleColours ?? (doc.substitutionCircleColours = new Dictionary<ProductObj, int>());

        //each circle is identified by its lead product, the product at index 0
        //the leads may have changed, update the permenant assigned dictionary
        var leads = new HashSet<ProductObj>(result.Circles.Select(c => c.Products[0]));
        // Circles whose lead product is gone lose their entry; ToList copies the keys first
        // because removing while enumerating the dictionary would throw.
        foreach ( var lead in assigned.Keys.Where(lead => !leads.Contains(lead)).ToList() ) assigned.Remove(lead);

        //the library of possible colours will cycle.  As well as a color used for a circle, we record the index value of the colour too
        //a circle that has already been assigned a colour keeps it.  A new circle gets the colour that is least used by the
        //circles already assigned, so that it does not repeat a colour another circle is showing when there is a choice

        foreach ( var circle in result.Circles)
        {
            var lead = circle.Products[0];
            if ( !assigned.TryGetValue(lead, out var colourIndex) )
            {
                // With 12 colours and stored indices {0,1,1}, counts start [1,2,0,…]. The minimum
                // is 0, so IndexOf gives 2 and the new circle takes colour 2. Ties go to the
                // lowest index.
                var counts = new int[palette.Length];
                foreach (var v in assigned.Values) counts[v % palette.Length]++;
                colourIndex = Array.IndexOf(counts, counts.Min());
                assigned[lead] = colourIndex;
            }
            var colour = palette[colourIndex % palette.Length];
            foreach (var p in circle.Products) highlight.substitutionColours[p] = colour;
            // Every member is coloured, but the legend lists only circles with at least one
            // product on this planogram.
            if ( circle.Products.Any(onPlan.Contains) ) highlight.Legend.Add(new StringStringObj(circle.Name, colour.ToString()));
        }

        // Adds a no-circle entry when some on-plan product did not receive a circle colour.
        if ( onPlan.Any(pr=> !highlight.substitutionColours.ContainsKey(pr)) ) highlight.Legend.Add(new StringStringObj(SpannerLanguage.No + " " + SpannerLanguage.Circle, noneColour.ToString()));
        highlight.LegendTitle = SpannerLanguage.Circle;
    }

    static void SetData(HighlightSettingsObj highlight, SubstitutionMeasuresResult result, HashSet<ProductObj> onPlan)
    {
        var withData = 0; var withoutData = 0;
        foreach (var pr in onPlan)
        {
            // A product missing from the measures, or one with no positive demand, counts as
            // without data.
            var has = result.For(pr)?.HasData ?? false;
            highlight.substitutionColours[pr] = has ? hasDataColour : noDataColour;
            if (has) withData++; else withoutData++;
        }

        highlight.Legend.Add(new StringStringObj($"{SpannerLanguage.Substitution} {SpannerLanguage.Data} ({withData})", hasDataColour.ToString()));
        highlight.Legend.Add(new StringStringObj($"{SpannerLanguage.No} {SpannerLanguage.Substitution} {SpannerLanguage.Data} ({withoutData})", noDataColour.ToString()));
        highlight.LegendTitle = SpannerLanguage.Substitution + " " + SpannerLanguage.Data;
    }

    static void SetSubstitutes(HighlightSettingsObj highlight, DocumentObj doc, SubstitutionMeasuresResult result, HashSet<ProductObj> onPlan)
    {
        var anchor = doc.substitutionHighlightAnchor;
        // A null anchor, or one no longer among the document's products, is replaced by the
        // current selection. If that is null too, only the title is set and every product reads as
        // the none colour.
        if ( anchor == null || !doc.Products.Contains(anchor) ) anchor = doc.substitutionHighlightAnchor = SelectedProduct(doc);
        if ( anchor == null )
        {
            highlight.LegendTitle = $"{SpannerLanguage.Selected} {SpannerLanguage.Product} : {SpannerLanguage.None}";
            return;
        }

        var index = result.Signature.SubstituteIndex;
        // demanded holds each substitute's share of the anchor's total demand. Repeated entries
        // for one product add up. Self-links and non-finite or non-positive transfers are skipped,
        // and nothing is added when the anchor's total demand is not positive.
        var demanded = new Dictionary<ProductObj, double>(); //-- substitutes of the anchor, with the share of the anchor's demand transferred to them
        var own = SubstitutionMeasures.SubstitutionOf(anchor, index);
        if ( own != null && double.IsFinite(own.totalDemand) && own.totalDemand > 0 )
            foreach (var sv in own.Substitutes)
                if ( sv.Product != null && !ReferenceEquals(sv.Product, anchor) && double.IsFinite(sv.transferredDemand) && sv.transferredDemand > 0 )
                {
                    demanded[sv.Product] = (demanded.TryGetValue(sv.Product, out var a) ? a : 0) + sv.transferredDemand / own.totalDemand;
                }

        // shares holds, for every other product, the fraction of its own total demand that
        // transfers to the anchor.
        var shares = new Dictionary<ProductObj, double>();
        foreach (var pr in doc.Products)
            if ( !ReferenceEquals(pr, anchor) )
            {
                var sub = SubstitutionMeasures.SubstitutionOf(pr, index);
                if ( sub == null || !double.IsFinite(sub.totalDemand) || sub.totalDemand <= 0 ) continue;
                var toAnchor = sub.Substitutes.Where(sv => ReferenceEquals(sv.Product, anchor) && double.IsFinite(sv.transferredDemand) && sv.transferredDemand > 0).Sum(sv => sv.transferredDemand);
                if ( toAnchor > 0 ) shares[pr] = toAnchor / sub.totalDemand;
            }

        //each product is shaded by the larger of the two shares
        //share is the proportion of their missing demand that is met by the other product
        //max is the maximum over the whole range so that the product with the biggest share is the darkest shade
        var max = demanded.Values.Concat(shares.Values).DefaultIfEmpty(0).Max();
        // Example: demanded {A:0.4} and shares {A:0.2, B:0.1} give a max of 0.4. A is linked both
        // ways, so it gets the both colour at strength 0.4/0.4=1. B gets the substitute-of colour
        // at strength 0.1/0.4=0.25.
        foreach (var pr in demanded.Keys.Union(shares.Keys))
        {
            var has = demanded.TryGetValue(pr, out var a); var has2 = shares.TryGetValue(pr, out var b);
            var baseColour = has && has2 ? bothColour : has ? substituteColour : substituteOfColour;
            var strength = Math.Max(a, b);
            highlight.substitutionColours[pr] = Shade(baseColour, max > 0 ? strength / max : 1);
        }

        // The anchor never enters either map, so it is always shown in the anchor colour.
        highlight.substitutionColours[anchor] = anchorColour;
        highlight.Legend.Add(new StringStringObj(anchor.Name, anchorColour.ToString()));
        highlight.Legend.Add(new StringStringObj("→ " + SpannerLanguage.Substitutes,                            substituteColour.ToString()));
        highlight.Legend.Add(new StringStringObj("← " + SpannerLanguage.Substitute + " " + SpannerLanguage.of,  substituteOfColour.ToString()));
        highlight.Legend.Add(new StringStringObj($"↔ {SpannerLanguage.Substitutes} + {SpannerLanguage.Substitute} {SpannerLanguage.of}", bothColour.ToString()));
        highlight.Legend.Add(new StringStringObj(SpannerLanguage.No + " " + SpannerLanguage.Link, noneColour.ToString()));
        // Counts the anchor's substitutes that are in the measured range but not on this
        // planogram, since their colours cannot be seen here.
        var offPlan = demanded.Keys.Count(pr => result.Signature.Range.Contains(pr) && !onPlan.Contains(pr));
        if ( offPlan > 0 ) highlight.Legend.Add(new StringStringObj($"+{offPlan} {SpannerLanguage.Substitutes} {SpannerLanguage.Not} {SpannerLanguage.On} {SpannerLanguage.Planogram}", noneColour.ToString()));
        highlight.LegendTitle = SpannerLanguage.Substitutes + " : " + anchor.Name;
    }

    static Color Shade(Color colour, double strength)
    {
        // Strength is clamped to 0..1. Example: strength 0.25 gives s=0.475, and a channel of 31
        // becomes round(255−224×0.475)=round(148.6)=149.
        var s = 0.3 + 0.7 * Math.Max(0, Math.Min(1, strength)); //-- 0.3 minimum so weaker links are still discernible, 1.0 strongest is full colour
        byte Mix(byte c) => (byte) Math.Round(255 + (c - 255) * s);    //-- blend toward white
        return Color.FromRgb(Mix(colour.R), Mix(colour.G), Mix(colour.B));
    }

    static ProductObj SelectedProduct(DocumentObj doc)
    {
        var plan = doc.SelectedPlanogram;
        // Prefers a selected product that has a position on the selected planogram, then any
        // selected product; returns null when nothing is selected.
        var result = doc.Products.FirstOrDefault(pr => pr.SelectedInList && plan != null && pr.Positions.Any(psn => psn.Planogram == plan));
        return result ?? doc.Products.FirstOrDefault(pr=> pr.SelectedInList);
    }

    /// <summary>
    /// Anchors an active substitutes highlight on this product and queues a refresh of the highlight.
    /// </summary>
    public static void SelectionChanged(ProductObj product)
    {
        var doc = product?.Doc;
        // Acts only while the document's active highlight is in substitutes mode; the anchor is
        // updated at once even when no refresh is queued.
        if ( doc?.Highlight == null || doc.Highlight.Type != HighlightType || doc.Highlight.Tag as string != BySubstitutes ) return;
        doc.substitutionHighlightAnchor = product;
        // Several selection changes before the dispatcher runs share one refresh, and that refresh
        // uses the latest anchor.
        if ( doc.substitutionHighlightQueued ) return;
        var dispatcher = Application.Current?.Dispatcher;
        // Without an application dispatcher the anchor is stored but no refresh is queued.
        if ( dispatcher == null ) return;

        doc.substitutionHighlightQueued = true;
        dispatcher.BeginInvoke(DispatcherPriority.Background, (Action) (() =>
                                                                        {
                                                                            // The flag is cleared first so that a selection made
                                                                            // during the update can queue another refresh. The
                                                                            // mode is checked again because the highlight may
                                                                            // have changed, and errors go to the application's
                                                                            // error handler.
                                                                            doc.substitutionHighlightQueued = false;
                                                                            try { if ( doc.Highlight != null && doc.Highlight.Type == HighlightType && doc.Highlight.Tag as string == BySubstitutes ) doc.UpdateHighlight(); }
                                                                            catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
                                                                        } ) );
    }
}
