/*
 * Turns the sheets flagged for import into mapping candidates. A dimension whose setting is 0 has
 * its labels along one sheet row and becomes a row cut; a setting of 1 puts them down one column
 * and makes a column cut, and the product ID column is always a column cut. For each sheet,
 * column-cut cells are filled down into rowHeaders and row-cut cells are filled across into
 * columnHeaders, much like merged cells. Their distinct values become (label, value, mapping
 * slots) entries in importHeaders, and product cells feed ImportedProducts. After all sheets are
 * read, saved matches, custom commands, automation parameters or a modal outlet prompt fill in the
 * time, outlet and calculated-column mappings. Index settings are 1-based, so every cell access
 * subtracts one.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;

namespace Spanner2 {

public partial class SalesDataInterfaceObj : INotifyPropertyChanged {

/// <summary>
/// Reads dataSheets, the dimension index and row/column settings, productDescriptionIndices and
/// CustomCommands, so these must be set first. Each call rebuilds importHeaders and
/// ImportedProducts from scratch.
/// </summary>
public void MapMeasureOutletTime() {

var ShtsToMap = dataSheets.Where(fn => fn.Import).ToList();

// Each entry is a (dimension label, header value, mapping slots) tuple; a fresh list means nothing
// from an earlier run survives.
importHeaders = new ();

ImportedProducts.Clear();

// With no sheet flagged for Import, both collections stay empty and no command is applied.
if (ShtsToMap.Count > 0) {

  // A setting of 0 treats the index as a sheet row number and 1 treats it as a column number; any
  // other value leaves the dimension out of both lists.
  var separateRowColHeaders = new List<(string,int)>();
  var separateColRowHeaders = new List<(string,int)>();

  // take note of index positions in row or col
  if (measureRowCol == 0) {
    separateRowColHeaders.Add(("Measures",measureIndex));
  } else if (measureRowCol == 1) {
    separateColRowHeaders.Add(("Measures",measureIndex));
  }

  if (outletRowCol == 0) {
    separateRowColHeaders.Add(("Outlets",outletIndex));
  } else if (outletRowCol == 1) {
    separateColRowHeaders.Add(("Outlets",outletIndex));
  }

  if (timeRowCol == 0) {
    separateRowColHeaders.Add(("Time",timeIndex));
  } else if (timeRowCol == 1) {
    separateColRowHeaders.Add(("Time",timeIndex));
  }

  // Dimensions sharing an index are merged into one cut whose label is their names sorted and
  // space-joined. For example, Time and Measures both at 2 give the single cut {2, "Measures
  // Time"}, and each word later gets its own mapping slot.
  var rowCuts = separateRowColHeaders.GroupBy(fn => fn.Item2).Select(fn => new { index = fn.Key, dimensions = string.Join(" ",fn.OrderBy(a => a.Item1).Select(b => b.Item1)) }).ToList();

  // deal with potential date started as row with dates in columns //
  if (timeRowCol == 0 && timeIndex2 > -1) {
    // A second time row, used when dates are split over two header rows, becomes its own "Time"
    // cut so the two rows can be merged after filling across.
    rowCuts.Add(new { index = timeIndex2, dimensions = "Time" });
  }

  // Index order makes cut order follow the sheet's top-to-bottom layout, which the fill logic
  // depends on: a cut only takes a value when every earlier cut already has one.
  rowCuts = rowCuts.OrderBy(fn => fn.index).ToList();

  var colCuts = separateColRowHeaders.GroupBy(fn => fn.Item2).Select(fn => new { index = fn.Key, dimensions = string.Join(" ",fn.OrderBy(a => a.Item1).Select(b => b.Item1)) }).ToList();

  // Because Product is always added, colCuts is never empty, and its sorted position decides where
  // product values sit among the column-laid dimensions.
  colCuts.Add(new { index = productIDIndex, dimensions = "Product" });

  colCuts = colCuts.OrderBy(fn => fn.index).ToList();

  // get various prodect description mods from custom commands
  var IDDesc = CustomCommands.Any(sss => !string.IsNullOrEmpty(sss.String1) && (string.Equals(sss.String1, "id=desc", StringComparison.OrdinalIgnoreCase) || string.Equals(sss.String1,"id = desc", StringComparison.OrdinalIgnoreCase)));

  // An "id=desc" command makes products be identified by their joined description text rather than
  // the ID cell. maxDescIndex is the last listed description column, or int.MaxValue when none are
  // listed, in which case no row passes the length check and every product entry is empty.
  var maxDescIndex = productDescriptionIndices.Count > 0 ? productDescriptionIndices.Last() : int.MaxValue;

  foreach(var sht in ShtsToMap) {

  // An empty sheet gives 0 here rather than calling Max on an empty list, which would throw.
  var rowCount = sht.Rows.Count == 0 ? 0 : sht.Rows.Max(fn => fn.Count);

  if (sht.Rows.Count > 0 && colCuts.Count > 0) {

  // The column-cut pass only runs when the longest row reaches the highest 1-based column-cut
  // index.
  if (rowCount > colCuts.Max(fn => fn.index) - 1) {

  var iR = sht.Rows.Count;
  var iC = colCuts.Count;

  // Exactly one entry is added per sheet row, empty when the row is too short or blank, so
  // rowProducts stays aligned with row positions.
  sht.rowProducts = [];

  for (var r = 0; r < iR; r++) {
    if (IDDesc) {
      // The entry is the row's non-empty description cells joined with spaces; for example, "Cola"
      // and "330ml" give "Cola 330ml".
      if (sht.Rows[r].Count > maxDescIndex - 1 && productDescriptionIndices.Any(di => !string.IsNullOrEmpty(sht.Rows[r][di - 1].ValueString))) {
        sht.rowProducts.Add(string.Join(" ",productDescriptionIndices.Where(di => !string.IsNullOrEmpty(sht.Rows[r][di - 1].ValueString)).Select(di => sht.Rows[r][di - 1].ValueString)));
      } else {
        sht.rowProducts.Add(string.Empty);
      }
    } else {
      if (sht.Rows[r].Count > productIDIndex - 1 && sht.Rows[r][productIDIndex - 1].ValueString != null) {
        sht.rowProducts.Add(sht.Rows[r][productIDIndex - 1].ValueString);
      } else {
        sht.rowProducts.Add(string.Empty);
      }
    }
  }

  // subdivide rows //
  var rowsData = sht.Rows.Select(rw => colCuts.Select(fn => rw.Count > fn.index - 1 ? rw[fn.index - 1].ValueString : string.Empty).ToList()).ToList();

  // refine the dividing data into headers/texts based upon **row headers** populated order //
  sht.rowHeaders = Enumerable.Range(0,iR).Select(f1 => Enumerable.Range(0,colCuts.Count).Select(f2 => string.Empty).ToList()).ToList();

  // rowsData keeps only the cells at each column-cut position, in cut order, using empty strings
  // for short rows. rowHeaderLasts remembers the last value seen going down each cut so that blank
  // cells can inherit it.
  var rowHeaderLasts = Enumerable.Range(0,colCuts.Count).Select(fn => string.Empty).ToList();

  // Fill-down: a blank cell inherits the value above only when every cut to its left in that row
  // is filled. The first cut always inherits and the last never does. With cuts Outlets and
  // Product, rows ["North","A"] and ["","B"] become ["North","A"] and ["North","B"].
  for (var r = 0; r < iR; r++) {
    for (var c = 0; c < iC; c++) {
      // when rowsData value contains data //
      if (!string.IsNullOrEmpty(rowsData[r][c])) {
        // when not the first row have to confirm a header value has already been inserted //

        if (r != 0) {
          // if any headers to the left of current position are empty don't insert a header //
          if (Enumerable.Range(0,c).All(fn => !string.IsNullOrEmpty(sht.rowHeaders[r][fn])) == false) {
            // A value rejected here keeps its initial empty string and is not remembered for later
            // rows.
            continue;
          }
        }

        sht.rowHeaders[r][c] = rowsData[r][c];
        rowHeaderLasts[c] = rowsData[r][c];
      } else if (c == 0) {
        sht.rowHeaders[r][c] = rowHeaderLasts[c];
      } else if (c == iC - 1) { // empty row data for the final column
        sht.rowHeaders[r][c] = string.Empty;
      } else if (Enumerable.Range(0,c).All(fn => !string.IsNullOrEmpty(sht.rowHeaders[r][fn]))) {
        sht.rowHeaders[r][c] = rowHeaderLasts[c];
      } else {
        sht.rowHeaders[r][c] = string.Empty;
      }
    }
  }

  // once done need to add to importHeaders values //
  for (var h = 0; h < iC; h++) {
    // The product cut feeds ImportedProducts instead of importHeaders.
    if (colCuts[h].dimensions == "Product") {

      // go through subdivied headers (sht.rowHeaders) and extract product ids //
      var ProductID = 0;
      
      // ProductID ends as the largest index among row-laid dimensions. Used as a 0-based start
      // row, it skips every header row up to the last one; for example, measures in row 1 and time
      // in row 3 give 3, so data starts at the fourth row.
      if (measureRowCol == 0 && measureIndex > ProductID) {
        ProductID = measureIndex;
      }
      if (outletRowCol == 0 && outletIndex > ProductID) {
        ProductID = outletIndex;
      }
      if (timeRowCol == 0 && timeIndex > ProductID) {
        ProductID = timeIndex;
      }
      if (timeRowCol == 0 && timeIndex2 > ProductID) {
        ProductID = timeIndex2;
      }

      // get unique matching product ids (r is always product cell index 0) //
      var rawIDs = new List<string>();
      
      if (IDDesc) {
        for (var r = ProductID;r < sht.rowProducts.Count;r++) {
          rawIDs.Add(sht.rowProducts[r]);
        }
      } else {
        for (var r = ProductID;r < sht.rowHeaders.Count;r++) {
          rawIDs.Add(sht.rowHeaders[r][h]);
        }
      }

      // Blanks are dropped and repeats removed, keeping first-seen order.
      rawIDs = rawIDs.Distinct().Where(fn => !string.IsNullOrEmpty(fn)).ToList();

      // The value is 0 when no description columns are listed, which selects the branch that names
      // each product after its own ID.
      var maxNameColIndex = productDescriptionIndices.Count == 0 ? 0 : productDescriptionIndices.Max();

      if (maxNameColIndex == 0) {
        // IDs already in ImportedProducts, for instance from an earlier sheet, are not added
        // again. ToList completes the lookup before any product is added.
        rawIDs.GroupJoin(ImportedProducts, outr => outr, innr => innr.ID, (outr,innr) => new {ID = outr, isNew = innr.Count() == 0}).Where(fn => fn.isNew).ToList().ForEach(id => {
          ImportedProducts.Add(new ImportProductObj {ID = id.ID, Name = id.ID});
        });
      } else {
        // This is an empty list typed to the anonymous {ID, Name} shape so either branch can
        // assign to it.
        var rawIDNameOnly = Enumerable.Range(0,0).Select(fn => new {ID = string.Empty, Name = string.Empty}).ToList();

        if (IDDesc) {
          // In id=desc mode both ID and Name are the joined description text.
          rawIDNameOnly = sht.Rows.Where(rw => rw.Count > maxNameColIndex - 1 && rw.Count > productIDIndex - 1).Where(rw => productDescriptionIndices.Any(indx => !string.IsNullOrEmpty(rw[indx - 1].ValueString))).Select(rw => string.Join(" ",productDescriptionIndices.Where(indx => !string.IsNullOrEmpty(rw[indx - 1].ValueString)).Select(indx => rw[indx - 1].ValueString))).Distinct().Select(s => new {ID = s, Name = s}).ToList();
        } else {
          // Rows with both an ID and at least one description are grouped by ID, and the first
          // row's description wins; two rows for ID 100 named "Cola" and "Cola Zero" give {100,
          // "Cola"}.
          rawIDNameOnly = sht.Rows.Where(rw => rw.Count > maxNameColIndex - 1 && rw.Count > productIDIndex - 1).Where(rw => !string.IsNullOrEmpty(rw[productIDIndex - 1].ValueString) && productDescriptionIndices.Any(indx => !string.IsNullOrEmpty(rw[indx - 1].ValueString))).Select(rw => new {ID = rw[productIDIndex - 1].ValueString, Name = string.Join(" ",productDescriptionIndices.Where(indx => !string.IsNullOrEmpty(rw[indx - 1].ValueString)).Select(indx => rw[indx - 1].ValueString))}).GroupBy(fn => fn.ID).Select(fn => new {ID = fn.Key, Name = fn.Count() == 0 ? string.Empty : fn.First().Name}).ToList();
        }

        // join the list of just ids, with new list that has both id and name //
        rawIDNameOnly = rawIDs.GroupJoin(rawIDNameOnly, id => id, idNm => idNm.ID, (id,idNm) => new {ID = id, Name = idNm.Count() == 0 ? string.Empty : idNm.First().Name}).ToList();
        
        // now to look up existing imported id's with custom product import name mod //
        rawIDNameOnly.GroupJoin(ImportedProducts, outr => outr.ID, innr => innr.ID, (outr,innr) => new {outr.ID, outr.Name, isNew = innr.Count() == 0}).Where(fn => fn.isNew).ToList().ForEach(fn => {
          // An ID with no qualifying description row gets an empty Name here, unlike the
          // no-description branch where Name repeats the ID.
          ImportedProducts.Add(new ImportProductObj {ID = fn.ID, Name = fn.Name});
        });

      }
      
    } else {
      // Each distinct non-empty value is added once per label, with one empty mapping slot per
      // label word, so "Measures Time" gets two slots.
      foreach (var d in sht.rowHeaders.Where(hdrs => hdrs.Count > h && !string.IsNullOrEmpty(hdrs[h])).Select(hdrs => hdrs[h]).Distinct().ToList()) {
        // add header to importHeaders if not already there //
        if (!importHeaders.Any(ih => ih.Item1 == colCuts[h].dimensions && ih.Item2 == d)) {
          importHeaders.Add((colCuts[h].dimensions,d,colCuts[h].dimensions.Split(" ").Select(fn => string.Empty).ToList()));
        }
      }
    }
  }

  } // if rowCount  > colCuts.max index
  } // check valid sht rows && colcuts
  
  // This pass runs even when the column-cut pass was skipped, and it needs the sheet to reach the
  // highest row-cut row.
  if (rowCuts.Count > 0) {
  if (sht.Rows.Count > rowCuts.Max(fn => fn.index) - 1) {

  // sort out label headings //
  var dataColumns = rowCuts.Select(rc => sht.Rows[rc.index - 1]).ToList();

  // dataColumns are the header rows themselves, one per row cut in index order, and columnHeaders
  // is sized to the longest of them.
  var colCount = dataColumns.Max(rr => rr.Count);

  sht.columnHeaders = Enumerable.Range(0,rowCuts.Count).Select(f1 => Enumerable.Range(0,colCount).Select(f2 => string.Empty).ToList()).ToList();

  var LastColValue = Enumerable.Range(0,rowCuts.Count).Select(fn => string.Empty).ToList();

  var iR2 = dataColumns.Count;

  // This repeats the fill logic transposed: a blank cell inherits the value to its left only when
  // every higher header row is filled in that column. The top row always inherits and the bottom
  // row never does. A top row of "2024", "", "2025" becomes 2024, 2024, 2025.
  for (var c = 0; c < colCount; c++) {
    for (var r = 0; r < iR2; r++) {
      if (dataColumns[r].Count > c && !string.IsNullOrEmpty(dataColumns[r][c].ValueString)) {
        if (r != 0) {
          if (Enumerable.Range(0,r).All(fn => !string.IsNullOrEmpty(sht.columnHeaders[fn][c]))== false) {
            // A value rejected here stays empty and is not remembered for later columns.
            continue;
          }
        }

        sht.columnHeaders[r][c] = dataColumns[r][c].ValueString;
        LastColValue[r] = dataColumns[r][c].ValueString;
      } else if (r == 0) {
        sht.columnHeaders[r][c] = LastColValue[r];
      } else if (r == iR2 - 1) { // empty column for last index
        sht.columnHeaders[r][c] = string.Empty;
      } else if (Enumerable.Range(0,r).All(fn => !string.IsNullOrEmpty(sht.columnHeaders[fn][c]))) {
        sht.columnHeaders[r][c] = LastColValue[r];
      } else {
        sht.columnHeaders[r][c] = string.Empty;
      }
    }
  }

  // merge the row header time 1 and 2 (if need be)
  if (timeRowCol == 0 && timeIndex2 > -1) {
    // The merge happens only when exactly two cuts are labelled plain "Time". Since rowCuts is
    // sorted, t1 is the upper row; "Jan" over "2024" becomes "Jan 2024". Columns where either part
    // is blank keep the upper text.
    if (rowCuts.Where(rc => rc.dimensions == "Time").Count() == 2) {
      var t1 = rowCuts.IndexOf(rowCuts.Where(rc => rc.dimensions == "Time").OrderBy(rc => rc.index).First());
      var t2 = rowCuts.IndexOf(rowCuts.Where(rc => rc.dimensions == "Time").OrderByDescending(rc => rc.index).First());

      for (var c = 0; c < Math.Min(sht.columnHeaders[t1].Count,sht.columnHeaders[t2].Count); c++) {
        if (!string.IsNullOrEmpty(sht.columnHeaders[t1][c]) && !string.IsNullOrEmpty(sht.columnHeaders[t2][c])) {
          sht.columnHeaders[t1][c] = $"{sht.columnHeaders[t1][c]} {sht.columnHeaders[t2][c]}";
        }
      }

      // After removal, columnHeaders has one row fewer than rowCuts.
      sht.columnHeaders.RemoveAt(t2);
    }
  }

  // move header text if need be //
  if (CustomCommands.Any(cc => !string.IsNullOrEmpty(cc.String1) && !string.IsNullOrEmpty(cc.String2) && !string.IsNullOrEmpty(cc.String3) && string.Equals(cc.String1,"Move Header Text",StringComparison.OrdinalIgnoreCase))) {

    // Only the first complete "Move Header Text" command is used. String2 reads "X to Y", each
    // part matched as a prefix of a row-cut label. Every occurrence of String3 is removed from the
    // source row and appended once to the target row in the same column; "Time to Measures" with "
    // YA" turns "2024 YA" over "Units" into "2024" over "Units YA".
    var moveHeaderText = CustomCommands.First(cc => !string.IsNullOrEmpty(cc.String1) && !string.IsNullOrEmpty(cc.String2) && !string.IsNullOrEmpty(cc.String3) && string.Equals(cc.String1,"Move Header Text",StringComparison.OrdinalIgnoreCase));

    var fromTo = moveHeaderText.String2.Split(" to ");

    if (fromTo.Length == 2 && moveHeaderText.String3.Length > 0) {
    if (fromTo.All(ft => rowCuts.Any(rc => rc.dimensions.StartsWith(ft)))) {
    // from and to are positions in index order, used directly as rows of columnHeaders.
    var orowCuts = rowCuts.OrderBy(rc => rc.index).ToList();

    var from = orowCuts.IndexOf(rowCuts.First(rc => rc.dimensions.StartsWith(fromTo[0])));
    var to = orowCuts.IndexOf(rowCuts.First(rc => rc.dimensions.StartsWith(fromTo[1])));

    for (var c = 0; c < colCount; c++) {
      if (sht.columnHeaders.Count > from && sht.columnHeaders.Count > to && sht.columnHeaders[from].Count > c && sht.columnHeaders[from][c] != null && sht.columnHeaders[from][c].Contains(moveHeaderText.String3)) {
        sht.columnHeaders[from][c] = sht.columnHeaders[from][c].Replace(moveHeaderText.String3,string.Empty);
        if (sht.columnHeaders[to].Count > c && sht.columnHeaders[to] != null) {
          sht.columnHeaders[to][c] += moveHeaderText.String3;
        }
      }
    }

    }
    }

  }

  // i walks the rows of columnHeaders in step with rowCuts.
  var i = 0;

  foreach(var rowCut in rowCuts) {

  // in case non list of ints for time (e.g. 202507) but contains 2 time row cuts //
  if (rowCut.dimensions == "Time") {
    // Only the upper Time cut contributes. Because continue also skips the increment, i stays
    // aligned with the row removed by the merge.
    if (rowCut.index != rowCuts.Where(rc => rc.dimensions == "Time").Min(rc => rc.index)) {
      continue;
    }
  }

  foreach(var d in sht.columnHeaders[i].Distinct().Where(fn => !string.IsNullOrEmpty(fn)).ToList()) {
    // add header to importHeaders if not already there //
    if (!importHeaders.Any(ih => ih.Item1 == rowCut.dimensions && ih.Item2 == d)) {
      importHeaders.Add((rowCut.dimensions,d,rowCut.dimensions.Split(" ").Select(fn => string.Empty).ToList()));
    }
  }

  i++;
  }

  } // if sht.Rows.Count > rowCuts.Max ends
  } // if rowCuts.Count > 0 ends
  }

// These run once, after every sheet has contributed headers.
TimeGroup();
OutletGroup();

// Each header is looked up in savedMatches by "label|value". A hit replaces its slot list with the
// first saved list; otherwise the built slots remain.
importHeaders = importHeaders.GroupJoin(savedMatches, ih => ih.Item1 + "|" + ih.Item2, sm => sm.Item1 + "|" + sm.Item2, (ih,sm) => (ih.Item1,ih.Item2,sm.Count() == 0 ? ih.Item3 : sm.First().Item3)).ToList();

// Item3 is a List, so changes made through the foreach tuple copy land in importHeaders. A header
// failing GoodMatch is reset to exactly one empty slot per label word, unless it is an Outlets
// header with at least one slot, which is left as is.
foreach(var ih in importHeaders) {
  if (!GoodMatch(ih.Item1, ih.Item3)) {
    if (!(ih.Item1 == "Outlets" && ih.Item3.Count >= 1)) {
      var dimcount = ih.Item1.Split(" ").Length;

      for (var c = 0; c < dimcount; c++) {
        if (ih.Item3.Count > c) {
          ih.Item3[c] = string.Empty;
        } else {
          ih.Item3.Add(string.Empty);
        }
      }

      while (ih.Item3.Count > dimcount) {
        ih.Item3.RemoveAt(ih.Item3.Count - 1);
      }
    }
  }
}

#region finalize importHeaders (final mapping options)

// Time Match commands act only while some Time header is still unmapped.
if (CustomCommands.Any(cc => !string.IsNullOrEmpty(cc.String1) && cc.String1.StartsWith("Time Match",StringComparison.OrdinalIgnoreCase))) {
  if (importHeaders.Where(ih => ih.Item1 == "Time").Count() > importHeaders.Where(ih => ih.Item1 == "Time" && ih.Item3.Any(sp => !string.IsNullOrEmpty(sp))).Count()) {
    if (importHeaders.Where(ih => ih.Item1 == "Time" && ih.Item3.Any(sp => !string.IsNullOrEmpty(sp))).Count() < 4) { // limit to 4 columns as sales scan and sales have 4 date cols
    // Each unmapped Time header is paired with a working object. String1 is the original text used
    // for matching, String2 is the text after replacements and deletions, and String3 is the code
    // being built: a digit 1 or 2 plus a letter L or P, such as "1L".
    var tms = importHeaders.Where(ih => ih.Item1 == "Time" && ih.Item3.All(sp => string.IsNullOrEmpty(sp))).Select(ih => new Tuple<(string Item1,string Item2,List<string> Item3),StringStringStringObj>(ih,new StringStringStringObj(ih.Item2,ih.Item2,string.Empty))).ToList();

    foreach(var timeMatchCommand in CustomCommands.Where(cc => !string.IsNullOrEmpty(cc.String1) && cc.String1.StartsWith("Time Match",StringComparison.OrdinalIgnoreCase))) {
      // "Time Match Replace" rewrites String2 wherever the original contains it. Other Time Match
      // commands use String2 as the action and String3 as the text searched for in the original.
      if (string.Equals(timeMatchCommand.String1,"Time Match Replace",StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(timeMatchCommand.String2) && !string.IsNullOrEmpty(timeMatchCommand.String3)) {

        foreach(var tm in tms.Where(fn => fn.Item2.String1.Contains(timeMatchCommand.String2))) {
          tm.Item2.String2 = tm.Item2.String2.Replace(timeMatchCommand.String2,timeMatchCommand.String3);
        }

        continue;

      } else if (!string.IsNullOrEmpty(timeMatchCommand.String2) && !string.IsNullOrEmpty(timeMatchCommand.String3)) {

        switch (timeMatchCommand.String2) {
          // Delete edits only the working text, so later commands still match against the
          // original.
          case "Delete":
          case "delete":
          case "del":
          case "Del":
          foreach (var tm in tms.Where(fn => fn.Item2.String1.Contains(timeMatchCommand.String3))) {
            tm.Item2.String2 = tm.Item2.String2.Replace(timeMatchCommand.String3,string.Empty);
          }
          break;
          // This sets the digit half and keeps any letter: "" gives "1", "P" gives "1P", "2L"
          // gives "1L", and a lone "2" becomes "1".
          case "1":
          case "Time 1":
          case "Time1":
          case "time 1":
          case "time1":
          foreach (var tm in tms.Where(fn => fn.Item2.String1.Contains(timeMatchCommand.String3))) {
            if (tm.Item2.String3.Length == 0) {
              tm.Item2.String3 = "1";
            } else if (tm.Item2.String3 == "L" || tm.Item2.String3 == "P") {
              tm.Item2.String3 = "1" + tm.Item2.String3;
            } else {
              if (tm.Item2.String3.Length == 1) {
                tm.Item2.String3 = "1";
              } else {
                tm.Item2.String3 = "1" + tm.Item2.String3.Substring(1,1);
              }
            }
          }
          break;
          // This works the same way as Time 1, using the digit 2.
          case "2":
          case "Time 2":
          case "Time2":
          case "time 2":
          case "time2":
          foreach (var tm in tms.Where(fn => fn.Item2.String1.Contains(timeMatchCommand.String3))) {
            if (tm.Item2.String3.Length == 0) {
              tm.Item2.String3 = "2";
            } else if (tm.Item2.String3 == "L" || tm.Item2.String3 == "P") {
              tm.Item2.String3 = "2" + tm.Item2.String3;
            } else {
              if (tm.Item2.String3.Length == 1) {
                tm.Item2.String3 = "2";
              } else {
                tm.Item2.String3 = "2" + tm.Item2.String3.Substring(1,1);
              }
            }
          }
          break;
          // This sets the letter half and keeps any digit: "" gives "L", "1" gives "1L", "2P"
          // gives "2L", and a lone "P" becomes "L".
          case "Latest":
          case "latest":
          case "TY":
          case "ty":
          case "Lat":
          case "lat":
          foreach (var tm in tms.Where(fn => fn.Item2.String1.Contains(timeMatchCommand.String3))) {
            if (tm.Item2.String3.Length == 0) {
              tm.Item2.String3 = "L";
            } else if (tm.Item2.String3 == "1" || tm.Item2.String3 == "2") {
              tm.Item2.String3 += "L";
            } else {
              if (tm.Item2.String3.Length == 1) {
                tm.Item2.String3 = "L";
              } else {
                tm.Item2.String3 = $"{tm.Item2.String3.Substring(0,1)}L";
              }
            }
          }
          break;
          // This works the same way as Latest, using the letter P.
          case "Previous":
          case "previous":
          case "YA":
          case "ya":
          case "LY":
          case "ly":
          case "prev":
          foreach (var tm in tms.Where(fn => fn.Item2.String1.Contains(timeMatchCommand.String3))) {
            if (tm.Item2.String3.Length == 0) {
              tm.Item2.String3 = "P";
            } else if (tm.Item2.String3 == "1" || tm.Item2.String3 == "2") {
              tm.Item2.String3 += "P";
            } else {
              if (tm.Item2.String3.Length == 1) {
                tm.Item2.String3 = "P";
              } else {
                tm.Item2.String3 = $"{tm.Item2.String3.Substring(0,1)}P";
              }
            }
          }
          break;

        }
      }
    }

    var toMods = tms.Where(fn => !string.IsNullOrEmpty(fn.Item2.String3)).ToList();

    // When both complete and partial codes exist, each complete code fills in the complements.
    // With "1L" complete, a lone "1" becomes "1P" and a lone "L" becomes "2L", but only when that
    // partial is unique and the resulting code is not already complete.
    if (toMods.Any(am => am.Item2.String3.Length == 2)) {
      if (toMods.Any(am => am.Item2.String3.Length == 1)) {

        var td = toMods.Where(am => am.Item2.String3.Length == 2).ToList();
        var oMods = toMods.Where(am => am.Item2.String3.Length == 1).ToList();

        foreach (var t in td) {
          var tMod = t.Item2.String3.Substring(0,1);
          var yMod = t.Item2.String3.Substring(1,1);

          var alt_t = tMod == "1" ? "2" : "1";
          var alt_y = yMod == "L" ? "P" : "L";

          if (oMods.Where(hm => hm.Item2.String3 == tMod).Count() == 1 &&
          td.All(fm => fm.Item2.String3 != $"{tMod}{alt_y}")) {
            oMods.First(hm => hm.Item2.String3 == tMod).Item2.String3 = $"{tMod}{alt_y}";
          }
          if (oMods.Where(hm => hm.Item2.String3 == yMod).Count() == 1 &&
          td.All(fm => fm.Item2.String3 != $"{alt_t}{yMod}")) {
          oMods.First(hm => hm.Item2.String3 == yMod).Item2.String3 = $"{alt_t}{yMod}";
          }
        }
      }
    }

    // This runs only when no Time header has any mapping yet. Working texts that parse as dates
    // with the current culture are rewritten as "<yyyyMMdd>".
    if (importHeaders.Where(ih => ih.Item1 == "Time").All(ih => ih.Item3.All(sp => string.IsNullOrEmpty(sp)))) {
      if (tms.Any(tm => tm.Item2.String3.Length == 1)) {

        foreach (var tm in tms) {
          if (DateTime.TryParse(tm.Item2.String2,out DateTime dte)) {
            tm.Item2.String2 = $"<{dte.Year.ToString("D4")}{dte.Month.ToString("D2")}{dte.Day.ToString("D2")}>";
          }
        }

        var dteds = tms.Where(tm => tm.Item2.String2.StartsWith("<") && tm.Item2.String2.EndsWith(">") && tm.Item2.String2.Length > 2).ToList();

        if (dteds.Count > 1) {
          // With exactly two distinct all-digit dates, the fixed-width form sorts chronologically.
          // Bare "1"/"2" codes on the earlier date gain P and those on the later date gain L; "1"
          // on "<20240101>" becomes "1P" and "2" on "<20250101>" becomes "2L".
          if (dteds.GroupBy(g => g.Item2.String2).Count() == 2) {

            var grps = dteds.GroupBy(g => g.Item2.String2).Select(g => new { k = g.Key, itms = g.ToList() }).OrderBy(fn => fn.k).ToList();

            if (grps.Count == 2) {
              if (grps.All(g => g.k.Length > 2 && g.k.Substring(1,g.k.Length - 2).All(c => char.IsAsciiDigit(c)))) {
                foreach (var tme in grps[0].itms) {
                  if (tme.Item2.String3 == "1" || tme.Item2.String3 == "2") {
                    tme.Item2.String3 += "P";
                  }
                }
                foreach (var tme in grps[1].itms) {
                  if (tme.Item2.String3 == "1" || tme.Item2.String3 == "2") {
                    tme.Item2.String3 += "L";
                  }
                }
              }
            }

          }
        }
      }
    }
    
    // Only complete codes are written, into the first slot, and only when no Time header already
    // holds that code. A code therefore goes to the first header in tms order that gets it.
    // tm.Item1.Item3 is the list held in importHeaders, so the header itself changes.
    foreach(var tm in tms) {
      if (tm.Item2.String3.Length == 2) {
        if (tm.Item2.String3.StartsWith("1") || tm.Item2.String3.StartsWith("2")) {
          if (tm.Item2.String3.EndsWith("L") || tm.Item2.String3.EndsWith("P")) {
            if (!importHeaders.Any(ih => ih.Item1 == "Time" && ih.Item3.Any(sp => sp == tm.Item2.String3))) {

              if (tm.Item1.Item3.Count == 0) {
                tm.Item1.Item3.Add(tm.Item2.String3);
              } else {
                tm.Item1.Item3[0] = tm.Item2.String3;
              }

            }
          }
        }
      }
    }
    
  }
  }
}
#endregion

// user either just wants to automate or some amount of prompt //
var stackFrames = new StackTrace().GetFrames().Select(frm => frm.GetMethod()).Where(mthd => mthd != null).Select(mthd => mthd.Name).ToList();

// stackFrames holds the method names on the current call stack and is checked below to suppress
// the prompt during CreateSalesDataImportTemplate. Automation and the prompt run only while no
// SalesDataInterface window is open.
if (Application.Current.Windows.OfType<SalesDataInterface>().Count() == 0) {
  if (automationParameters != null) {
    // An "outlet»mapping" parameter fills the first slot of the unmapped Outlets header whose
    // value equals the left part. Entries without exactly one » are ignored.
    foreach (var outletOutlet in automationParameters) {
      if (outletOutlet.Contains("»")) {
        var str1 = outletOutlet.Split("»");
        if (str1.Length == 2) {
          if (importHeaders.Any(ih => ih.Item1 == "Outlets" && ih.Item2 == str1[0] && ih.Item3.All(s => string.IsNullOrEmpty(s)))) {
            var oh = importHeaders.First(ih => ih.Item1 == "Outlets" && ih.Item2 == str1[0] && ih.Item3.All(s => string.IsNullOrEmpty(s)));

            if (oh.Item3.Count > 0) {
              oh.Item3[0] = str1[1];
            } else {
              oh.Item3.Add(str1[1]);
            }
          }
        }
      }
    }
  }

if (Application.Current.Windows.OfType<SalesDataInterface>().Count() == 0) {
if (importHeaders.Any(ih => ih.Item1.Contains("Measures") && ih.Item3.Count > 0 && !ih.Item3.All(s => string.IsNullOrEmpty(s)))) {
  if (importHeaders.Any(ih => ih.Item1.Contains("Time") && ih.Item3.Count > 0 && !ih.Item3.All(s => string.IsNullOrEmpty(s)))) {
    // The prompt appears when some measure and some time header have a mapping but an outlet lacks
    // one. Contains lets combined labels such as "Measures Time" count. ShowDialog blocks until
    // the prompt is closed.
    if (importHeaders.Any(ih => ih.Item1 == "Outlets" && ih.Item3.All(s => string.IsNullOrEmpty(s))) && !stackFrames.Contains("CreateSalesDataImportTemplate")) {
      var fma = new SalesDataOutletPrompt(this);
      fma.ShowDialog();
    }
  }
}
}
}

// "All" maps each Outlets header that has no slot, or a single empty slot, to its own value, and
// leaves other headers alone. String2 is matched case-sensitively.
foreach (var icomm in CustomCommands.Where(cc => !string.IsNullOrEmpty(cc.String1) && !string.IsNullOrEmpty(cc.String2) && string.Equals(cc.String1,"outlet match",StringComparison.OrdinalIgnoreCase))) {

  switch (icomm.String2) {
    case "All":
      foreach(var oImp in importHeaders.Where(ih => ih.Item1 == "Outlets")) {
        if (oImp.Item3.Count == 0) {
          oImp.Item3.Add(oImp.Item2);
        } else {
          if (oImp.Item3.Count == 1) {
            if (oImp.Item3.All(s => string.IsNullOrEmpty(s))) {
              oImp.Item3[0] = oImp.Item2;
            }
          }
        }
      }
    break;
    // "All Except" does the same but skips the names in String3, which are space-separated with
    // "<sp>" standing for a space inside a name; "East<sp>Coast West" excludes "East Coast" and
    // "West".
    case "All Except":

      if (!string.IsNullOrEmpty(icomm.String3)) {
        var notImported = icomm.String3.Split(" ").Where(s => !string.IsNullOrEmpty(s)).Select(s => s.Replace("<sp>"," ")).ToList();
        foreach (var oImp in importHeaders.Where(ih => ih.Item1 == "Outlets" && !notImported.Contains(ih.Item2))) {
          if (oImp.Item3.Count == 0) {
            oImp.Item3.Add(oImp.Item2);
          } else {
            if (oImp.Item3.Count == 1) {
              if (oImp.Item3.All(s => string.IsNullOrEmpty(s))) {
                oImp.Item3[0] = oImp.Item2;
              }
            }
          }
        }
      }
      
    break;
  }

}

// Each "add column" command adds a calculated header under the row-cut label String2, plus columns
// for it in the imported sheets. It needs at least one row-laid dimension, a selected document,
// and a cut whose label equals String2 exactly.
foreach(var addColumn in CustomCommands.Where(cc => !string.IsNullOrEmpty(cc.String1) && !string.IsNullOrEmpty(cc.String2) && !string.IsNullOrEmpty(cc.String3) && string.Equals(cc.String1,"add column",StringComparison.OrdinalIgnoreCase))) {
  // first ensure not doing this for a product column, product columns are not straightforwards or in order //

  var addDims = new List<string>();

  if (measureRowCol == 0) {
    addDims.Add("Measures");
  }
  if (outletRowCol == 0) {
    addDims.Add("Outlets");
  }
  if (timeRowCol == 0) {
    addDims.Add("Time");
  }

  if (addDims.Count > 0) {

  if (MainWindow.SharedApp.SelectedDocument != null && rowCuts.Any(rc => rc.dimensions == addColumn.String2)) {

  // icolog is the target cut's position in rowCuts, and zl lists the positions of all other cuts.
  var icolog = rowCuts.IndexOf(rowCuts.First(rc => rc.dimensions == addColumn.String2));

  var zl = new List<int>();

  for (var i = 0;i < rowCuts.Count;i++) {
    if (i != icolog) {
      zl.Add(i);
    }
  }

  foreach (var mlt in addDims.ToList()) {
    if (addColumn.String2.Contains(mlt)) {
      addDims.Remove(mlt);
    }
  }

  // The slots are built from String3's words: a word equal to a measure code of the selected
  // document comes first, the remaining words joined next, and a time code such as "1L" last. "SAL
  // growth 1L", with SAL a measure code, gives ["SAL", "growth", "1L"].
  var nhs = addColumn.String3.Split(" ").ToList();

  var hst = new List<string>();

  // try assume any mods, product measure are dealt with, last one optionally dealt with in L/P or only in combo //
  var prod = nhs.FirstOrDefault(s => MainWindow.SharedApp.SelectedDocument.Measures.Any(msr => msr.Code == s));

  if (prod != null) {
    hst.Add(prod);
    nhs.Remove(prod);
  }

  var timem = nhs.FirstOrDefault(s => s.Length == 2 && (s.Substring(0,1) == "1" || s.Substring(0,1) == "2") && (s.Substring(1) == "P" || s.Substring(1) == "L"));

  if (timem == null) {
    // if doesn't have mod on last part just add the string value, otherwise whats left, leave intact //
    if (nhs.Count > 0) {
      hst.Add(string.Join(" ",nhs));
    }
  } else {
    nhs.Remove(timem);

    // if doesn't have mod on last part just add the string value, otherwise whats left, leave intact //
    if (nhs.Count > 0) {
      hst.Add(string.Join(" ",nhs));
    }
    hst.Add(timem);
  }
  
  // The header value is the SpannerLanguage.Calculate text followed by String3.
  importHeaders.Add((addColumn.String2,$"{SpannerLanguage.Calculate} {addColumn.String3}",hst));

  foreach (var cImport in dataSheets.Where(ds => ds.Import)) {
    // Sheets without column headers, or with too few header rows for the needed positions, are
    // skipped.
    if (cImport.columnHeaders == null || cImport.columnHeaders.Count <= icolog || (zl.Count == 1 && cImport.columnHeaders.Count <= zl[0])) {
      continue;
    }
    // With one row cut, a column is appended to that row. With two, the rows are padded to equal
    // length and one column is added per distinct value of the other row; time headers "2024" and
    // "2025" yield two new columns. With three or more cuts, nothing is added.
    if (zl.Count == 0) {
      cImport.columnHeaders[icolog].Add($"{SpannerLanguage.Calculate} {addColumn.String3}");
    } else if (zl.Count == 1) {
      var exClCo = cImport.columnHeaders[zl[0]].Distinct().ToList();

      var maxColCount = cImport.columnHeaders.Max(ch => ch.Count);

      foreach(var l in cImport.columnHeaders) {
        while (l.Count < maxColCount) {
          l.Add(string.Empty);
        }
      }

      foreach (var c in exClCo) {
        cImport.columnHeaders[zl[0]].Add(c);
        cImport.columnHeaders[icolog].Add($"{SpannerLanguage.Calculate} {addColumn.String3}");
      }
    }
  }
  }
  }
}
}
}
}

}
