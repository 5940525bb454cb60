/*
 * Groups outlet names from the imported sheets into named outlet groups, but only when outlets lie
 * along a row or column and a custom command starting with "Outlet Group" exists. It finds the
 * header level whose dimension is "Outlets" and collects each distinct outlet name from that
 * level. It then rewrites those names with "Outlet Substitute" and "Outlet Contains" commands and
 * groups the original names by their new name into outletGroups. Finally, the import headers for
 * "Outlets" are replaced with one entry per group.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Spanner2
{
    public partial class SalesDataInterfaceObj : INotifyPropertyChanged
    {
        private void OutletGroup()
        {
            if (outletRowCol < 2 && OutletIndependent()) // means row or column
            {
                // The check that outletSubstitutes is empty means the work runs only once; a later
                // call finds the list filled and adds nothing more.
                if (dataSheets.Where(ds => ds.Import).Count() > 0 && outletSubstitutes.Count == 0 && MainWindow.SharedApp.SelectedDocument != null)
                {
                    if (CustomCommands.Any(cc => !string.IsNullOrEmpty(cc.String1) && cc.String1.StartsWith("Outlet Group")))
                    {
                        // Only the first "Outlet Group" command counts, and its String2 names the
                        // group for outlets that no command changes.
                        StringStringStringObj cc = CustomCommands.First(cc => !string.IsNullOrEmpty(cc.String1) && cc.String1.StartsWith("Outlet Group"));
                        string tgt = string.IsNullOrEmpty(cc.String2) ? SpannerLanguage.Grouped + " " + SpannerLanguage.Outlets : cc.String2;

                        // -1 means no "Outlets" level was found, and in that case nothing below
                        // runs.
                        int hdrIndx = -1;
                        if (outletRowCol == 0)
                        {
                            if (dataSheets.Any(ds => ds.Import && ds.columnHeaders != null))
                            {
                                // The highest column header count across imported sheets sets how
                                // many levels are checked: with three levels on one sheet and two
                                // on another, positions 0 to 2 are passed to WhatDimensions.
                                int chmx = dataSheets.Where(ds => ds.Import && ds.columnHeaders != null).Max(ds => ds.columnHeaders.Count);
                                List<string> chdrs = Enumerable.Range(0, chmx).Select(chi => WhatDimensions(chi, true)).ToList();
                                hdrIndx = chdrs.IndexOf("Outlets");
                            }
                        }
                        else
                        {
                            if (dataSheets.Any(ds => ds.Import && ds.rowHeaders != null && ds.rowHeaders.Count > 0))
                            {
                                // Each row header is a list of levels, so the longest such list
                                // across all imported sheets sets how many levels are checked.
                                int rmx = dataSheets.Where(ds => ds.Import && ds.rowHeaders != null && ds.rowHeaders.Count > 0).Max(ds => ds.rowHeaders.Max(rh => rh.Count));
                                List<string> rhdrs = Enumerable.Range(0, rmx).Select(rhi => WhatDimensions(rhi, false)).ToList();
                                hdrIndx = rhdrs.IndexOf("Outlets");
                            }
                        }

                        if (hdrIndx > -1)
                        {
                            // gather substitutes
                            if (outletRowCol == 0)
                                dataSheets.Where(ds => ds.Import && ds.columnHeaders != null && ds.columnHeaders.Count > hdrIndx).SelectMany(ds => ds.columnHeaders[hdrIndx]).Distinct().ToList().ForEach(s => outletSubstitutes.Add(new StringStringObj(s, s)));
                            else
                                dataSheets.Where(ds => ds.Import && ds.rowHeaders != null).SelectMany(ds => ds.rowHeaders).Where(rh => rh.Count > hdrIndx).Select(rh => rh[hdrIndx]).Distinct().ToList().ForEach(s => outletSubstitutes.Add(new StringStringObj(s, s)));

                            // apply custom commands
                            foreach (StringStringStringObj custCmd in CustomCommands.Where(cc => !string.IsNullOrEmpty(cc.String1) && cc.String1.StartsWith("Outlet ")))
                            {
                                // String1 must match exactly, so "Outlet Group" and any other
                                // "Outlet " command are skipped here.
                                switch (custCmd.String1)
                                {
                                    case "Outlet Substitute":
                                        if (!string.IsNullOrEmpty(custCmd.String2))
                                        {
                                            // With no String3, the outlet is mapped to an empty
                                            // group name.
                                            string repl = !string.IsNullOrEmpty(custCmd.String3) ? custCmd.String3 : string.Empty;
                                            outletSubstitutes.ForEach(s => { if (s.String1 == custCmd.String2) s.String2 = repl; });
                                        }
                                        break;

                                    // Contains tests the current String2, so commands apply in
                                    // list order and an earlier substitution can change what later
                                    // ones match.
                                    case "Outlet Contains":
                                        if (!string.IsNullOrEmpty(custCmd.String2) && !string.IsNullOrEmpty(custCmd.String3))
                                        {
                                            foreach (StringStringObj ss in outletSubstitutes)
                                            {
                                                if (ss.String2.Contains(custCmd.String2))
                                                {
                                                    ss.String2 = custCmd.String3;
                                                }
                                            }
                                        }
                                        break;
                                }
                            }

                            // set target for unchanged
                            foreach (StringStringObj ss in outletSubstitutes)
                                if (ss.String1 == ss.String2)
                                    ss.String2 = tgt;

                            // For example, A and B renamed X and C left alone gives the groups X
                            // with A and B, and the target name with C; an outlet substituted to
                            // its own name also lands in the target group.
                            outletGroups = outletSubstitutes.GroupBy(ss => ss.String2).Select(g => new Tuple<string, List<string>>(g.Key, g.Select(ss => ss.String1).ToList())).ToList();

                            // replace existing "Outlets" groups with new
                            importHeaders.Where(ih => ih.dimension == "Outlets").ToList().ForEach(ih => importHeaders.Remove(ih));
                            // Each group is added with an empty list, after the old "Outlets"
                            // entries are removed.
                            outletGroups.ForEach(og => importHeaders.Add(("Outlets", og.Item1, new List<string>())));
                        }
                    }
                }
            }
        }
    }
}
