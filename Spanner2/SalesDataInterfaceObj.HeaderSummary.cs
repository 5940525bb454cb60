/*
 * Builds each imported product's sales vector and classification texts from the sheets marked for
 * import, and maps dimension codes and header positions for import matching.
 * MakeHeaderIndicesSummary first turns the configured classification columns into column targets.
 * It then collects the measure, outlet and time indices carried by each sheet's row and column
 * index lists and squeezes them into dense positions. Next it walks every cell, sending numeric
 * cells to a flattened Sales array and text cells in classification columns to importProperties.
 * WhatDimensions and MatchIndex read the same measure/outlet/time settings, and MatchIndex also
 * grows the shared addedOutlets list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace Spanner2 {
    public partial class SalesDataInterfaceObj:INotifyPropertyChanged {

    #region  Spanner 3

        /// <summary>
        /// Needs a selected document and fills each ImportedProducts entry; when no sheet is
        /// flagged Import nothing is cleared or rebuilt.
        /// </summary>
        public void MakeHeaderIndicesSummary() {
            var ddObj = MainWindow.SharedApp.SelectedDocument;
            var classificationIndexColumnIndex = new List<Tuple<int, int>>();
            // String1 names a classification heading and String2 a spreadsheet column of one to
            // three letters. Each is stored as (heading position, zero-based column), with -2
            // standing for "UPC" and -3 for "matches" in place of a heading position. Entries that
            // fit none of the three cases are dropped.
            foreach (var cc in ClassificationColumns) {
                if (!string.IsNullOrEmpty(cc.String1) && ddObj.ClassificationHeadings.Contains(cc.String1) && !string.IsNullOrEmpty(cc.String2) && cc.String2.ToUpper().All(fn => fn >= 'A' && fn <= 'Z') && cc.String2.Length < 4) {
                    classificationIndexColumnIndex.Add(new Tuple<int, int>(ddObj.ClassificationHeadings.IndexOf(cc.String1), ExcelFunctions.ColNo(cc.String2) - 1));
                } else if (!string.IsNullOrEmpty(cc.String1) && cc.String1 == "UPC") {
                    classificationIndexColumnIndex.Add(new Tuple<int, int>(-2, ExcelFunctions.ColNo(cc.String2)-1));
                }else if(!string.IsNullOrEmpty(cc.String1) && string.Equals(cc.String1,"matches",StringComparison.OrdinalIgnoreCase)) {
                    classificationIndexColumnIndex.Add(new Tuple<int, int>(-3, ExcelFunctions.ColNo(cc.String2) - 1));
                }

            }

            if (dataSheets.Where(fn => fn.Import).Count() > 0) {
                var importSheets = dataSheets.Where(fn => fn.Import).ToList();
                // A setting of 0 or 2 reads the measure index from column index lists, any other
                // value from row index lists; slot 0 of each list is the measure, slot 1 the
                // outlet, slot 2 the time, and negative entries are left out.
                if (measureRowCol == 0 || measureRowCol == 2) {
                    importMeasuresIndices = importSheets.SelectMany(ds => ds.columnIndices).Where(fn => fn != null && fn.Count > 0 && fn[0] >= 0).Select(ci => ci[0]).Distinct().Select(fn => fn).OrderBy(fn => fn).ToList();
                }else {
                    importMeasuresIndices = importSheets.SelectMany(ds => ds.rowIndices).Where(fn => fn != null && fn.Count > 0 && fn[0] >= 0).Select(ri => ri[0]).Distinct().Select(fn => fn).OrderBy(fn => fn).ToList();
                }

                // Maps each raw measure index to its rank among the sorted distinct indices, with
                // absent indices mapped to 0. For raw indices {1, 4} the list is [0,0,0,0,1].
                var importMeasures = new List<int>();
                var impMesMax = importMeasuresIndices.Count > 0 ? importMeasuresIndices.Max() : 0;
                var indxMes = 0;
                for (int i = 0; i <= impMesMax; i++) {
                    if (importMeasuresIndices.Contains(i)) {
                        importMeasures.Add(indxMes++);
                    } else {
                        importMeasures.Add(0);
                    }
                }
                // The same collection and dense remapping as for measures, using slot 1 of the
                // index lists.
                if (outletRowCol == 0 || outletRowCol == 2) {
                    importOutletsIndices = importSheets.SelectMany(ds => ds.columnIndices).Where(fn => fn != null && fn.Count > 1 && fn[1] >= 0).Select(ci => ci[1]).Distinct().Select(fn => fn).OrderBy(fn => fn).ToList();
                }else {
                    importOutletsIndices = importSheets.SelectMany(ds => ds.rowIndices).Where(fn => fn != null && fn.Count > 1 && fn[1] >= 0).Select(ri => ri[1]).Distinct().Select(fn => fn).OrderBy(fn => fn).ToList();
                }
                var importOutlets = new List<int>();
                var impOutMax = importOutletsIndices.Count > 0 ? importOutletsIndices.Max() : 0;
                var indxOut = 0;
                for (int i = 0; i <= impOutMax; i++) {
                    if (importOutletsIndices.Contains(i)) {
                        importOutlets.Add(indxOut++);
                    } else {
                        importOutlets.Add(0);
                    }
                }
                // The same again for time, using slot 2.
                if (timeRowCol == 0 || timeRowCol == 2) {
                    importTimeIndices = importSheets.SelectMany(ds => ds.columnIndices).Where(fn => fn != null && fn.Count > 2 && fn[2] >= 0).Select(ci => ci[2]).Distinct().Select(fn => fn).OrderBy(fn => fn).ToList();
                }else {
                    importTimeIndices = importSheets.SelectMany(ds => ds.rowIndices).Where(fn => fn != null && fn.Count > 2 && fn[2] >= 0).Select(ri => ri[2]).Distinct().Select(fn => fn).OrderBy(fn => fn).ToList();
                }
                var importTime = new List<int>();
                var impTimeMax = importTimeIndices.Count > 0 ? importTimeIndices.Max() : 0;
                var indTime = 0;
                for (int i = 0; i <= impTimeMax; i++) {
                    if (importTimeIndices.Contains(i)) {
                        importTime.Add(indTime++);
                    } else {
                        importTime.Add(0);
                    }
                }

                importedMeasureCount = importMeasuresIndices.Count;
                importedOutletCount = importOutletsIndices.Count;
                importedTimeCount = importTimeIndices.Count;
                // The product of the three distinct counts is the length of each flattened Sales
                // array, with the measure axis varying slowest and time fastest.
                var importSalesLength = importedMeasureCount * importedOutletCount * importedTimeCount;
                ImportedProducts.ForEach(fn => {
                    // Sales is rebuilt at full measure×outlet×time length, zero-filled, so cells
                    // with no imported value read as 0 rather than being absent; the operations and
                    // classification texts are gathered afresh below.
                    fn.Sales.Clear();
                    fn.importOperations.Clear();
                    fn.importProperties.Clear();
                    fn.Sales.AddRange(Enumerable.Range(0, importSalesLength).Select(a => 0.0));
                });

                // apply classification
                var maxcols = importSheets.Count > 0 ? importSheets.Max(rs => rs.Rows.Count > 0 ? rs.Rows.Max(rw => rw == null ? 0 : rw.Count) : 0) : 0;

                // For each column position up to the widest row of any import sheet, gives the
                // first classification target set for that column, or -1 when none is set. Every
                // cell column visited below is therefore in range.
                var headerColMatchesProductClassification = Enumerable.Range(0, maxcols).Select(f1 => classificationIndexColumnIndex.Any(f2 => f2.Item2 == f1) ?
                                    classificationIndexColumnIndex.First(f2 => f2.Item2 == f1).Item1 : -1).ToList();

                var insertedClassificationValues = new List<(string p, int indx, int outIndx, int timeIndx, double d)>();
                var propertyValues = new List<Tuple<string, int, string>>();

                foreach (var dataSheet in importSheets) {
                    // Columns whose headers are still blank at some header level are treated as
                    // label columns. The first level at which every column header is filled
                    // becomes the count of leading columns kept out of numeric parsing; it stays 0
                    // when no level qualifies.
                    var prodCount = Math.Min(dataSheet.rowProducts.Count, dataSheet.rowIndices.Count);

                    var headerRowCount = dataSheet.columnHeaders.Count > 0 ? dataSheet.columnHeaders.Min(fn => fn.Count) : 0;
                    var nonNumericColumns = 0;
                    for (int m = 0; m < headerRowCount; m++) {
                        // if none are blank
                        if (dataSheet.columnHeaders.All(fn => !string.IsNullOrEmpty(fn[m]))) {
                            nonNumericColumns = m;
                            break;
                        }
                    }

                    for (int r = 0; r < prodCount; r++) {
                        var prod = dataSheet.rowProducts[r];

                        var countCols = dataSheet.Rows[r].Count;

                        for (int c = 0; c < countCols; c++) {

                            // Each dimension comes from the larger of the row's and the column's
                            // entry, so where one axis holds -1 the other supplies the index. If
                            // either list is too short, the result is -1 and the cell cannot be
                            // numeric.
                            var mi = dataSheet.rowIndices.Count > r && dataSheet.rowIndices[r].Count > 0 && dataSheet.columnIndices.Count > c && dataSheet.columnIndices[c].Count > 0 ? Math.Max(dataSheet.rowIndices[r][0], dataSheet.columnIndices[c][0]) : -1;
                            var oi = dataSheet.rowIndices.Count > r && dataSheet.rowIndices[r].Count > 1 && dataSheet.columnIndices.Count > c && dataSheet.columnIndices[c].Count > 1 ? Math.Max(dataSheet.rowIndices[r][1], dataSheet.columnIndices[c][1]) : -1;
                            var ti = dataSheet.rowIndices.Count > r && dataSheet.rowIndices[r].Count > 2 && dataSheet.columnIndices.Count > c && dataSheet.columnIndices[c].Count > 2 ? Math.Max(dataSheet.rowIndices[r][2], dataSheet.columnIndices[c][2]) : -1;

                            // A cell with all three dimensions is consumed here even when it fails
                            // to parse as an invariant-culture number. Such cells are therefore
                            // never read as classification text.
                            if (c >= nonNumericColumns && mi >= 0 && oi >= 0 && ti >= 0 && !string.IsNullOrEmpty(dataSheet.Rows[r][c].ValueString)) {
                                if (double.TryParse(dataSheet.Rows[r][c].ValueString, NumberStyles.Any, CultureInfo.InvariantCulture, out var impd)) {
                                    insertedClassificationValues.Add((prod, mi, oi, ti, impd));
                                }
                                continue;
                            }
                            
                            // Cells without a full measure/outlet/time position land here when
                            // their column has a classification target, and their raw text is
                            // kept.
                            if( headerColMatchesProductClassification[c] != -1  && !string.IsNullOrEmpty(dataSheet.Rows[r][c].ValueString)) {
                                propertyValues.Add(new Tuple<string, int, string> (prod, headerColMatchesProductClassification[c], dataSheet.Rows[r][c].ValueString));
                                continue;
                            }
                        }
                    }
                }

                // Matches products to parsed values by ID against the row's product key; the group
                // join gives products without values an empty list.
                var importedDataToProduct = from outr in ImportedProducts
                                            join innr in insertedClassificationValues on outr.ID equals innr.p into innrpod
                                            select new { impotedProduct = outr, protocol = innrpod.ToList() };

                foreach (var pto in importedDataToProduct.ToList()) {
                    foreach (var ptcol in pto.protocol) {
                        // importOperations keeps the raw indices, while Sales uses the dense
                        // positions. With 3 outlets and 4 periods, dense measure 1, outlet 2 and
                        // time 0 land at 1*12 + 2*4 + 0 = 20. A repeated cell overwrites the
                        // earlier value in Sales but is listed twice in importOperations.
                        pto.impotedProduct.importOperations.Add((ptcol.indx, ptcol.outIndx, ptcol.timeIndx, ptcol.d));
                        pto.impotedProduct.Sales[importMeasures[ptcol.indx] * importedOutletCount * importedTimeCount + importOutlets[ptcol.outIndx] * importedTimeCount + importTime[ptcol.timeIndx]] = ptcol.d;
                    }
                }
                // Only products with at least one classification text are kept. Each text is
                // stored with its heading position, -2 or -3.
                var importedMetaData = (from prd in ImportedProducts
                                        join prp in propertyValues on prd.ID equals prp.Item1 into pipJoin
                                        select new { product = prd, props = pipJoin.ToList() }).Where(fn=> fn.props.Count > 0);

                importedMetaData.ToList().ForEach(fn => {
                    fn.props.ForEach(pop=>fn.product.importProperties.Add((pop.Item2, pop.Item3)));
                });
            }
        }

        #region Matching import instructions
        /// <summary>
        /// Returns the names of the dimensions sharing the indx-th distinct header position on the
        /// chosen side, joined by spaces, or an empty string when there are fewer positions. indx
        /// counts ranks, not position values: measure and outlet at 0 and time at 1 on the column
        /// side give "Measures Outlets" for indx 0 and "Time" for indx 1. A setting of 2 appears on
        /// neither side.
        /// </summary>
        private string WhatDimensions(int indx, bool isColumnHeaders) {
            var headings = new List<(string, int)>();
            if (isColumnHeaders) {
                if (measureRowCol == 0) { headings.Add(("Measures", measureIndex)); }
                if (outletRowCol == 0) { headings.Add(("Outlets", outletIndex)); }
                if (timeRowCol == 0) { headings.Add(("Time", timeIndex)); }
            }else {
                if (measureRowCol == 1) { headings.Add(("Measures", measureIndex)); }
                if (outletRowCol == 1) { headings.Add(("Outlets", outletIndex)); }
                if (timeRowCol == 1) { headings.Add(("Time", timeIndex)); }
                headings.Add(("ProductID", productIDIndex));
            }
            var combinedDimensions = headings.GroupBy(fn => fn.Item2).Select(f1 => new { iindx = f1.Key, dimensions = string.Join(" ", f1.Select(f2 => f2.Item1)) }).OrderBy(fn => fn.iindx).ToList();
            if (combinedDimensions.Count > indx) { return combinedDimensions[indx].dimensions; }
            return string.Empty;
        }

        /// <summary>
        /// Translates a code into an index for the named dimension, returning -1 for an empty code,
        /// no selected document, an unknown dimension or no match.
        /// </summary>
        private int MatchIndex(string dimension, string code) {
            if (string.IsNullOrEmpty(code)) { return -1; }

            if (MainWindow.SharedApp.SelectedDocument == null) {
                return -1;
            }
            var ddObj = MainWindow.SharedApp.SelectedDocument;

            switch (dimension) {
                default:
                    return -1;
                case "Measures":
                    if (ddObj.Measures.Any(fn => fn.Code == code)) {
                        // Returns the measure's own index field, not its position in the list.
                        return ddObj.Measures.First(fn => fn.Code == code).index;
                    }
                    break;
                case "Outlets":
                    // "ignore" in any letter case excludes the outlet.
                    if (code.ToLower() == "ignore") {
                        return -1;
                    }
                    if (ddObj.Outlets.Any(fn => string.Equals(fn, code, StringComparison.CurrentCultureIgnoreCase))) {
                        var dfi = ddObj.Outlets.First(fn => string.Equals(fn, code, StringComparison.CurrentCultureIgnoreCase));
                        return ddObj.Outlets.IndexOf(dfi);
                    } else {
                        // Unknown outlets get indices after the document's outlets. With 5
                        // outlets, the first new code gets 5 and keeps it on later calls. This
                        // lookup is case-sensitive, unlike the one against existing outlets.
                        if (!addedOutlets.Contains(code)) {
                            addedOutlets.Add(code);
                        }
                        return ddObj.Outlets.Count + addedOutlets.IndexOf(code);
                    }

                case "Time":
                    // Only these four exact codes map to time indices 0 to 3; anything else falls
                    // through to -1.
                    if (code == "1P") {
                        return 0;
                    }
                    if (code == "1L") {
                        return 1;
                    }
                    if (code == "2P") {
                        return 2;
                    }
                    if (code == "2L") {
                        return 3;
                    }
                    break;
            }
            return -1;
        }

        #endregion Matching import instructions

    #endregion Spanner 3
    }
}
