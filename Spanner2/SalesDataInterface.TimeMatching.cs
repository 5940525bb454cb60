/*
 * Works out which of two reporting periods an external time label refers to, and helps fill the
 * measure and fixed-value mappings of the sales data window. TimeExtPrefixDateSuffixYrScores
 * splits a label into prefix, date text, suffix and a number, and starts its two-int score list at
 * zero. TimeMatchScoreUp rewrites that list from keywords and from Doc.Time1 and Doc.Time2, and
 * TimeMatchScoreValue turns the two signs into a short code such as "1P" or "2L". TimeMatchedCount
 * and TimeMatchedAlready count those codes in the shared MeasureOutletTime "Time" entry, and
 * GuessAMeasureMatch fills at most one empty "Measures" row per call.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;


namespace Spanner2;

public partial class SalesDataInterface : Window
{
    /// <summary>
    /// Builds a code from the signs of the two scores in Item6: index 0 gives "1" when negative
    /// (Time1 matched), "2" when positive (Time2 matched), nothing when zero; index 1 appends "P"
    /// when negative (previous) and "L" when positive (latest). For example scores {-1, 1} give
    /// "1L", and {0, 0} give an empty string. Only the signs count, so {-3, 2} also gives "1L".
    /// Item6 must hold at least two entries or indexing throws.
    /// </summary>
    private string TimeMatchScoreValue(Tuple<string, string, string, string, int, List<int>> timeMatchLine)
    {
        if (timeMatchLine.Item6[0] < 0)
        {
            if (timeMatchLine.Item6[1] < 0)
            {
                return "1P";  // latest Previous
            }
            else if (timeMatchLine.Item6[1] > 0)
            {
                return "1L";  // latest Latest
            }
            else
            {
                return "1";   // latest
            }
        }
        else if (timeMatchLine.Item6[0] > 0)
        {
            if (timeMatchLine.Item6[1] < 0)
            {
                return "2P"; // previous Previous
            }
            else if (timeMatchLine.Item6[1] > 0)
            {
                return "2L"; // previous Latest
            }
            else
            {
                return "2";  // previous
            }
        }
        else
        {
            if (timeMatchLine.Item6[1] < 0)
            {
                return "P";
            }
            else if (timeMatchLine.Item6[1] > 0)
            {
                return "L";
            }
            else
            {
                return string.Empty;
            }
        }
    }

    /// <summary>
    /// Resets both scores and rescores them from the label's prefix (Item2) and suffix (Item4), so
    /// repeated calls give the same result rather than adding up.
    /// </summary>
    private void TimeMatchScoreUp(Tuple<string, string, string, string, int, List<int>> timeMatchLine)
    {
        timeMatchLine.Item6[0] = 0;
        timeMatchLine.Item6[1] = 0;
        // Keeps a language word whole when it has three characters or fewer, and otherwise cuts it
        // to its first three, so an abbreviated label still matches.
        string LatestShort = SpannerLanguage.Latest.Length < 4 ? SpannerLanguage.Latest : SpannerLanguage.Latest.Substring(0, 3);
        string PreviousShort = SpannerLanguage.Previous.Length < 4 ? SpannerLanguage.Previous : SpannerLanguage.Previous.Substring(0, 3);
        // Takes the last space-separated word of the localised year-ago text as a further
        // previous-period keyword.
        string PriorYear = SpannerLanguage.Year_Ago.Split(" ").Last();
        // Latest keywords are tested first, and the previous keywords sit in an else branch, so a
        // label holding both kinds scores as latest (+1) only.
        if ((timeMatchLine.Item2.ToLower().Contains(SpannerLanguage.Latest, StringComparison.OrdinalIgnoreCase)) ||
            (timeMatchLine.Item4.ToLower().Contains(SpannerLanguage.Latest, StringComparison.OrdinalIgnoreCase)) ||
            (timeMatchLine.Item2.ToLower().Contains(LatestShort, StringComparison.OrdinalIgnoreCase)) ||
            (timeMatchLine.Item4.ToLower().Contains(LatestShort, StringComparison.OrdinalIgnoreCase)) ||
            (timeMatchLine.Item2.ToLower().Contains("latest", StringComparison.OrdinalIgnoreCase)) ||
            (timeMatchLine.Item4.ToLower().Contains("latest", StringComparison.OrdinalIgnoreCase)) ||
            (timeMatchLine.Item2.ToLower().Contains("lat.", StringComparison.OrdinalIgnoreCase)) ||
            (timeMatchLine.Item4.ToLower().Contains("lat.", StringComparison.OrdinalIgnoreCase)))
        {
            timeMatchLine.Item6[1] = timeMatchLine.Item6[1] + 1;
        }
        else if ((timeMatchLine.Item2.ToLower().Contains(SpannerLanguage.Previous, StringComparison.OrdinalIgnoreCase)) ||
            (timeMatchLine.Item4.ToLower().Contains(SpannerLanguage.Previous, StringComparison.OrdinalIgnoreCase)) ||
            (timeMatchLine.Item2.ToLower().Contains(PreviousShort, StringComparison.OrdinalIgnoreCase)) ||
            (timeMatchLine.Item4.ToLower().Contains(PreviousShort, StringComparison.OrdinalIgnoreCase)) ||
            (timeMatchLine.Item2.ToLower().Contains(PriorYear, StringComparison.OrdinalIgnoreCase)) ||
            (timeMatchLine.Item4.ToLower().Contains(PriorYear, StringComparison.OrdinalIgnoreCase)) ||
            (timeMatchLine.Item2.ToLower().Contains("ago", StringComparison.OrdinalIgnoreCase)) ||
            (timeMatchLine.Item4.ToLower().Contains("ago", StringComparison.OrdinalIgnoreCase)) ||
            (timeMatchLine.Item2.ToLower().Contains("ya", StringComparison.OrdinalIgnoreCase)) ||
            (timeMatchLine.Item4.ToLower().Contains("ya", StringComparison.OrdinalIgnoreCase)))
        {
            timeMatchLine.Item6[1] = timeMatchLine.Item6[1] - 1;
        }

        // Any text containing the digits of Time1 pulls index 0 down by one; "mat" in the prefix
        // also counts when Time1 is 52. For example, with Time1 = 52 the prefix "MAT to 2024"
        // scores -1.
        if ((timeMatchLine.Item2!.ToLower().Contains(Doc.Time1.ToString()) ||
            (timeMatchLine.Item4!.ToLower().Contains(Doc.Time1.ToString())) || 
            (timeMatchLine.Item2!.ToLower().Contains("mat",StringComparison.InvariantCultureIgnoreCase) && Doc.Time1 == 52)))
            {
            timeMatchLine.Item6[0] = timeMatchLine.Item6[0] - 1;
        }
        // This test runs independently of the Time1 test, so a label containing both numbers nets
        // zero at index 0 and TimeMatchScoreValue gives no period digit.
        if (timeMatchLine.Item2!.ToLower().Contains(Doc.Time2.ToString()) ||
                timeMatchLine.Item4!.ToLower().Contains(Doc.Time2.ToString()))
        {
            timeMatchLine.Item6[0] = timeMatchLine.Item6[0] + 1;
        }
    }

    /// <summary>
    /// Keeps, in this fixed order, those of the four full period/kind codes that already appear in
    /// at least one Time mapping row.
    /// </summary>
    private List<string> TimeMatchedAlready()
    {
        return (new List<string> { "1P", "1L", "2P", "2L"}).Where(s => TimeMatchedCount(s)>0).ToList();
    }

    private int TimeMatchedCount(string contained)
    {
        // Reads the shared mapping entry keyed "Time"; each row's Item2 holds the chosen values
        // for that row.
        Tuple<string, string, ObservableCollection<Tuple<string, List<string>>>>? timeMatches = MeasureOutletTime.FirstOrDefault(mot => mot.Item1 == "Time");
        // Counting is done only when every row has exactly one chosen value; otherwise the result
        // is 0 even if some rows match.
        if (timeMatches == null || !timeMatches.Item3.All(i3 => i3.Item2.Count == 1))
        {
            return 0;
        }
        else
        {
            // Uses substring matching, so a short code such as "1" would also count rows holding
            // "1P" or "1L".
            return timeMatches.Item3.Where(i3 => i3.Item2[0].Contains(contained)).Count();
        }

    }

    /// <summary>
    /// Splits an external time label into the tuple (original, prefix, date text, suffix, number,
    /// scores {0, 0}). A label with a month name and a digit after it is cut around that date;
    /// otherwise the label is split on separators and its integers are used.
    /// </summary>
    private Tuple<string, string, string, string, int, List<int>> TimeExtPrefixDateSuffixYrScores(string external)
    {
        List<string> Seperators = new List<string> { "/", "-", " ", ".", "," };
        // Month abbreviations from the invariant culture and from the current UI culture, so both
        // English and local month names are found.
        List<string> MonthsE = Enumerable.Range(1, 12).Select(m => String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:MMM}", new DateTime(2025, m, 1))).ToList();
        List<string> Months = Enumerable.Range(1, 12).Select(m => String.Format(System.Globalization.CultureInfo.CurrentUICulture, "{0:MMM}", new DateTime(2025, m, 1))).ToList();
        // Holds the position of the last month found in list order, with a match from the
        // UI-culture list replacing an invariant one.
        int DteStart = -1;
        foreach (string m in MonthsE.Where(m => external.Contains(m)))
        {
            DteStart = external.IndexOf(m);
        }
        foreach (string m in Months.Where(m => external.Contains(m)))
        {
            DteStart = external.IndexOf(m);
        }
        if (DteStart > -1)
        {
            if (external.Substring(DteStart).Any(c => Char.IsDigit(c)))
            {
                // Starts one character before the month and walks back over digits and separators,
                // so a leading day such as "12 " joins the date text.
                int DteFrst = Math.Max(DteStart - 1, 0); // could equal zero
                while (DteFrst > 0 && (Char.IsDigit(external[DteFrst - 1]) || Seperators.Contains(external.Substring(DteFrst - 1, 1))))
                {
                    DteFrst -= 1;
                }
                // Extends the date text to the last digit anywhere after the month, so for "12 Jan
                // 2024 Sales" it ends at the final "4".
                int DteLast = DteStart;
                for (int x = DteStart; x < external.Length; x++) // could equal external.Length - 1
                {
                    if (Char.IsDigit(external[x]))
                    {
                        DteLast = x;
                    }
                }
                // For "12 Jan 2024 Sales" the prefix is empty, the suffix is " Sales", and the
                // date text becomes "12/Jan/2024" once separators are swapped for "/".
                string Prefix = external.Substring(0, DteFrst);
                string Suffix = DteLast == external.Length - 1 ? string.Empty : external.Substring(DteLast + 1);
                string DtePart = external.Substring(DteFrst, (DteLast - DteFrst) + 1);
                Seperators.ForEach(s => { DtePart = DtePart.Replace(s, "/"); });
                // The number is the first "/" part, the day 12 in the example above. A leading
                // separator leaves an empty first part, and TryParse then fails, giving -1.
                if (Int32.TryParse(DtePart.Split("/")[0], out int DteInt))
                {
                    return new Tuple<string, string, string, string, int, List<int>>(external, Prefix, DtePart, Suffix, DteInt, new List<int> { 0, 0 });
                }
                else
                {
                    return new Tuple<string, string, string, string, int, List<int>>(external, Prefix, DtePart, Suffix, -1, new List<int> { 0, 0 });
                }
            }
        }
        // Fallback when no month with a later digit was found: every separator becomes "/" so the
        // label splits into words and numbers.
        string exRep = external;
        Seperators.ForEach(s =>{ exRep = exRep.Replace(s,"/");});
        string[] DtePrts = exRep.Split("/");
        int n;
        List<int> DteInts = new List<int>();
        foreach (string s in DtePrts)
        {
            if (Int32.TryParse(s, out n))
            {
                DteInts.Add(n);
            }
        }
        // A label without any integer comes back whole as the prefix, with no date text and -1 as
        // the number.
        if (DteInts.Count == 0)
        {
            return new Tuple<string, string, string, string, int, List<int>>(external, external, string.Empty, string.Empty, -1, new List<int> { 0, 0 });
        }
        else
        {
            // With three or more integers, the third-last and the last bound the date text. For
            // "Sales 4 weeks 31/12/2024" the ints are 4, 31, 12, 2024, giving the prefix "Sales 4
            // weeks", the date "31 12 2024", and the number 2024.
            if (DteInts.Count > 2)
            {
                // Looks the numbers up by their ToString form, so a part written with a leading
                // zero such as "05" is not found and the code drops to the whole-label result
                // below.
                if (DtePrts.Contains(DteInts[DteInts.Count - 3].ToString()) && DtePrts.Contains(DteInts[DteInts.Count - 1].ToString()))
                {
                    int pDSS = Array.IndexOf(DtePrts, DteInts[DteInts.Count - 3].ToString());
                    // The end index is never allowed before the start index, so the date slice
                    // always holds at least one part.
                    int sDSS = Math.Max(Array.LastIndexOf(DtePrts, DteInts[DteInts.Count - 1].ToString()), pDSS);
                    string Prefix = pDSS > 0 ? string.Join(" ", Enumerable.Range(0, pDSS).Select(i => DtePrts[i])) : string.Empty;
                    string DtePart = string.Join(" ", Enumerable.Range(pDSS, (sDSS - pDSS) + 1).Select(i => DtePrts[i]));
                    string Suffix = sDSS == DtePrts.Length - 1 ? string.Empty : string.Join(" ", Enumerable.Range(sDSS + 1, DtePrts.Length - sDSS - 1).Select(i => DtePrts[i]));
                    return new Tuple<string, string, string, string, int, List<int>>(external, Prefix, DtePart, Suffix, DteInts[DteInts.Count - 1], new List<int> { 0, 0 });
                }
            }
            // With one or two integers, or a failed lookup, the whole label is the prefix and its
            // last integer is the number.
            return new Tuple<string, string, string, string, int, List<int>>(external, external, string.Empty, string.Empty, DteInts[DteInts.Count - 1], new List<int> { 0, 0 });
        }
    }

    /// <summary>
    /// Fills at most one empty "Measures" mapping row with the dropdown entry whose description
    /// scores highest against that row's label. It returns that score, or 0 when nothing is above
    /// the threshold, nothing is available, or any exception is raised.
    /// </summary>
    private double GuessAMeasureMatch(double threshold)
    {
        try
        {
            Tuple<string, string, ObservableCollection<Tuple<string, List<string>>>>? measureMatch = MeasureOutletTime.FirstOrDefault(mot => mot.Item1 == "Measures");
            if (measureMatch != null)
            {
                // Dropdown entries whose key is not yet used in any row, so no key is assigned
                // twice.
                List<StringStringObj> availableMatchTos = MeasuresDropDown.Where(dd => !measureMatch.Item3.Any( i3 => i3.Item2.Contains(dd.String1))).ToList();
                // Rows still waiting for a match hold exactly one empty value.
                List<Tuple<string, List<string>>> availableMatchables = measureMatch.Item3.Where(i3 => i3.Item2.Count == 1 && string.IsNullOrEmpty(i3.Item2[0])).ToList();
                if (availableMatchables.Count > 0 && availableMatchTos.Count > 0)
                {
                    // For each open row, scores every free dropdown entry against the row label
                    // and sorts them best first; rows are then sorted by their best score, so
                    // index 0 is the strongest pair overall.
                    List<(Tuple<string, List<string>> availableMatchable, List<(StringStringObj matchTo, double score)> scores)> scores = (from t1 in availableMatchables
                                                                                                       select (availableMatchable: t1, scores: (from t2 in availableMatchTos
                                                                                                                                                                                           select (matchTo: t2, score: SpannerFunctions.SimilarDescriptionsPercent (t2.String2, t1.Item1))).OrderByDescending(fn => fn.score).ToList())).Where(fn => fn.scores.Count > 0).OrderByDescending(fn => fn.scores[0].score).ToList();
                    // The score must be strictly greater than the threshold; a tie leaves the row
                    // empty.
                    if(scores.Count > 0 && scores[0].scores[0].score > threshold)
                    {
                        // Writes the dropdown key into the row's single value slot, in place,
                        // inside the shared collection.
                        scores[0].availableMatchable.Item2[0] = scores[0].scores[0].matchTo.String1;
                        return scores[0].scores[0].score;
                    }
                    else
                    {
                        return 0d;
                    }
                }
                else return 0d;
            }
            else return 0d;
        }
        catch
        {
            return 0d;
        }
    }

    private void JellyButton_MapMeasureOutletTime_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // not enabled if not one fixed value per column so click is just a navigation.
            if (TabItem_MapMeasureOutletTime.Visibility == Visibility.Visible)
            {
                // Clicking only switches to the mapping tab, and only when that tab is shown.
                TabItem_MapMeasureOutletTime.IsSelected = true;
            }
        }
        catch (Exception er)
        {
            MainWindow.SharedApp.ProcessError (er);
        }
    }

    private void ComboBox_FixedValue_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                // hacky way to get a shared event handler to work out what binding to store a value, available by design.
                if (sender is ComboBox)
                {
                    ComboBox cb = sender as ComboBox;
                    // Acts only when the user typed text that matches no list item, since a chosen
                    // item already reaches the bound property through the binding.
                    if (cb.SelectedIndex < 0 && cb.Text.Length > 0)
                    {
                        // Works out which fixed value this shared handler is editing from the name
                        // of the property its SelectedValue is bound to, and stores the typed text
                        // there. Any other binding name leaves everything unchanged.
                        switch (cb.GetBindingExpression(Selector.SelectedValueProperty).ResolvedSourcePropertyName)
                        {
                            case "FixedMeasure":
                                DataInterface.FixedMeasure = cb.Text;
                                break;
                            case "FixedOutlet":
                                DataInterface.FixedOutlet = cb.Text;
                                break;
                            case "FixedTime":
                                DataInterface.FixedTime = cb.Text;
                                break;
                        }
                    }
                }
            }
            catch (Exception er)
            {
                MainWindow.SharedApp.ProcessError(er);
            }
        }
}
