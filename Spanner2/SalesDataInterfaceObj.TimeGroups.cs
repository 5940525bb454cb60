/*
 * Raises property-change notifications and, in TimeGroup, folds the time labels of imported data
 * sheets into up to four named period groups, driven by custom commands whose first string starts
 * with "Time ". TimeGroup finds which header level holds time and seeds timeSubstitutes with each
 * distinct label paired with itself. It then runs the commands in list order, rewriting only the
 * working copy of each label, and builds groups either from a column range or from date markers
 * sorted by value. Finally it swaps the matching "Time" entries in importHeaders for one entry per
 * group. Because commands run in list order, a "Time Group First", "Last" or "Mid" command only
 * finds the date markers written by "Time Date Value" or "Time Value" commands listed before it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;

namespace Spanner2;

public partial class SalesDataInterfaceObj : INotifyPropertyChanged
{
    /// <summary>
    /// Raised through NotifyPropertyChanged; stays null until a binding or other listener
    /// subscribes, which the null-conditional call allows for.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so a setter can call this with no
    /// argument.
    /// </summary>
    private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Lets code outside the class raise the notification for a property it names explicitly.
    /// </summary>
    public void CallPropertyChanged(string propertyName)
    {
        NotifyPropertyChanged(propertyName);
    }

    /// <summary>
    /// Only runs when timeSubstitutes is empty, so it does its work once until that list is cleared
    /// elsewhere; timeGroups is not cleared here, and any group already in it blocks a new group
    /// with the same header.
    /// </summary>
    private void TimeGroup()
    {
        // Needs timeRowCol of 0 for column headers or 1 for row headers, together with
        // TimeIndependent() returning true.
        if (this.timeRowCol < 2 && this.TimeIndependent())
        {
            // Needs at least one imported sheet, a negative timeIndex2 and an open document, since
            // the group headers are built from that document's Time1 and Time2.
            if (this.dataSheets.Where(ds => ds.Import).Count() > 0 && this.timeIndex2 < 0 && this.timeSubstitutes.Count == 0 && MainWindow.SharedApp.SelectedDocument != null)
            {
                // Substitute and trim commands have no effect on their own; at least one group
                // command is needed to start the process.
                if (this.CustomCommands.Any(cc => !string.IsNullOrEmpty(cc.String1) && cc.String1.StartsWith("Time Group")))
                {
                    var doc = MainWindow.SharedApp.SelectedDocument;
                    // The list order fixes the codes used later: index 0 is "1P", 1 is "1L", 2 is
                    // "2P" and 3 is "2L".
                    var groupedHeaders = new List<string> { $"Σ{doc.Time1} {SpannerLanguage.Weeks} {SpannerLanguage.Previous}",$"Σ{doc.Time1} {SpannerLanguage.Weeks} {SpannerLanguage.Latest}", $"Σ{doc.Time2} {SpannerLanguage.Weeks} {SpannerLanguage.Previous}", $"Σ{doc.Time2} {SpannerLanguage.Weeks} {SpannerLanguage.Latest}" };
                    // Stays -1 when no header level reports "Time", and then nothing below runs.
                    var hdrIndx = -1;
                    if (this.timeRowCol == 0)
                    {
                        if (this.dataSheets.Any(ds => ds.Import && ds.columnHeaders != null))
                        {
                            // Sheets can have different numbers of column-header levels, so the
                            // deepest one sets how many levels are checked.
                            var clhCnt = this.dataSheets.Where(ds => ds.Import && ds.columnHeaders != null).Max(ds => ds.columnHeaders.Count);
                            // The position of the first level that WhatDimensions labels "Time"
                            // becomes the level whose labels are grouped.
                            var ihdrs = Enumerable.Range(0, clhCnt).Select(chi => this.WhatDimensions(chi, true)).ToList();
                            hdrIndx = ihdrs.IndexOf("Time");
                        }
                    }
                    else
                    {
                        if (this.dataSheets.Any(ds => ds.Import && ds.rowHeaders != null && ds.rowHeaders.Count > 0))
                        {
                            // Row headers are per-row lists, so the longest list among all
                            // imported rows sets the number of levels to check.
                            var rlhCnt = this.dataSheets.Where(ds => ds.Import && ds.rowHeaders != null && ds.rowHeaders.Count > 0).Max(ds => ds.rowHeaders.Max(rh => rh.Count));
                            var ihdrs = Enumerable.Range(0, rlhCnt).Select(rhi => this.WhatDimensions(rhi, false)).ToList();
                            hdrIndx = ihdrs.IndexOf("Time");
                        }
                    }
                    if (hdrIndx > -1)
                    {
                        if (this.timeRowCol == 0)
                        {
                            // Each distinct label at the time level starts out as both String1,
                            // the original, and String2, the working copy that the commands
                            // rewrite.
                            this.dataSheets.Where(ds => ds.Import && ds.columnHeaders != null && ds.columnHeaders.Count > hdrIndx).SelectMany(ds => ds.columnHeaders[hdrIndx]).Distinct().ToList().ForEach(s => this.timeSubstitutes.Add(new StringStringObj(s, s)));
                        }
                        else
                        {
                            // Rows too short to reach the time level are skipped, and duplicates
                            // across sheets collapse to one substitute.
                            this.dataSheets.Where(ds => ds.Import && ds.rowHeaders != null).SelectMany(ds => ds.rowHeaders).Where(rh => rh.Count > hdrIndx).Select(rh => rh[hdrIndx]).Distinct().ToList().ForEach(s => this.timeSubstitutes.Add(new StringStringObj(s, s)));
                        }
                        // Only the working copies change here; String1 keeps the original label
                        // that the groups and import headers match on.
                        foreach (var cc in this.CustomCommands.Where(cc => !string.IsNullOrEmpty(cc.String1) && cc.String1.StartsWith("Time ")))
                        {
                            switch (cc.String1)
                            {
                                case "Time Substitute":
                                    if (!string.IsNullOrEmpty(cc.String2))
                                    {
                                        // With no String3, matching labels become empty strings
                                        // and then drop out of every later step that needs a
                                        // non-empty value.
                                        var repl = !string.IsNullOrEmpty(cc.String3) ? cc.String3 : string.Empty;
                                        this.timeSubstitutes.ForEach(ts => { if (ts.String2 == cc.String2) ts.String2 = repl; });
                                    }
                                    break;
                                // The label is parsed with the current culture; a match becomes
                                // "<--", a four-digit year, a two-digit month, a two-digit day and
                                // "-->". Because the width is fixed, these markers sort in date
                                // order as plain strings.
                                case "Time Date Value":
                                    foreach (var ts in this.timeSubstitutes)
                                    {
                                        if (!string.IsNullOrEmpty(ts.String2) && DateTime.TryParse(ts.String2, out DateTime dt))
                                        {
                                            ts.String2 = "<--" + dt.Year.ToString("0000") + dt.Month.ToString("00") + dt.Day.ToString("00") + "-->";
                                        }
                                    }
                                    break;
                                case "Time Value":
                                    foreach (var ts in this.timeSubstitutes)
                                    {
                                        // The label is read as an OLE Automation date number in
                                        // the invariant culture; only finite values above zero and
                                        // no later than DateTime.MaxValue are converted to the
                                        // same marker form.
                                        if (!string.IsNullOrEmpty(ts.String2) && double.TryParse(ts.String2, NumberStyles.Number, CultureInfo.InvariantCulture, out double val) && double.IsFinite(val) && val > 0.0 && val <= DateTime.MaxValue.ToOADate())
                                        {
                                            var dt = DateTime.FromOADate(val);
                                            ts.String2 = "<--" + dt.Year.ToString("0000") + dt.Month.ToString("00") + dt.Day.ToString("00") + "-->";
                                        }
                                    }
                                    break;
                                case "Time Left":
                                    if (!string.IsNullOrEmpty(cc.String2) && int.TryParse(cc.String2, out int len1) && len1 >= 0)
                                    {
                                        foreach (var ts in this.timeSubstitutes)
                                        {
                                            // For example, a length of 3 turns "ABCDEF" into
                                            // "ABC", while "AB" is too short and stays unchanged.
                                            if (!string.IsNullOrEmpty(ts.String2) && ts.String2.Length >= len1) ts.String2 = ts.String2.Substring(0, len1);
                                        }
                                    }
                                    break;
                                case "Time Right":
                                    if (!string.IsNullOrEmpty(cc.String2) && int.TryParse(cc.String2, out int len2) && len2 >= 0)
                                    {
                                        foreach (var ts in this.timeSubstitutes)
                                        {
                                            // For example, a length of 2 turns "ABCDEF" into "EF";
                                            // labels shorter than the length are left alone.
                                            if (!string.IsNullOrEmpty(ts.String2) && ts.String2.Length >= len2) ts.String2 = ts.String2.Substring(ts.String2.Length - len2, len2);
                                        }
                                    }
                                    break;
                                case "Time Mid":
                                    // String2 is a zero-based start and String3 a length, so "1"
                                    // and "3" turn "ABCDEF" into "BCD"; labels shorter than start
                                    // plus length are untouched.
                                    if (!string.IsNullOrEmpty(cc.String2) && !string.IsNullOrEmpty(cc.String3) && int.TryParse(cc.String2, out int ms) && ms >= 0 && int.TryParse(cc.String3, out int ml) && ml >= 0)
                                    {
                                        foreach (var ts in this.timeSubstitutes)
                                        {
                                            if (!string.IsNullOrEmpty(ts.String2) && ts.String2.Length >= ms + ml) ts.String2 = ts.String2.Substring(ms, ml);
                                        }
                                    }
                                    break;
                                case "Time Before":
                                    if (!string.IsNullOrEmpty(cc.String2))
                                    {
                                        // With String3 starting "incl", the delimiter is kept: "/"
                                        // turns "Wk 12 / P3" into "Wk 12 /", and otherwise into
                                        // "Wk 12 ".
                                        var incl1 = !string.IsNullOrEmpty(cc.String3) && cc.String3.ToLower().StartsWith("incl") ? cc.String2.Length : 0;
                                        foreach (var ts in this.timeSubstitutes)
                                        {
                                            // The cut happens at the first occurrence only, and
                                            // labels without the delimiter keep their full text.
                                            var indx = ts.String2.IndexOf(cc.String2);
                                            if (indx >= 0) ts.String2 = ts.String2.Substring(0, indx + incl1);
                                        }
                                    }
                                    break;
                                case "Time After":
                                    if (!string.IsNullOrEmpty(cc.String2))
                                    {
                                        // The reverse of "Time Before": "/" turns "Wk 12 / P3"
                                        // into " P3", or into "/ P3" when String3 starts "incl".
                                        var incl2 = !string.IsNullOrEmpty(cc.String3) && cc.String3.ToLower().StartsWith("incl") ? 0 : cc.String2.Length;
                                        foreach (var ts in this.timeSubstitutes)
                                        {
                                            var indx = ts.String2.IndexOf(cc.String2);
                                            if (indx >= 0) ts.String2 = ts.String2.Substring(indx + incl2);
                                        }
                                    }
                                    break;
                                case "Time Group Column":
                                    // Column headers only; String3 must be a two-character code:
                                    // "1" or "2" picks Time1 or Time2, and "P" or "L" picks
                                    // Previous or Latest.
                                    if (this.timeRowCol == 0 && !string.IsNullOrEmpty(cc.String2) && !string.IsNullOrEmpty(cc.String3) && cc.String3.Length == 2 && (cc.String3.Substring(0, 1) == "1" || cc.String3.Substring(0, 1) == "2") && (cc.String3.Substring(1, 1) == "P" || cc.String3.Substring(1, 1) == "L"))
                                    {
                                        // For example, "2L" gives 2 + 1 = 3, the Time2 Latest
                                        // header.
                                        var tmHdr = groupedHeaders[(cc.String3.Substring(0, 1) == "1" ? 0 : 2) + (cc.String3.Substring(1, 1) == "P" ? 0 : 1)];
                                        // String2 holds two column letters of one to three
                                        // characters separated by a single space, for example "C
                                        // F".
                                        var slist = cc.String2.Split(" ");
                                        if (!this.timeGroups.Any(tg => tg.Item1 == tmHdr) && slist.Length == 2 && slist.All(cn => cn.Length > 0 && cn.Length < 4))
                                        {
                                            var cIndxs = slist.Select(cn => ExcelFunctions.ColNo(cn)).ToList();
                                            // The range needs positive results with the end after
                                            // the start; the bounds count as inclusive below.
                                            if (cIndxs.Count == 2 && cIndxs.All(ci => ci > 0) && cIndxs[1] > cIndxs[0])
                                            {
                                                var hdrsEqIndx = new List<Tuple<int, string>>();
                                                foreach (var ds in this.dataSheets.Where(ds => ds.Import && ds.columnHeaders != null && ds.columnHeaders.Count > hdrIndx))
                                                {
                                                    var indx = 1;
                                                    // Positions restart at 1 for each sheet and count
                                                    // entries in that sheet's time-level header list.
                                                    foreach (var hdr in ds.columnHeaders[hdrIndx]) hdrsEqIndx.Add(new Tuple<int, string>(indx++, hdr));
                                                }
                                                // A label found in several sheets keeps its largest
                                                // position; for example, if it sits at 3 in one
                                                // sheet and 5 in another, 5 is tested against the
                                                // range.
                                                hdrsEqIndx = hdrsEqIndx.GroupBy(ih => ih.Item2).Select(g => new Tuple<int, string>(g.Max(ih => ih.Item1), g.Key)).Where(ih => ih.Item1 >= cIndxs[0] && ih.Item1 <= cIndxs[1]).ToList();
                                                // The range is matched against the original labels,
                                                // and the group stores the original labels that the
                                                // import headers use.
                                                List<string> tlsts = hdrsEqIndx.Join(this.timeSubstitutes, s => s.Item2, ts => ts.String1, (ih, ts) => ts.String1).ToList();
                                                // An empty result adds no group, so a later command
                                                // for the same code can still fill it.
                                                if (tlsts.Count > 0) this.timeGroups.Add(new Tuple<string, List<string>>(tmHdr, tlsts));
                                            }
                                        }
                                    }
                                    break;
                                case "Time Group First":
                                    // Skipped unless a date marker already exists, which depends
                                    // on an earlier date-conversion command in the list.
                                    if (!string.IsNullOrEmpty(cc.String2) && this.timeSubstitutes.Any(ts => !string.IsNullOrEmpty(ts.String2) && ts.String2.StartsWith("<--") && ts.String2.EndsWith("-->")) && !string.IsNullOrEmpty(cc.String3) && cc.String3.Length == 2 && (cc.String3.Substring(0, 1) == "1" || cc.String3.Substring(0, 1) == "2") && (cc.String3.Substring(1, 1) == "P" || cc.String3.Substring(1, 1) == "L"))
                                    {
                                        var tmHdr = groupedHeaders[(cc.String3.Substring(0, 1) == "1" ? 0 : 2) + (cc.String3.Substring(1, 1) == "P" ? 0 : 1)];
                                        if (int.TryParse(cc.String2, out int count) && count > 0 && !this.timeGroups.Any(tg => tg.Item1 == tmHdr))
                                        {
                                            // Labels that never became markers are left out, so
                                            // they can never join a date-based group.
                                            var series = this.timeSubstitutes.Where(ts => !string.IsNullOrEmpty(ts.String2) && ts.String2.StartsWith("<--") && ts.String2.EndsWith("-->")).OrderBy(ts => ts.String2).ToList();
                                            if (series.Count > 0)
                                            {
                                                List<string> tlsts;
                                                // Takes the earliest count dates, or all of them
                                                // when there are fewer, and stores their original
                                                // labels.
                                                if (series.Count > count) tlsts = series.Take(count).Select(ss => ss.String1).ToList();
                                                else tlsts = series.Select(ss => ss.String1).ToList();
                                                this.timeGroups.Add(new Tuple<string, List<string>>(tmHdr, tlsts));
                                            }
                                        }
                                    }
                                    break;
                                case "Time Group Last":
                                    if (!string.IsNullOrEmpty(cc.String2) && this.timeSubstitutes.Any(ts => !string.IsNullOrEmpty(ts.String2) && ts.String2.StartsWith("<--") && ts.String2.EndsWith("-->")) && !string.IsNullOrEmpty(cc.String3) && cc.String3.Length == 2 && (cc.String3.Substring(0, 1) == "1" || cc.String3.Substring(0, 1) == "2") && (cc.String3.Substring(1, 1) == "P" || cc.String3.Substring(1, 1) == "L"))
                                    {
                                        var tmHdr = groupedHeaders[(cc.String3.Substring(0, 1) == "1" ? 0 : 2) + (cc.String3.Substring(1, 1) == "P" ? 0 : 1)];
                                        if (!this.timeGroups.Any(tg => tg.Item1 == tmHdr) && int.TryParse(cc.String2, out int count) && count > 0)
                                        {
                                            var series = this.timeSubstitutes.Where(ts => !string.IsNullOrEmpty(ts.String2) && ts.String2.StartsWith("<--") && ts.String2.EndsWith("-->")).OrderBy(ts => ts.String2).ToList();
                                            if (series.Count > 0)
                                            {
                                                List<string> tlsts;
                                                // The mirror of "Time Group First": it keeps the
                                                // latest count dates instead.
                                                if (series.Count > count) tlsts = series.TakeLast(count).Select(ss => ss.String1).ToList();
                                                else tlsts = series.Select(ss => ss.String1).ToList();
                                                this.timeGroups.Add(new Tuple<string, List<string>>(tmHdr, tlsts));
                                            }
                                        }
                                    }
                                    break;
                                case "Time Group Mid":
                                    if (!string.IsNullOrEmpty(cc.String2) && this.timeSubstitutes.Any(ts => !string.IsNullOrEmpty(ts.String2) && ts.String2.StartsWith("<--") && ts.String2.EndsWith("-->")) && !string.IsNullOrEmpty(cc.String3) && cc.String3.Length == 2 && (cc.String3.Substring(0, 1) == "1" || cc.String3.Substring(0, 1) == "2") && (cc.String3.Substring(1, 1) == "P" || cc.String3.Substring(1, 1) == "L"))
                                    {
                                        var tmHdr = groupedHeaders[(cc.String3.Substring(0, 1) == "1" ? 0 : 2) + (cc.String3.Substring(1, 1) == "P" ? 0 : 1)];
                                        // String2 holds "skip take"; for example, "2 4" over ten
                                        // sorted dates skips the first two and groups the 3rd to
                                        // 6th.
                                        var cnts = cc.String2.Split(" ");
                                        if (!this.timeGroups.Any(tg => tg.Item1 == tmHdr) && cnts.Length == 2 && int.TryParse(cnts[0], out int cntsk) && cntsk >= 0 && int.TryParse(cnts[1], out int cntk) && cntk > 0)
                                        {
                                            var series = this.timeSubstitutes.Where(ts => !string.IsNullOrEmpty(ts.String2) && ts.String2.StartsWith("<--") && ts.String2.EndsWith("-->")).OrderBy(ts => ts.String2).ToList();
                                            // When the skip reaches the number of dates, no group
                                            // is made.
                                            if (series.Count > cntsk)
                                            {
                                                series = series.TakeLast(series.Count - cntsk).ToList();
                                                if (series.Count > 0)
                                                {
                                                    List<string> tlsts;
                                                    if (series.Count > cntk) tlsts = series.Take(cntk).Select(ss => ss.String1).ToList();
                                                    else tlsts = series.Select(ss => ss.String1).ToList();
                                                    this.timeGroups.Add(new Tuple<string, List<string>>(tmHdr, tlsts));
                                                }
                                            }
                                        }
                                    }
                                    break;
                            }
                        }
                        if (this.timeGroups.Count > 0)
                        {
                            // Each grouped original label is paired with its group header; a label
                            // that sits in two groups yields two pairs.
                            var lst = this.timeGroups.SelectMany(tg => tg.Item2.Select(s => new StringStringObj(s, tg.Item1))).ToList();
                            // Only "Time" import headers whose text equals a grouped label are
                            // affected; every other import header is left as it is.
                            var keys = this.importHeaders.Where(ih => ih.Item1 == "Time").Join(lst, ih => ih.Item2, rm => rm.String1, (ih, rm) => new { ih, rm }).ToList();
                            // Each matched import header is removed once, even when its label
                            // belongs to several groups.
                            keys.Select(swp => swp.ih).Distinct().ToList().ForEach(ih => this.importHeaders.Remove(ih));
                            // Matches the order of groupedHeaders, so the index of a header picks
                            // its code.
                            List<string> timeCodes = new List<string> { "1P", "1L", "2P", "2L" };
                            // Distinct tuples mean each group with at least one matching import
                            // header adds one "Time" entry, carrying its header text and its one
                            // code.
                            keys.Select(swp => new Tuple<string, int>(swp.rm.String2, groupedHeaders.IndexOf(swp.rm.String2))).Where(tpl => tpl.Item2 >= 0).Distinct()
                                .ToList().ForEach(tpl => this.importHeaders.Add(new ValueTuple<string, string, List<string>>("Time", tpl.Item1, new List<string> { timeCodes[tpl.Item2] })));
                        }   
                    }
                }
            }
        }
    }
}
