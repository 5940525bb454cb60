/*
 * Extends each import sheet that has a header row with aggregated time slots, then fills those
 * slots by running scripted custom commands. The time codes found in the import headers select
 * time groups. For each sheet, one new column index is appended per kept measure/outlet pair and
 * time code; in the row layout, one new row is appended per pair, time code and product. The
 * allIncl list records which original cells feed each new slot. The commands then run in three
 * passes that share the lhs, rhs and rslt registers, the numbered vars store and the
 * aggregationMeasures list: direct cell aggregation, key-based calculations that end with saves
 * into aggregation measures, and aggregated steps that read those measures and write back into the
 * new slots. Inside each pass the commands run in list order, so a Put or Store only sees what
 * earlier commands of that pass left in the registers.
 */
#pragma warning disable IDE0060, IDE1006, IDE0056, IDE0059, IDE0018, CA1422, CA1416, CA1305, CA1869
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Spanner2
{
    public partial class SalesDataInterfaceObj : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Works only on the selected document; with none selected, nothing changes. The results
        /// are changes to dataSheets (indices, products and cell values) and to the shared
        /// registers and aggregation measures. labelsStartIndex is set once, before the sheet loop,
        /// and afterwards is only ever raised, so a raise made for one sheet or command carries
        /// into the following ones.
        /// </summary>
        public void AggregateTime()
        {
            if (MainWindow.SharedApp.SelectedDocument != null)
            {
                DocumentObj currentDoc = MainWindow.SharedApp.SelectedDocument;
                // -1 means no header labelled "Time" was found; the whole aggregation is then
                // skipped.
                int prevSheetTimeIndex = -1;
                // timeRowCol 0 looks for the time header among columnHeaders and any other value
                // looks among rowHeaders. The same switch decides, throughout the method, whether
                // new time slots become columns or rows.
                if (timeRowCol == 0)
                {
                    if (dataSheets.Any(n => (n.columnHeaders.Count > 0)))
                    {
                        // Candidate positions run up to the largest header count over the header
                        // sheets, but the labels are read only from the last sheet in dataSheets,
                        // so that sheet decides the time position for every sheet.
                        int prevSheetRow = (from ds in dataSheets
                                            where ds.headerRow
                                            select ds.columnHeaders.Count).Max();
                        // Candidate n yields the first entry of header n when that header holds
                        // more than n entries, else an empty string. IndexOf then returns the
                        // first position labelled exactly "Time", or -1. Example: a first header
                        // ["Measure"] and a second header that starts with "Time" and has at least
                        // two entries give 1.
                        prevSheetTimeIndex = Enumerable.Range(0, prevSheetRow).Select(n => (dataSheets[dataSheets.Count - 1].columnHeaders[n].Count > n ? dataSheets[dataSheets.Count - 1].columnHeaders[n][0] : "")).ToList().IndexOf("Time");
                    }
                }
                else if (dataSheets.Any(n => (n.rowHeaders.Count > 0)))
                {
                    int prevSheetCol = (from ds in dataSheets
                                        where ds.headerRow
                                        select ds.rowHeaders.Count).Max();
                    // The same lookup over rowHeaders, for the layout with time in rows.
                    prevSheetTimeIndex = Enumerable.Range(0, prevSheetCol).Select(n => (dataSheets[dataSheets.Count - 1].rowHeaders[n].Count > n ? dataSheets[dataSheets.Count - 1].rowHeaders[n][0] : "")).ToList().IndexOf("Time");
                }
                // Without a Time header the sheets are left untouched.
                if (prevSheetTimeIndex > -1)
                {
                    // labelsStartIndex is the first index past the label positions. The Aggregate
                    // pass and prodIndices treat earlier positions as labels, not data.
                    int labelsStartIndex = 0;
                    if (timeRowCol == 0)
                    {
                        // With time in columns, labels start at productIDIndex and are pushed past
                        // measure and outlet labels whose flag is 1. Example: productIDIndex 0,
                        // measureIndex 2 with measureRowCol 1, and outletIndex 1 with outletRowCol
                        // 1 give 3 after the measure check, and 3 stays because 1 is below it.
                        labelsStartIndex = productIDIndex;
                        if ((measureRowCol == 1) && (measureIndex >= labelsStartIndex))
                        {
                            labelsStartIndex = measureIndex + 1;
                        }
                        if ((outletRowCol == 1) && (outletIndex >= labelsStartIndex))
                        {
                            labelsStartIndex = outletIndex + 1;
                        }
                    }
                    else
                    {
                        // With time in rows, the start begins at 0 and only moves past measure and
                        // outlet labels whose flag is 0. The checks run in order, so an outlet
                        // index below an already raised start is ignored.
                        if ((measureRowCol == 0) && (measureIndex >= labelsStartIndex))
                        {
                            labelsStartIndex = measureIndex + 1;
                        }
                        if ((outletRowCol == 0) && (outletIndex >= labelsStartIndex))
                        {
                            labelsStartIndex = outletIndex + 1;
                        }
                    }
                    // The position in this list is the numeric time index used everywhere below:
                    // the third element of new index triples, Item5 of allIncl and the middle part
                    // of result keys. Reordering the list changes every stored key.
                    List<string> timeCodes = new List<string>() { "1P", "1L", "2P", "2L" };
                    // Keeps only TIME headers whose code is one of the four, in import-header
                    // order; a code listed twice appears twice and each copy makes its own slots.
                    // Example: headers (TIME,2P) and (TIME,1L) give [2, 1].
                    List<int> groupTimeIndices = importHeaders.Where(n => (n.Item1 == "TIME") && timeCodes.Contains(n.Item2)).Select(n => timeCodes.IndexOf(n.Item2)).ToList();
                    // Each sheet gets its own slots, allIncl and key lists, while the registers,
                    // vars and aggregation measures carry over from sheet to sheet.
                    foreach (ImportSheetObj ds in dataSheets.Where(n => n.headerRow))
                    {
                        // prodIDs is filled only in the row layout, where each new row must also
                        // carry a product.
                        List<string> prodIDs = new List<string>();
                        // Only one of these two lists is built, depending on the layout; the
                        // unique-pair step below picks whichever one is set.
                        List<List<int>> allColTimeCols = null;
                        List<List<int>> allColProdCols = null;
                        if (timeRowCol == 0)
                        {
                            // Collapses the column indices to distinct measure|outlet pairs
                            // through string keys, then parses them back to integer pairs; only
                            // the first two elements of each index take part. Example: [0,2,…],
                            // [0,2,…] and [1,2,…] give [0,2] and [1,2].
                            allColTimeCols = ds.columnIndices.Select(n => n[0].ToString() + "|" + n[1].ToString()).Distinct().Select(n => n.Split(new string[] { "|" }, StringSplitOptions.None).Select(m => int.Parse(m)).ToList()).ToList();
                            // Crosses every pair with every selected time index to make triples
                            // [measure, outlet, time]. Example: pairs [0,2] and [1,2] with time
                            // indices [0,2] give [0,2,0], [0,2,2], [1,2,0] and [1,2,2].
                            allColTimeCols = allColTimeCols.SelectMany(n => groupTimeIndices.Select(m => new List<int>() { n[0], n[1], m })).ToList();
                            // Iterates a copy because triples are removed from allColTimeCols
                            // inside the loop. Remove finds each triple by reference, so only that
                            // exact entry goes.
                            List<List<int>> glTimes = allColTimeCols.ToList();
                            foreach (List<int> l in glTimes)
                            {
                                // Drops a triple with a negative measure when measureRowCol is 0,
                                // or with a negative outlet when outletRowCol is 0; a triple is
                                // removed at most once.
                                if ((measureRowCol == 0) && (l[0] < 0))
                                {
                                    allColTimeCols.Remove(l);
                                }
                                else if ((outletRowCol == 0) && (l[1] < 0))
                                {
                                    allColTimeCols.Remove(l);
                                }
                            }
                            // New columns are appended after the existing ones, so the original
                            // column positions keep their indices and each new slot's position in
                            // columnIndices is its new column number.
                            ds.columnIndices.AddRange(allColTimeCols);
                        }
                        else
                        {
                            // Row layout: the same pair collapse over rowIndices, with the removal
                            // flags tested with > 0 instead of == 0.
                            allColProdCols = ds.rowIndices.Select(n => n[0].ToString() + "|" + n[1].ToString()).Distinct().Select(n => n.Split(new string[] { "|" }, StringSplitOptions.None).Select(m => int.Parse(m)).ToList()).ToList();
                            allColProdCols = allColProdCols.SelectMany(n => groupTimeIndices.Select(m => new List<int>() { n[0], n[1], m })).ToList();
                            List<List<int>> glProds = allColProdCols.ToList();
                            foreach (List<int> l in glProds)
                            {
                                if ((measureRowCol > 0) && (l[0] < 0))
                                {
                                    allColProdCols.Remove(l);
                                }
                                else if ((outletRowCol > 0) && (l[1] < 0))
                                {
                                    allColProdCols.Remove(l);
                                }
                            }
                            // Products are taken only from rows at or past labelsStartIndex, then
                            // de-duplicated in first-seen order.
                            for (int i = labelsStartIndex; i < ds.rowProducts.Count; i++)
                            {
                                prodIDs.Add(ds.rowProducts[i]);
                            }
                            prodIDs = prodIDs.Distinct().ToList();
                            // Appends one row per triple and product, adding to rowIndices and
                            // rowProducts together so the two lists stay aligned by position. All
                            // products that use a triple share the same triple instance. Example:
                            // 2 triples and products P1 and P2 add 4 rows.
                            allColProdCols.SelectMany(n => prodIDs.Select(m => new Tuple<List<int>, string>(n, m))).ToList().ForEach(e =>
                            {
                                ds.rowIndices.Add(e.Item1);
                                ds.rowProducts.Add(e.Item2);
                            });
                        }
                        // Distinct measure/outlet pairs among the new slots; these drive the
                        // matching of new columns to their source columns.
                        List<List<int>> uniqueTimeCols = (timeRowCol == 0 ? allColTimeCols : allColProdCols).Select(n => n[0].ToString() + "|" + n[1].ToString()).Distinct().Select(n => n.Split(new string[] { "|" }, StringSplitOptions.None).Select(m => int.Parse(m)).ToList()).ToList();
                        // Each allIncl entry holds the source indices (columns or rows), the index
                        // of the new target slot, the measure, the outlet, the time index, and the
                        // product, which is empty in the column layout. Every later pass reaches
                        // cells through these entries.
                        List<System.Tuple<List<int>, int, int, int, int, string>> allIncl = new List<System.Tuple<List<int>, int, int, int, int, string>>();
                        // Keeps the time groups whose code was selected and attaches the code's
                        // index. A group whose code is not one of the four gets -1 from IndexOf
                        // and never matches. Item3 is the list of time labels the group covers.
                        var matchedTimeGroups = timeGroups.Where(n => groupTimeIndices.Contains(timeCodes.IndexOf(n.Item1))).Select(n => new Tuple<string, int, List<string>>(n.Item1, timeCodes.IndexOf(n.Item1), n.Item2)).ToList();
                        if (timeRowCol == 0)
                        {
                            // colKeys pairs each column counted by the time header row with its
                            // measure|outlet key and its time label.
                            var colKeys = new List<Tuple<int, string, string>>();
                            for (int i = 0; i < ds.columnHeaders[prevSheetTimeIndex].Count; i++)
                            {
                                colKeys.Add(new Tuple<int, string, string>(i, ds.columnIndices[i][0].ToString() + "|" + ds.columnIndices[i][1].ToString(), ds.columnHeaders[prevSheetTimeIndex][i]));
                            }
                            foreach (var matchedTimeGroup in matchedTimeGroups)
                            {
                                foreach (List<int> mIOuI in uniqueTimeCols)
                                {
                                    // Finds the new column for this pair and time index; only
                                    // index lists with a third element qualify, and that includes
                                    // the lists appended above.
                                    List<int> newCol = ds.columnIndices.FirstOrDefault(n => (n.Count > 2) && (n[0] == mIOuI[0]) && (n[1] == mIOuI[1]) && (n[2] == matchedTimeGroup.Item2));
                                    if (newCol != null)
                                    {
                                        // IndexOf finds the same list instance that was just
                                        // returned, giving the new column's position.
                                        int newColIndex = ds.columnIndices.IndexOf(newCol);
                                        // The sources are the columns whose measure|outlet key
                                        // plus time label equals the pair plus one of the group's
                                        // labels, listed in group-label order. Example: group 1P
                                        // with labels Jan and Feb and pair (0,2) matches keys
                                        // 0|2|Jan and 0|2|Feb, for instance columns 3 and 4.
                                        List<int> srcCols = matchedTimeGroup.Item3.GroupJoin(colKeys, n => mIOuI[0].ToString() + "|" + mIOuI[1].ToString() + "|" + n, n => n.Item2 + "|" + n.Item3, (n, m) => new { key = n, itms = m.ToList() }).Where(n => (n.itms.Count > 0)).SelectMany(n => n.itms).Select(n => n.Item1).ToList();
                                        // An entry is added even when no source column matched;
                                        // its empty source list then contributes nothing to later
                                        // passes.
                                        allIncl.Add(new System.Tuple<List<int>, int, int, int, int, string>(srcCols, newColIndex, mIOuI[0], mIOuI[1], matchedTimeGroup.Item2, string.Empty));
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Row layout: rowKeys covers the rows below rowHeaders.Count, each
                            // with a measure|outlet|product key and the row's time label.
                            var rowKeys = new List<Tuple<int, string, string>>();
                            for (int i = 0; i < ds.rowHeaders.Count; i++)
                            {
                                rowKeys.Add(new Tuple<int, string, string>(i, ds.rowIndices[i][0].ToString() + "|" + ds.rowIndices[i][1].ToString() + "|" + ds.rowProducts[i], ds.rowHeaders[i][prevSheetTimeIndex]));
                            }
                            // rowKeys2 treats the rows from rowHeaders.Count onward as the
                            // appended rows. This relies on rowIndices having had exactly
                            // rowHeaders.Count entries before the appending.
                            List<Tuple<int, string, string, int>> rowKeys2 = new List<Tuple<int, string, string, int>>();
                            for (int i = ds.rowHeaders.Count; i < ds.rowIndices.Count; i++)
                            {
                                rowKeys2.Add(new Tuple<int, string, string, int>(i, ds.rowIndices[i][0].ToString() + "|" + ds.rowIndices[i][1].ToString(), ds.rowProducts[i], ds.rowIndices[i][2]));
                            }
                            foreach (var matchedTimeGroup in matchedTimeGroups)
                            {
                                // For each group, the original rows whose time label is in the
                                // group are grouped by measure|outlet|product. Each group is then
                                // joined to the appended rows that carry this group's time index
                                // and the same measure|outlet plus product, so every match pairs
                                // source rows with one target row. Example: rows 5 and 6, labelled
                                // Jan and Feb with key 0|2|P1, join the appended row for 0|2, P1
                                // and this time index.
                                foreach (var combo in matchedTimeGroup.Item3.Join(rowKeys, n => n, n => n.Item3, (n, m) => m).GroupBy(n => n.Item2).Select(n => new { key = n.Key, itms = n.ToList() }).ToList().Join(rowKeys2.Where(n => (n.Item4 == matchedTimeGroup.Item2)), n => n.key, n => n.Item2 + "|" + n.Item3, (n, m) => new { g = n, p = m }))
                                {
                                    // Rebuilds the measure and outlet integers from the target
                                    // row's pair key.
                                    List<int> measOutlet = combo.p.Item2.Split(new string[] { "|" }, StringSplitOptions.None).Select(n => int.Parse(n)).ToList();
                                    allIncl.Add(new System.Tuple<List<int>, int, int, int, int, string>(combo.g.itms.Select(n => n.Item1).ToList(), combo.p.Item1, measOutlet[0], measOutlet[1], matchedTimeGroup.Item2, combo.p.Item3));
                                }
                            }
                        }
                        // Runs every custom command in list order; only Aggregation Measure and
                        // Aggregate act in this pass.
                        foreach (StringStringStringObj custCmd in CustomCommands) // start scripting
                        {
                            string tagV = custCmd.String1;
                            switch (tagV)
                            {
                                // Registers an aggregation measure by name, or empties the per-key
                                // values (Item2) of an existing one; the saved results (Item3) are
                                // left as they are. A blank name does nothing.
                                case "Aggregation Measure":
                                    {
                                        if (!string.IsNullOrEmpty(custCmd.String2))
                                        {
                                            if (aggregationMeasures == null)
                                            {
                                                // Each aggregation measure holds its name, the
                                                // per-key raw values written by Aggregate
                                                // Calculation Put, and the grouped results written
                                                // by Aggregated Save. Both lists hold tuples of key
                                                // or group, outlet, time index and value.
                                                aggregationMeasures = new List<System.Tuple<string, List<System.Tuple<string, int, int, double>>, List<System.Tuple<string, int, int, double>>>>();
                                            }
                                            if (aggregationMeasures.Any(n => (n.Item1 == custCmd.String2)))
                                            {
                                                aggregationMeasures.First(n => (n.Item1 == custCmd.String2)).Item2.Clear();
                                            }
                                            else
                                            {
                                                aggregationMeasures.Add(new Tuple<string, List<Tuple<string, int, int, double>>, List<Tuple<string, int, int, double>>>(custCmd.String2, new List<Tuple<string, int, int, double>>(), new List<Tuple<string, int, int, double>>()));
                                            }
                                        }
                                        break;
                                    }
                                case "Aggregate":
                                    {
                                        // Aggregate needs a document measure named in String2 and
                                        // a method in String3. mIndx is that measure's position in
                                        // the document's Measures list, and it is compared with
                                        // the first element of the index lists.
                                        if (!string.IsNullOrEmpty(custCmd.String2) && !string.IsNullOrEmpty(custCmd.String3) && currentDoc.Measures.Any(n => (n.measure == custCmd.String2)))
                                        {
                                            int mIndx = currentDoc.Measures.IndexOf(currentDoc.Measures.First(n => (n.measure == custCmd.String2)));
                                            // Each colsToUse entry holds a list of source cells as
                                            // (column, row), then the target column, then the
                                            // target row.
                                            List<Tuple<List<Tuple<int, int>>, int, int>> colsToUse = new List<Tuple<List<Tuple<int, int>>, int, int>>();
                                            if (timeRowCol == 0)
                                            {
                                                // timeRowCol 0 with measureRowCol 1: every row whose
                                                // measure is mIndx gets each new column filled from
                                                // the same row's source columns.
                                                if (measureRowCol == 1)
                                                {
                                                    foreach (var udm in allIncl)
                                                    {
                                                        for (int y = 0; y < ds.rowIndices.Count; y++)
                                                        {
                                                            if (ds.rowIndices[y][0] == mIndx)
                                                            {
                                                                colsToUse.Add(new System.Tuple<List<Tuple<int, int>>, int, int>(udm.Item1.Select(n => new Tuple<int, int>(n, y)).ToList(), udm.Item2, y));
                                                            }
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    // timeRowCol 0 with measures on the other axis: only
                                                    // the new columns of this measure are filled, for
                                                    // every row from labelsStartIndex on.
                                                    foreach (var udm in allIncl.Where(n => (n.Item3 == mIndx)))
                                                    {
                                                        for (int y = labelsStartIndex; y < ds.rowIndices.Count; y++)
                                                        {
                                                            colsToUse.Add(new System.Tuple<List<Tuple<int, int>>, int, int>(udm.Item1.Select(n => new Tuple<int, int>(n, y)).ToList(), udm.Item2, y));
                                                        }
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // Time in rows with measureRowCol 1:
                                                // labelsStartIndex is pushed past measureIndex here,
                                                // and the raise lasts for later commands and sheets.
                                                if (measureRowCol == 1)
                                                {
                                                    if (measureIndex >= labelsStartIndex)
                                                    {
                                                        labelsStartIndex = measureIndex + 1;
                                                    }
                                                    // Takes the new rows of this measure and fills them
                                                    // at every column from labelsStartIndex on, reading
                                                    // the same column in each source row.
                                                    List<System.Tuple<List<int>, int, int, int, int, string>> colGR = allIncl.Where(n => (n.Item3 == mIndx)).ToList();
                                                    foreach (var udm in colGR)
                                                    {
                                                        for (int x = labelsStartIndex; x < ds.columnIndices.Count; x++)
                                                        {
                                                            colsToUse.Add(new System.Tuple<List<Tuple<int, int>>, int, int>(udm.Item1.Select(n => new Tuple<int, int>(x, n)).ToList(), x, udm.Item2));
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    // Time in rows with measures on columns: the columns
                                                    // whose measure is mIndx are found, and every new
                                                    // row is filled at those columns; allIncl is not
                                                    // filtered by measure in this branch.
                                                    List<System.Tuple<List<int>, int, int, int, int, string>> allCols = allIncl;
                                                    if (ds.columnIndices.Any(n => (n[0] == mIndx)))
                                                    {
                                                        // IndexOf maps each matching index list back to its
                                                        // column position; nothing is added when no column
                                                        // carries the measure.
                                                        List<int> fModRows = ds.columnIndices.Where(n => (n[0] == mIndx)).ToList().Select(n => ds.columnIndices.IndexOf(n)).ToList();
                                                        foreach (var udm in allCols)
                                                        {
                                                            foreach (int x in fModRows)
                                                            {
                                                                colsToUse.Add(new System.Tuple<List<Tuple<int, int>>, int, int>(udm.Item1.Select(n => new Tuple<int, int>(x, n)).ToList(), x, udm.Item2));
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            foreach (var colToUse in colsToUse)
                                            {
                                                // The result is colTot / calcCount, so the counting
                                                // and summing methods hold calcCount at 1 while the
                                                // averages increment it.
                                                double colTot = 0;
                                                int calcCount = 0;
                                                foreach (var ctu in colToUse.Item1)
                                                {
                                                    double calcIt = 0;
                                                    // A source cell counts only if it exists and its
                                                    // text parses as a number in the invariant culture;
                                                    // missing or non-numeric cells are skipped, not
                                                    // treated as zero.
                                                    if ((ds.Rows.Count > ctu.Item2) && ((ds.Rows[ctu.Item2].Count > ctu.Item1)) && double.TryParse(ds.Rows[ctu.Item2][ctu.Item1].ValueString, NumberStyles.Any, CultureInfo.InvariantCulture, out calcIt))
                                                    {
                                                        // Average takes all parsed values and Average>0 only
                                                        // the positive ones. Count and Count>0 count all or
                                                        // only positive values. Sum>0 sums the positive
                                                        // values, and any other text sums all of them.
                                                        // Example: sources "2", "x", "-4" and "6" give 4/3
                                                        // for Average, 4 for Average>0, 3 for Count and 8
                                                        // for Sum>0.
                                                        switch (custCmd.String3)
                                                        {
                                                            case "Average":
                                                                colTot += calcIt;
                                                                calcCount++;
                                                                break;
                                                            case "Average>0":
                                                                if (calcIt > 0)
                                                                {
                                                                    colTot += calcIt;
                                                                    calcCount++;
                                                                }
                                                                break;
                                                            case "Count>0":
                                                                if (calcIt > 0)
                                                                {
                                                                    colTot++;
                                                                    calcCount = 1;
                                                                }
                                                                break;
                                                            case "Count":
                                                                colTot++;
                                                                calcCount = 1;
                                                                break;
                                                            case "Sum>0":
                                                                if (calcIt > 0)
                                                                {
                                                                    colTot += calcIt;
                                                                    calcCount = 1;
                                                                }
                                                                break;
                                                            default:
                                                                colTot += calcIt;
                                                                calcCount = 1;
                                                                break;
                                                        }
                                                    }
                                                }
                                                // Nothing is written when no source qualified, so
                                                // the target keeps its old content; for example,
                                                // Count>0 over only negative values leaves the cell
                                                // alone instead of writing 0.
                                                if (calcCount > 0)
                                                {
                                                    // Grows the sheet with empty rows, then pads the
                                                    // target row with new cells, so the write below
                                                    // always has a cell to set.
                                                    while (colToUse.Item3 >= ds.Rows.Count)
                                                    {
                                                        ds.Rows.Add(new List<ImportCellObj>());
                                                    }
                                                    while (colToUse.Item2 >= ds.Rows[colToUse.Item3].Count)
                                                    {
                                                        // Each new cell is built from the target row number
                                                        // plus one and the row's current cell count plus
                                                        // one.
                                                        ds.Rows[colToUse.Item3].Add(new ImportCellObj(colToUse.Item3 + 1, ds.Rows[colToUse.Item3].Count + 1));
                                                    }
                                                    // Written in the invariant culture, the same culture
                                                    // the later passes use to parse cell text.
                                                    ds.Rows[colToUse.Item3][colToUse.Item2].ValueString = (colTot / calcCount).ToString(CultureInfo.InvariantCulture);
                                                }
                                            }
                                        }
                                        break;
                                    }
                            }
                        } // end scripting
                        // This pass only sees commands whose String2 is not null, so a Multiply or
                        // Divide without a String2 never runs here.
                        List<StringStringStringObj> calcs = CustomCommands.Where(n => (n.String2 != null)).ToList();
                        List<int> prodIndices;
                        {
                            // prodIndices lists the data positions on the axis that has no time
                            // slots: rows when time is in columns, columns otherwise.
                            // labelsStartIndex is first pushed past timeIndex.
                            if (timeRowCol == 0)
                            {
                                if (timeRowCol == 0 && timeIndex >= labelsStartIndex)
                                {
                                    labelsStartIndex = timeIndex + 1;
                                }
                                // Example: labelsStartIndex 2 and 5 rows give [2, 3, 4]. Math.Max
                                // keeps the count from going negative, which Enumerable.Range
                                // would reject.
                                prodIndices = Enumerable.Range(labelsStartIndex, Math.Max(0, ds.Rows.Count - labelsStartIndex)).ToList();
                            }
                            else
                            {
                                if (timeRowCol == 1 && timeIndex >= labelsStartIndex)
                                {
                                    labelsStartIndex = timeIndex + 1;
                                }
                                // The column range ends at the longest columnHeaders list, not at
                                // columnIndices.Count.
                                var timeCount = ds.columnHeaders.Max(n => n.Count);
                                prodIndices = Enumerable.Range(labelsStartIndex, Math.Max(0, timeCount - labelsStartIndex)).ToList();
                            }
                            // Runs the calculation commands in list order. Get commands load a
                            // register, Multiply and Divide write rslt, Store saves rslt into
                            // vars, and Put copies rslt into an aggregation measure.
                            foreach (StringStringStringObj aggregateCalculation in calcs) // start process
                            {
                                string tagV = aggregateCalculation.String1;
                                switch (tagV)
                                {
                                    case "Aggregate Calculation Get":
                                        {
                                            // Reads the source cells of a measure into the
                                            // register chosen by String3: empty, LHS or lhs picks
                                            // lhs, RHS or rhs picks rhs, and anything else picks
                                            // rslt. The chosen register gets a new list, so its
                                            // old list and any vars slot sharing it are not
                                            // changed.
                                            if (!string.IsNullOrEmpty(aggregateCalculation.String2) && currentDoc.Measures.Any(n => (n.measure == aggregateCalculation.String2)))
                                            {
                                                List<Tuple<string, double>> target;
                                                if (string.IsNullOrEmpty(aggregateCalculation.String3) || aggregateCalculation.String3 == "LHS" || aggregateCalculation.String3 == "lhs")
                                                {
                                                    lhs = new List<Tuple<string, double>>();
                                                    target = lhs;
                                                }
                                                else if (aggregateCalculation.String3 == "RHS" || aggregateCalculation.String3 == "rhs")
                                                {
                                                    rhs = new List<Tuple<string, double>>();
                                                    target = rhs;
                                                }
                                                else
                                                {
                                                    rslt = new List<Tuple<string, double>>();
                                                    target = rslt;
                                                }

                                                int mI = currentDoc.Measures.IndexOf(currentDoc.Measures.First(n => (n.measure == aggregateCalculation.String2)));
                                                // Each entry is (column, row, time index). The
                                                // branches mirror the Aggregate pass but collect
                                                // source cells instead of targets.
                                                List<System.Tuple<int, int, int>> simplerFormulatedCells = new List<System.Tuple<int, int, int>>();
                                                if (timeRowCol == 0)
                                                {
                                                    if (measureRowCol == 1)
                                                    {
                                                        foreach (var udm in allIncl)
                                                        {
                                                            List<int> srcCols = udm.Item1;
                                                            int tvI = udm.Item5;
                                                            // Rows past the end of rowIndices are skipped before
                                                            // their measure is read.
                                                            foreach (int g in prodIndices.Where(n => (n < ds.rowIndices.Count) && (ds.rowIndices[n][0] == mI)))
                                                            {
                                                                simplerFormulatedCells.AddRange(srcCols.Select(n => new Tuple<int, int, int>(n, g, tvI)));
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // With measures on the other axis, only this
                                                        // measure's new slots are used, at every data row.
                                                        var matchedCols = allIncl.Where(n => (n.Item3 == mI));
                                                        foreach (var udm in matchedCols)
                                                        {
                                                            int tvI = udm.Item5;
                                                            foreach (int g in prodIndices)
                                                            {
                                                                simplerFormulatedCells.AddRange(udm.Item1.Select(n => new Tuple<int, int, int>(n, g, tvI)));
                                                            }
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    if (measureRowCol == 1)
                                                    {
                                                        var matchedCols = allIncl.Where(n => (n.Item3 == mI));
                                                        foreach (var udm in matchedCols)
                                                        {
                                                            int tvI = udm.Item5;
                                                            foreach (int g in prodIndices)
                                                            {
                                                                simplerFormulatedCells.AddRange(udm.Item1.Select(n => new Tuple<int, int, int>(g, n, tvI)));
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // Keeps only the data columns that exist in
                                                        // columnIndices and belong to the measure.
                                                        var tPs = prodIndices.Where(n => (n < ds.columnIndices.Count) && (ds.columnIndices[n][0] == mI)).ToList();
                                                        foreach (var udm in allIncl)
                                                        {
                                                            int tvI = udm.Item5;
                                                            foreach (int g in tPs)
                                                            {
                                                                simplerFormulatedCells.AddRange(udm.Item1.Select(n => new Tuple<int, int, int>(g, n, tvI)));
                                                            }
                                                        }
                                                    }
                                                }

                                                foreach (var cell in simplerFormulatedCells)
                                                {
                                                    int outlet;
                                                    // The outlet is the larger of the row's and the
                                                    // column's outlet element, so a real outlet on
                                                    // either axis wins over -1. It falls back to -1 when
                                                    // either index list is missing or too short.
                                                    // Example: row outlet -1 and column outlet 3 give 3.
                                                    if ((ds.rowIndices != null) && (ds.rowIndices.Count > cell.Item2) && (ds.rowIndices[cell.Item2].Count > 1) && (ds.columnIndices != null) && (ds.columnIndices.Count > cell.Item1) && (ds.columnIndices[cell.Item1].Count > 1))
                                                    {
                                                        outlet = Math.Max(ds.rowIndices[cell.Item2][1], ds.columnIndices[cell.Item1][1]);
                                                    }
                                                    else
                                                    {
                                                        outlet = -1;
                                                    }
                                                    string prod = (ds.rowProducts != null) && (ds.rowProducts.Count > cell.Item2) ? ds.rowProducts[cell.Item2] : string.Empty;
                                                    // Keys take the form outlet|time|product, for
                                                    // example 3|0|P1. All source cells of one time group
                                                    // share a key, so a register holds repeated keys
                                                    // that Aggregated Save later groups together.
                                                    string newKey = outlet.ToString() + "|" + cell.Item3.ToString() + "|" + prod;
                                                    double convVal;
                                                    if ((ds.Rows.Count > cell.Item2) && (ds.Rows[cell.Item2].Count > cell.Item1) && (ds.Rows[cell.Item2][cell.Item1].ValueString != null) && double.TryParse(ds.Rows[cell.Item2][cell.Item1].ValueString, NumberStyles.Any, CultureInfo.InvariantCulture, out convVal))
                                                    {
                                                        target.Add(new Tuple<string, double>(newKey, convVal));
                                                    }
                                                    else
                                                    {
                                                        // An unreadable cell still adds an entry, as NaN,
                                                        // which keeps positional Multiply and Divide
                                                        // aligned; Aggregated Save ignores non-finite
                                                        // values.
                                                        target.Add(new Tuple<string, double>(newKey, double.NaN));
                                                    }
                                                }
                                            }
                                        }
                                        break;
                                    case "Aggregate Calculation Get Variable":
                                        {
                                            // Loads a stored variable into the register chosen by
                                            // String3, sharing the stored list rather than copying
                                            // it. A non-digit name, a missing slot or a null slot
                                            // leaves the registers unchanged.
                                            if (vars != null && !string.IsNullOrEmpty(aggregateCalculation.String2) && aggregateCalculation.String2.All(char.IsDigit))
                                            {
                                                int newVar = Convert.ToInt32(aggregateCalculation.String2);
                                                if ((vars.Count > newVar) && vars[newVar] != null)
                                                {
                                                    if (string.IsNullOrEmpty(aggregateCalculation.String3) || aggregateCalculation.String3 == "LHS" || aggregateCalculation.String3 == "lhs")
                                                    {
                                                        lhs = vars[newVar];
                                                    }
                                                    else if (aggregateCalculation.String3 == "RHS" || aggregateCalculation.String3 == "rhs")
                                                    {
                                                        rhs = vars[newVar];
                                                    }
                                                    else
                                                    {
                                                        rslt = vars[newVar];
                                                    }
                                                }
                                            }
                                        }
                                        break;
                                    case "Aggregate Calculation Multiply":
                                        {
                                            // Without both operands, Multiply does nothing and
                                            // rslt keeps its previous value.
                                            if (lhs == null || rhs == null)
                                            {
                                                break;
                                            }
                                            // With unequal lengths, values are matched by key.
                                            // Entries of each key are paired in order, only for
                                            // keys present on both sides with the same number of
                                            // entries; all other keys are dropped. Example: lhs
                                            // {A:2, A:3, B:4} and rhs {A:10, A:10} give A:20 and
                                            // A:30.
                                            if (lhs.Count != rhs.Count)
                                            {
                                                rslt = new List<Tuple<string, double>>();
                                                foreach (var pair in lhs.GroupBy(n => n.Item1).Join(rhs.GroupBy(n => n.Item1), l => l.Key, r => r.Key, (l, r) => new { Left = l.ToList(), Right = r.ToList() }))
                                                {
                                                    if (pair.Left.Count == pair.Right.Count)
                                                    {
                                                        for (int p = 0; p < pair.Left.Count; p++)
                                                        {
                                                            rslt.Add(new Tuple<string, double>(pair.Left[p].Item1, pair.Left[p].Item2 * pair.Right[p].Item2));
                                                        }
                                                    }
                                                }
                                                break;
                                            }
                                            // With equal lengths, values are paired by position
                                            // and keep the lhs key; the keys are not compared.
                                            rslt = Enumerable.Range(0, lhs.Count)
                                                     .Select(x => new Tuple<string, double>(lhs[x].Item1, lhs[x].Item2 * rhs[x].Item2))
                                                     .ToList();
                                            break;
                                        }
                                    case "Aggregate Calculation Divide":
                                        {
                                            if (lhs == null || rhs == null)
                                            {
                                                break;
                                            }
                                            // With unequal lengths, Divide pairs as many entries
                                            // per key as the shorter side holds, instead of
                                            // requiring equal counts. A zero divisor gives
                                            // infinity or NaN, since these are doubles.
                                            if (lhs.Count != rhs.Count)
                                            {
                                                rslt = new List<Tuple<string, double>>();
                                                foreach (var pair in lhs.GroupBy(n => n.Item1).Join(rhs.GroupBy(n => n.Item1), l => l.Key, r => r.Key, (l, r) => new { Left = l.ToList(), Right = r.ToList() }))
                                                {
                                                    for (int p = 0; p < Math.Min(pair.Left.Count, pair.Right.Count); p++)
                                                    {
                                                        rslt.Add(new Tuple<string, double>(pair.Left[p].Item1, pair.Left[p].Item2 / pair.Right[p].Item2));
                                                    }
                                                }
                                                break;
                                            }
                                            // With equal lengths, values are divided by position
                                            // and keep the lhs key.
                                            rslt = Enumerable.Range(0, lhs.Count)
                                                     .Select(x => new Tuple<string, double>(lhs[x].Item1, lhs[x].Item2 / rhs[x].Item2))
                                                     .ToList();
                                            break;
                                        }
                                    case "Aggregate Calculation Store":
                                        {
                                            // store to variable
                                            if (string.IsNullOrEmpty(aggregateCalculation.String2))
                                            {
                                                break;
                                            }
                                            // Only names made of digits are accepted as variable
                                            // numbers.
                                            if (!aggregateCalculation.String2.All(char.IsDigit))
                                            {
                                                break;
                                            }
                                            if (vars == null)
                                            {
                                                vars = new List<List<System.Tuple<string, double>>>();
                                            }
                                            int newVar = Convert.ToInt32(aggregateCalculation.String2);
                                            // Pads vars with null slots up to the requested
                                            // number; for example, with 1 slot, storing to 3 adds
                                            // slots 1, 2 and 3. rslt is stored by reference and
                                            // may be null.
                                            while (vars.Count <= newVar)
                                            {
                                                vars.Add(null);
                                            }
                                            vars[newVar] = rslt;
                                        }
                                        break;
                                    case "Aggregate Calculation Put": // store results against the aggregation measure
                                        {
                                            // Copies rslt into the named aggregation measure's
                                            // Item2, replacing its earlier values. The measure
                                            // must already exist, created by an Aggregation
                                            // Measure command.
                                            if (rslt != null && !string.IsNullOrEmpty(aggregateCalculation.String2) && aggregationMeasures.Any(n => (n.Item1 == aggregateCalculation.String2)))
                                            {
                                                var aggregationMeasure = aggregationMeasures.First(n => (n.Item1 == aggregateCalculation.String2));
                                                aggregationMeasure.Item2.Clear();
                                                // Keys are split on "|". Keys with at least three
                                                // parts become (full key, outlet, time, value), with
                                                // the full key rejoined unchanged, and shorter keys
                                                // are dropped.
                                                rslt.Select(n => new { parts = n.Item1.Split(new string[] { "|" }, StringSplitOptions.None), val = n.Item2 })
                                                    .Where(n => (n.parts.Length >= 3))
                                                    .Select(n => new { outlet = Convert.ToInt32(n.parts[0]), time = Convert.ToInt32(n.parts[1]), key = string.Join("|", n.parts), val = n.val })
                                                    .ToList()
                                                    .ForEach(n => aggregationMeasure.Item2.Add(new Tuple<string, int, int, double>(n.key, n.outlet, n.time, n.val)));
                                            }
                                        }
                                        break;
                                    default:
                                        break;
                                }
                            } // end process

                            // calculate aggregated measures
                            foreach (StringStringStringObj aggregateCalculation in CustomCommands.Where(n => (n.String1 == "Aggregated Save"))) // start process
                            {
                                // Saves run after all calculation commands of this sheet, one for
                                // each Aggregated Save whose String2 names an existing aggregation
                                // measure.
                                if (aggregationMeasures.Any(n => n.Item1 == aggregateCalculation.String2))
                                {
                                    var aggMeas = aggregationMeasures.First(n => n.Item1 == aggregateCalculation.String2);
                                    // Item3 is cleared first, so a Save with no usable values
                                    // leaves the measure with no results.
                                    aggMeas.Item3.Clear();
                                    // Groups the raw values by full key, which gives one group per
                                    // outlet, time index and product.
                                    foreach (var grpData in aggMeas.Item2.GroupBy(n => n.Item1))
                                    {
                                        double total = 0;
                                        int count = 0;
                                        foreach (var grp in grpData)
                                        {
                                            // NaN and infinite values, such as unreadable cells or
                                            // divisions by zero, are left out of every method.
                                            if (double.IsFinite(grp.Item4))
                                            {
                                                string tagV = aggregateCalculation.String3;
                                                // Uses the same methods as the Aggregate pass: the
                                                // averages divide by the number of values used,
                                                // while counts and sums keep count at 1. Example:
                                                // key 2|0|P1 with values 10, NaN and 30 under
                                                // Average gives 20.
                                                switch (tagV)
                                                {
                                                    case "Average":
                                                        total += grp.Item4;
                                                        count++;
                                                        break;
                                                    case "Average>0":
                                                        if (grp.Item4 > 0)
                                                        {
                                                            total += grp.Item4;
                                                            count++;
                                                        }
                                                        break;
                                                    case "Count":
                                                        total++;
                                                        count = 1;
                                                        break;
                                                    case "Count>0":
                                                        if (grp.Item4 > 0)
                                                        {
                                                            total++;
                                                            count = 1;
                                                        }
                                                        break;
                                                    case "Sum>0":
                                                        if (grp.Item4 > 0)
                                                        {
                                                            total += grp.Item4;
                                                            count = 1;
                                                        }
                                                        break;
                                                    default:
                                                        total += grp.Item4;
                                                        count = 1;
                                                        break;
                                                }
                                            }
                                        }
                                        // A key whose values all fail the method adds no result.
                                        if (count > 0)
                                        {
                                            string[] keyParts = grpData.Key.Split(new string[] { "|" }, StringSplitOptions.None);
                                            // The group is everything after the outlet and time
                                            // parts, so a product containing "|" is rejoined
                                            // whole. Example: 2|0|P1 gives group P1, outlet 2 and
                                            // time 0.
                                            string group = keyParts.Length == 3 ? keyParts[2] : string.Join("|", Enumerable.Range(2, keyParts.Length - 2).Select(n => keyParts[n]));
                                            aggMeas.Item3.Add(new Tuple<string, int, int, double>(group, Convert.ToInt32(keyParts[0]), Convert.ToInt32(keyParts[1]), total / count));
                                        }
                                    }
                                }
                            }
                        } // end process

                        // Runs the commands whose name contains Aggregated but not Save, in list
                        // order, after all saves. These read or write the new time slots
                        // themselves, along with the saved aggregation results.
                        foreach (StringStringStringObj aggregatedStep in CustomCommands.Where(n => n.String1 != null && n.String1.Contains("Aggregated") && !(n.String1.Contains("Save"))).ToList()) // start process
                        {
                            string tagV = aggregatedStep.String1;
                            switch (tagV)
                            {
                                case "Aggregated Value Get":
                                    {
                                        // Loads the values already in a measure's new time slots
                                        // (the targets in allIncl Item2) into the register chosen
                                        // by String3, one entry per target slot and data position.
                                        if (!string.IsNullOrEmpty(aggregatedStep.String2) && currentDoc.Measures.Any(n => (n.measure == aggregatedStep.String2)))
                                        {
                                            int mI = currentDoc.Measures.IndexOf(currentDoc.Measures.First(n => (n.measure == aggregatedStep.String2)));
                                            List<Tuple<string, double>> target;
                                            if (string.IsNullOrEmpty(aggregatedStep.String3) || aggregatedStep.String3 == "LHS" || aggregatedStep.String3 == "lhs")
                                            {
                                                lhs = new List<Tuple<string, double>>();
                                                target = lhs;
                                            }
                                            else if (aggregatedStep.String3 == "RHS" || aggregatedStep.String3 == "rhs")
                                            {
                                                rhs = new List<Tuple<string, double>>();
                                                target = rhs;
                                            }
                                            else
                                            {
                                                rslt = new List<Tuple<string, double>>();
                                                target = rslt;
                                            }

                                            List<System.Tuple<int, int, int>> simplerFormulatedCells = new List<System.Tuple<int, int, int>>();
                                            if (timeRowCol == 0)
                                            {
                                                if (measureRowCol == 1)
                                                {
                                                    // timeRowCol 0 with measureRowCol 1: every new
                                                    // column is read at each data row of the measure.
                                                    foreach (var udm in allIncl)
                                                    {
                                                        int measColNo = udm.Item2;
                                                        int tvI = udm.Item5;
                                                        foreach (int g in prodIndices.Where(n => (n < ds.rowIndices.Count) && (ds.rowIndices[n][0] == mI)))
                                                        {
                                                            simplerFormulatedCells.Add(new Tuple<int, int, int>(measColNo, g, tvI));
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    // timeRowCol 0 with measures on the other axis: only
                                                    // this measure's new columns are read, at every data
                                                    // row.
                                                    foreach (var udm in allIncl.Where(n => (n.Item3 == mI)))
                                                    {
                                                        int newDsCol = udm.Item2;
                                                        int tvI = udm.Item5;
                                                        foreach (int g in prodIndices)
                                                        {
                                                            simplerFormulatedCells.Add(new Tuple<int, int, int>(newDsCol, g, tvI));
                                                        }
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                if (measureRowCol == 1)
                                                {
                                                    // Time in rows with measureRowCol 1: the measure's
                                                    // new rows are read at every data column.
                                                    foreach (var udm in allIncl.Where(n => (n.Item3 == mI)))
                                                    {
                                                        int newDsRow = udm.Item2;
                                                        int tvI = udm.Item5;
                                                        foreach (int g in prodIndices)
                                                        {
                                                            simplerFormulatedCells.Add(new Tuple<int, int, int>(g, newDsRow, tvI));
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    // Time in rows with measures on columns: every new
                                                    // row is read at each data column of the measure.
                                                    foreach (var udm in allIncl)
                                                    {
                                                        int dsRowNo = udm.Item2;
                                                        int tvI = udm.Item5;
                                                        foreach (int g in prodIndices.Where(n => (n < ds.columnIndices.Count) && (ds.columnIndices[n][0] == mI)))
                                                        {
                                                            simplerFormulatedCells.Add(new Tuple<int, int, int>(g, dsRowNo, tvI));
                                                        }
                                                    }
                                                }
                                            }

                                            int dsRowsCount = ds.Rows.Count;
                                            // Skips cells outside the sheet's rows or past the end
                                            // of their row. Keys are built the same way as in
                                            // Aggregate Calculation Get, so these entries can be
                                            // combined with saved results by key.
                                            foreach (var csv in simplerFormulatedCells.Where(n => (n.Item2 < dsRowsCount) && (n.Item1 < ds.Rows[n.Item2].Count)).Select(n => new
                                            {
                                                ou = ((n.Item2 < ds.rowIndices.Count) && (ds.rowIndices[n.Item2].Count > 1) && (n.Item1 < ds.columnIndices.Count) && (ds.columnIndices[n.Item1].Count > 1)) ? Math.Max(ds.rowIndices[n.Item2][1], ds.columnIndices[n.Item1][1]) : -1,
                                                val = ds.Rows[n.Item2][n.Item1].ValueString,
                                                t = n.Item3,
                                                pr = (n.Item2 < ds.rowProducts.Count) ? ds.rowProducts[n.Item2] : string.Empty
                                            }))
                                            {
                                                string newKey = csv.ou.ToString() + "|" + csv.t.ToString() + "|" + csv.pr;
                                                double convVal;
                                                // Unparseable text becomes NaN instead of being
                                                // skipped.
                                                if (double.TryParse(csv.val, NumberStyles.Any, CultureInfo.InvariantCulture, out convVal))
                                                {
                                                    target.Add(new Tuple<string, double>(newKey, convVal));
                                                }
                                                else
                                                {
                                                    target.Add(new Tuple<string, double>(newKey, double.NaN));
                                                }
                                            }
                                        }
                                    }
                                    break;
                                case "Aggregated Calculation Get":
                                    {
                                        // Loads the named measure's saved results (Item3) and
                                        // rebuilds keys as outlet|time|group, the same form as
                                        // cell keys. Example: (P1, 2, 0, 20) becomes 2|0|P1 with
                                        // value 20.
                                        if (!string.IsNullOrEmpty(aggregatedStep.String2) && aggregationMeasures.Any(n => (n.Item1 == aggregatedStep.String2)))
                                        {
                                            List<Tuple<string, double>> target;
                                            if (string.IsNullOrEmpty(aggregatedStep.String3) || aggregatedStep.String3 == "LHS" || aggregatedStep.String3 == "lhs")
                                            {
                                                lhs = new List<Tuple<string, double>>();
                                                target = lhs;
                                            }
                                            else if (aggregatedStep.String3 == "RHS" || aggregatedStep.String3 == "rhs")
                                            {
                                                rhs = new List<Tuple<string, double>>();
                                                target = rhs;
                                            }
                                            else
                                            {
                                                rslt = new List<Tuple<string, double>>();
                                                target = rslt;
                                            }
                                            aggregationMeasures.First(n => (n.Item1 == aggregatedStep.String2)).Item3.ForEach(n => target.Add(new Tuple<string, double>(n.Item2.ToString() + "|" + n.Item3.ToString() + "|" + n.Item1, n.Item4)));
                                        }
                                    }
                                    break;
                                case "Aggregated Get Variable":
                                    {
                                        // The same variable load as in the calculation pass.
                                        if (vars != null && !string.IsNullOrEmpty(aggregatedStep.String2) && aggregatedStep.String2.All(char.IsDigit))
                                        {
                                            int newVar = Convert.ToInt32(aggregatedStep.String2);
                                            if ((vars.Count > newVar) && vars[newVar] != null)
                                            {
                                                if (string.IsNullOrEmpty(aggregatedStep.String3) || aggregatedStep.String3 == "LHS" || aggregatedStep.String3 == "lhs")
                                                {
                                                    lhs = vars[newVar];
                                                }
                                                else if (aggregatedStep.String3 == "RHS" || aggregatedStep.String3 == "rhs")
                                                {
                                                    rhs = vars[newVar];
                                                }
                                                else
                                                {
                                                    rslt = vars[newVar];
                                                }
                                            }
                                        }
                                    }
                                    break;
                                case "Aggregated Multiply":
                                    {
                                        // Unlike the calculation-pass Multiply, this always
                                        // matches by key, pairing as many entries per key as the
                                        // shorter side holds. Keys missing on either side are
                                        // dropped, and a null operand leaves rslt unchanged.
                                        if (lhs == null || rhs == null)
                                        {
                                            break;
                                        }
                                        rslt = new List<Tuple<string, double>>();
                                        foreach (var pair in lhs.GroupBy(n => n.Item1).Join(rhs.GroupBy(n => n.Item1), l => l.Key, r => r.Key, (l, r) => new { Left = l.ToList(), Right = r.ToList() }))
                                        {
                                            for (int p = 0; p < Math.Min(pair.Left.Count, pair.Right.Count); p++)
                                            {
                                                rslt.Add(new Tuple<string, double>(pair.Left[p].Item1, pair.Left[p].Item2 * pair.Right[p].Item2));
                                            }
                                        }
                                        break;
                                    }
                                case "Aggregated Divide":
                                    {
                                        if (lhs == null || rhs == null)
                                        {
                                            break;
                                        }
                                        // Divides by key in the same way; zero divisors give
                                        // infinity or NaN.
                                        rslt = new List<Tuple<string, double>>();
                                        foreach (var pair in lhs.GroupBy(n => n.Item1).Join(rhs.GroupBy(n => n.Item1), l => l.Key, r => r.Key, (l, r) => new { Left = l.ToList(), Right = r.ToList() }))
                                        {
                                            for (int p = 0; p < Math.Min(pair.Left.Count, pair.Right.Count); p++)
                                            {
                                                rslt.Add(new Tuple<string, double>(pair.Left[p].Item1, pair.Left[p].Item2 / pair.Right[p].Item2));
                                            }
                                        }
                                        break;
                                    }
                                case "Aggregated Store":
                                    {
                                        // store to variable
                                        if (string.IsNullOrEmpty(aggregatedStep.String2))
                                        {
                                            break;
                                        }
                                        // Stores rslt by reference into vars, padding with nulls
                                        // as in the calculation pass.
                                        if (!aggregatedStep.String2.All(char.IsDigit))
                                        {
                                            break;
                                        }
                                        if (vars == null)
                                        {
                                            vars = new List<List<System.Tuple<string, double>>>();
                                        }
                                        int newVar = Convert.ToInt32(aggregatedStep.String2);
                                        while (vars.Count <= newVar)
                                        {
                                            vars.Add(null);
                                        }
                                        vars[newVar] = rslt;
                                    }
                                    break;
                                case "Aggregated Put": // write results back to the data sheet
                                    {
                                        // Writes rslt back into the named measure's new time
                                        // slots. Target cells are collected as in Aggregated Value
                                        // Get, each gets its outlet|time|product key, and every
                                        // rslt entry with an equal key is written to it.
                                        if (rslt != null && !string.IsNullOrEmpty(aggregatedStep.String2) && currentDoc.Measures.Any(n => (n.measure == aggregatedStep.String2)))
                                        {
                                            int mI = currentDoc.Measures.IndexOf(currentDoc.Measures.First(n => (n.measure == aggregatedStep.String2)));
                                            List<System.Tuple<int, int, int>> simplerFormulatedCells = new List<System.Tuple<int, int, int>>();
                                            if (timeRowCol == 0)
                                            {
                                                if (measureRowCol == 1)
                                                {
                                                    foreach (var udm in allIncl)
                                                    {
                                                        int measColNo = udm.Item2;
                                                        int tvI = udm.Item5;
                                                        foreach (int g in prodIndices.Where(n => (n < ds.rowIndices.Count) && (ds.rowIndices[n][0] == mI)))
                                                        {
                                                            simplerFormulatedCells.Add(new Tuple<int, int, int>(measColNo, g, tvI));
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    foreach (var udm in allIncl.Where(n => (n.Item3 == mI)))
                                                    {
                                                        int newDsCol = udm.Item2;
                                                        int tvI = udm.Item5;
                                                        foreach (int g in prodIndices)
                                                        {
                                                            simplerFormulatedCells.Add(new Tuple<int, int, int>(newDsCol, g, tvI));
                                                        }
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                if (measureRowCol == 1)
                                                {
                                                    foreach (var udm in allIncl.Where(n => (n.Item3 == mI)))
                                                    {
                                                        int dsRowNo = udm.Item2;
                                                        int tvI = udm.Item5;
                                                        foreach (int g in prodIndices)
                                                        {
                                                            simplerFormulatedCells.Add(new Tuple<int, int, int>(g, dsRowNo, tvI));
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    var tPs = prodIndices.Where(n => (n < ds.columnIndices.Count) && (ds.columnIndices[n][0] == mI)).ToList();
                                                    foreach (var udm in allIncl)
                                                    {
                                                        int dsRowNo = udm.Item2;
                                                        int tvI = udm.Item5;
                                                        foreach (int g in tPs)
                                                        {
                                                            simplerFormulatedCells.Add(new Tuple<int, int, int>(g, dsRowNo, tvI));
                                                        }
                                                    }
                                                }
                                            }
                                            // Builds keys for all target cells; a cell with
                                            // missing or short index data gets outlet -1.
                                            var cellKeys = simplerFormulatedCells.Select(n => new
                                            {
                                                col = n.Item1,
                                                row = n.Item2,
                                                ou = (((n.Item2 < ds.rowIndices.Count) && (ds.rowIndices[n.Item2].Count > 1) && (n.Item1 < ds.columnIndices.Count) && (ds.columnIndices[n.Item1].Count > 1)) ? Math.Max(ds.rowIndices[n.Item2][1], ds.columnIndices[n.Item1][1]) : -1).ToString(),
                                                t = n.Item3.ToString(),
                                                pr = (n.Item2 < ds.rowProducts.Count) ? ds.rowProducts[n.Item2] : string.Empty
                                            }).ToList();
                                            // A key that matches several cells writes each of
                                            // them, and several rslt entries with the same key
                                            // write the same cell in turn, so the last one stays.
                                            // Values are written in the invariant culture.
                                            rslt.Join(cellKeys, n => n.Item1, n => n.ou + "|" + n.t + "|" + n.pr, (n, m) => new { row = m.row, col = m.col, val = n.Item2.ToString(CultureInfo.InvariantCulture) }).ToList().ForEach(n =>
                                            {
                                                // Only existing cells are written; unlike Aggregate,
                                                // this step never grows the sheet.
                                                if ((n.row < ds.Rows.Count) && (n.col < ds.Rows[n.row].Count))
                                                {
                                                    ds.Rows[n.row][n.col].ValueString = n.val;
                                                }
                                            });
                                        }
                                    }
                                    break;
                            }
                        } // end process
                    }
                }
            }
        }
    }
}
