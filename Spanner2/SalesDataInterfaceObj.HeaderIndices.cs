using System.ComponentModel;
using System.Windows.Controls;
using System.Data;


namespace Spanner2
{
    public partial class SalesDataInterfaceObj : INotifyPropertyChanged
    {

        //  this is where external sales data is pasted to the main program. It needs an interface to match productIDs and measure names and find data quanta (index)

        public List<Tuple<ProductObj, int, string, string>> StructuredMatchPropertiesUpdate(MatchObj match)         //  called to transfer match properties Imports to ProductObj
        {
            // Without both the import product and the model product there is nothing to transfer,
            // so an empty list is returned, not null.
            if (match.ImportProduct != null && match.Product != null)
            {
                return match.ImportProduct.importProperties.Select(prp =>
                {
                    return SpannerFunctions.IndexedPropertyUpdateTuple(match.Product, prp.Item1, prp.Item2);
                }).ToList();
            }
            // Callers always get a list, so they can iterate without a null check.
            return new List<Tuple<ProductObj, int, string, string>>();
        }


        public List<Tuple<ProductObj, int, double, double>> StructuredMatchSalesUpdate(MatchObj match)      //  Assembles updates of measured data for a match between model product and import product, then applies the compiled import calculations
        {

            // With no open document, or an incomplete match, an empty list is returned.
            if (MainWindow.SharedApp.SelectedDocument is DocumentObj d && match.ImportProduct != null && match.Product != null)
            {
                // oTot is not used below; mMult is the measure count that sets the stride of the
                // flat sales index.
                int oTot = d.Outlets.Count, mMult = d.Measures.Count;

                List<Tuple<ProductObj, int, double, double>> tpls = match.ImportProduct.importOperations.Select(op =>
                {
                    // Flat sales index = measure + (time % 2) * measures + (time / 2) * 2 *
                    // measures + outlet * 4 * measures, so each outlet owns a block of four time
                    // slots of one measure row each. With 5 measures, measure 2, outlet 1, time 3
                    // gives 2 + 5 + 10 + 20 = 37. The value is multiplied by the measure, time and
                    // measure-by-time scaling factors first.
                    return (val: op.Item4 * measureScaling[op.Item1] * timeScaling[op.Item3] * measureTimeScaling[op.Item1][op.Item3], indx: op.Item1 + (op.Item3 % 2 * mMult) + ((op.Item3 / 2) * (2 * mMult)) + (op.Item2 * 4 * mMult));
                }).Select(fn =>
                {
                    // An index outside the product's current Sales array, such as one in a block
                    // for an added outlet, reports 0 as the old value instead of throwing.
                    return new Tuple<ProductObj, int, double, double>(match.Product, fn.indx, ((fn.indx > -1 && fn.indx < match.Product.Sales.Length) ? match.Product.Sales[fn.indx] : 0d), fn.val);
                }).ToList();

                // Calculations run in list order, and each one works on the imported values plus
                // every update added by the calculations before it.
                foreach (var salesImportCalc in compiledSalesImportCalculations)
                {
                    List<Tuple<ProductObj, int, double, double>> importCalcUpdates = new List<Tuple<ProductObj, int, double, double>>();

                    foreach (var g in tpls.GroupBy(fn => fn.Item1))
                    {
                        List<Tuple<ProductObj, int, double, double>> gtpls = g.ToList();
                        // group by product

                        ProductObj product = g.Key; // the model product in the match

                        // The scratch array is widened by one four-slot block of measures per
                        // added outlet, so imported values aimed at outlets not yet in the model
                        // still have a slot the calculations can read.
                        double[] tempSales = new double[product.Sales.Length + d.Measures.Count * 4 * addedOutlets.Count];
                        Array.Copy(product.Sales, tempSales, product.Sales.Length);

                        // Imported values overwrite the product's current figures in the copy
                        // only; the product's own Sales array is not changed here.
                        foreach (var tpl in gtpls.Where(tpl => tpl.Item2 > -1 && tpl.Item2 < tempSales.Length))
                        {
                            tempSales[tpl.Item2] = tpl.Item4;
                        }

                        // Index / measure count gives the group of one time slot within one
                        // outlet, so each calculation runs once per imported value in that group,
                        // repeats included.
                        gtpls.Select(tpl => tpl.Item2 / mMult).ToList().ForEach(dataGroupIndex =>
                        {
                            // A calculation that throws is skipped for that group, and the import
                            // carries on with the rest.
                            try
                            {
                                Tuple<ProductObj, int, double, double>? importCalcUpdate = salesImportCalc.RunRoutine(product, dataGroupIndex, tempSales);
                                if (importCalcUpdate is not null)
                                {
                                    importCalcUpdates.Add(importCalcUpdate);
                                }
                            }
                            catch (Exception)
                            {
                            }
                        });
                    }

                    // Results are appended after all groups are run, so a later compiled
                    // calculation sees the earlier calculation's updates in tpls, but the scratch
                    // arrays are rebuilt from them only when that later calculation runs.
                    tpls.AddRange(importCalcUpdates);

                }
                return tpls;
            }
            return new List<Tuple<ProductObj, int, double, double>>();
        }

        /// <summary>
        /// Builds one pipe-joined line. Free-text items have "|" written as "&lt;pipe&gt;" so the
        /// split on load keeps the item count. List sections carry their length in a "Name:count"
        /// marker ahead of their items.
        /// </summary>
        public string SettingsString()
        {
            List<string> settingsItems = new List<string>();

            if (string.IsNullOrEmpty(name))
            {
                settingsItems.Add(string.Empty);
            }
            else settingsItems.Add(name.Replace("|", "<pipe>"));

            if (string.IsNullOrEmpty(filePath))
            {
                settingsItems.Add(string.Empty);
            }
            else settingsItems.Add(filePath);

            settingsItems.Add(ProductIDCode);                                  //  column code for productID
            settingsItems.Add(ProductDescriptionCodes);

            settingsItems.Add(MeasureCode);                                    //  column code of measures if fixed
            settingsItems.Add(OutletCode);                                     //  column code of outlets if fixed
            settingsItems.Add(TimeCode);                                       //  column code of time unit progression if only one month, quarter or year

            // The count is of all classification columns, but items with an empty part are skipped
            // below, so fewer items can follow than the count says.
            settingsItems.Add("ClassificationColumns:" + ClassificationColumns.Count);
            settingsItems.AddRange(ClassificationColumns //  column code of classification columns
                                         .Where(fn => !fn.AnyNullOrEmpty)  // column codes and classification headers in importing spreadsheets
                                         .Select(fn => $"{fn.String1.Replace("|", "<pipe>")}|{fn.String2}"));

            //  list of data sheets, or don't - both of these need to save to prevent uncertainty on load
            if (IgnoreSheetNames.Count > 0)
            {
                // An ignore list takes precedence over a sheet list, and only one of the two is
                // written; "all" marks that neither is set.
                settingsItems.Add("ignore:" + IgnoreSheetNames.Count);
                settingsItems.AddRange(IgnoreSheetNames.Select(fn => fn.Replace("|", "<pipe>")));
            }
            else if (SheetNames.Count > 0)
            {
                settingsItems.Add("sheets:" + SheetNames.Count);
                settingsItems.AddRange(SheetNames.Select(fn => fn.Replace("|", "<pipe>")));
            }
            else settingsItems.Add("all");

            settingsItems.Add(matchToSpanner ? "MatchToSpanner" : "MatchToExcel");                            //  do we want to add products to Spanner?
            settingsItems.Add(addUnMatched ? "AddUnMatchedProducts" : "MatchProducts");                       //  whether to add new products to Spanner
            settingsItems.Add(addOutlets ? "AddUnMatchedOutlets" : "MatchOutlets");                           //  whether to add new outlets to Spanner 
            settingsItems.Add(updateProductMatches ? "UpdateProductMatches" : "!UpdateProductMatches");      //  whether products already matched to Spanner should just receive new data
            // The update item is written only when set, so the number of items after it varies.
            if (!string.IsNullOrEmpty(update))
            {
                settingsItems.Add("Update-" + update);              //  YTD for update method, MTD to append month
            }

            settingsItems.Add("savedMatches:" + savedMatches.Count);
            // A match that fails validation writes an empty string, but it still holds a place
            // under the count.
            settingsItems.AddRange(savedMatches.Select(fn => SettingsMatchString(fn)));


            settingsItems.Add("CustomCommands:" + CustomCommands.Count);                                   //  user defined custom commands, include the select string, the command routing string and the command criteria (if used)
            // Custom command fields are not escaped, so a "|" inside one adds items to the line.
            settingsItems.AddRange(CustomCommands.Select(fn =>
                                                         (fn.String1 == null ? string.Empty : fn.String1)
                                                         + "|"
                                                         + (fn.String2 == null ? string.Empty : fn.String2)
                                                         + "|"
                                                         + (fn.String3 == null ? string.Empty : fn.String3)));

            // Fixed flags are written only when true, so a reader has to look for them at the end,
            // not at a set position.
            if (measureRowCol == 2) settingsItems.Add("FixedMeasure");                            // a boolean for whether these are fixed variables
            if (outletRowCol == 2) settingsItems.Add("FixedOutlet");                            // a boolean for whether these are fixed variables
            if (timeRowCol == 2) settingsItems.Add("FixedTime");                             // a boolean for whether these are fixed variables

            return string.Join("|", settingsItems);
        }

        /// <summary>
        /// Returns an empty string unless the header, combined header and every heading part are
        /// set and the header has one space-separated word per heading part. The count is written
        /// ahead of the parts so they can be read back.
        /// </summary>
        public string SettingsMatchString((string, string, List<string>) interfaceMatch)
        {
            List<string> settingsItems = new List<string>();
            if (string.IsNullOrEmpty(interfaceMatch.Item1)) return string.Empty;
            if (string.IsNullOrEmpty(interfaceMatch.Item2)) return string.Empty;
            if (interfaceMatch.Item3.Any(fn => string.IsNullOrEmpty(fn))) return string.Empty;
            // A header of "Measures Outlets" needs exactly two heading parts.
            if (interfaceMatch.Item1.Split(" ").Length != interfaceMatch.Item3.Count) return string.Empty;
            settingsItems.Add(interfaceMatch.Item1);
            settingsItems.Add(interfaceMatch.Item2.Replace("|", "<pipe>"));
            settingsItems.Add(interfaceMatch.Item3.Count.ToString());
            settingsItems.AddRange(interfaceMatch.Item3.Select(fn => fn.Replace("|", "<pipe>")));
            return string.Join("|", settingsItems);
        }

        /// <summary>
        /// Recomputes, for every imported sheet, each row and column heading's slot of [measure,
        /// outlet, time] index, with -1 when not matched. addedOutlets is reset first so outlet
        /// indices beyond the model are numbered again from the model's outlet count.
        /// </summary>
        public void MakeHeaderIndices()                            //  after internal import settings have changed, especially for codes and matched products, this rewrites the row and column indices for import files
        {


            DocumentObj? clientAndCategory = MainWindow.SharedApp.SelectedDocument;

            addedOutlets = new List<string>();
            // each object has a list of worksheets for intake
            // each spreadsheet has a column of headings and a row of headings

            // an column heading line can include:
            // 1) a series of column codes
            // 2) product descriptors - the search strings for this come from the product itself
            // 3) the full import, selected product lines

            // a row heading line can include:
            // 1) a series of row codes
            // 2) measures
            // 3) outlets - the search strings for this come from the outlets' own records 
            // 4) time - either a period descriptor in 1000 or a series of time codes 


            List<Tuple<int, int>> classificationColumnIndices = new List<Tuple<int, int>>();   //  tuples return a heading index and a column index		
            foreach (StringStringObj ssv in ClassificationColumns)
            {
                if (!string.IsNullOrEmpty(ssv.String1) && clientAndCategory != null && clientAndCategory.ClassificationHeadings.Contains(ssv.String1) && !string.IsNullOrEmpty(ssv.String2))
                {
                    // Only a column letter code of one to three letters, A to ZZZ, is accepted as
                    // a classification column position.
                    if (ssv.String2.ToUpper().All(fn => fn >= 'A' && fn <= 'Z') && ssv.String2.Length < 4)
                    {
                        classificationColumnIndices.Add(new Tuple<int, int>(clientAndCategory.ClassificationHeadings.IndexOf(ssv.String1), ExcelFunctions.ColNo(ssv.String2)));
                        continue;            // if String1 is a valid heading in the metrics, this defines the character code in the column it should search at
                    }
                }

                if (!string.IsNullOrEmpty(ssv.String1) && ssv.String1 == "UPC")
                {
                    // -2 marks the UPC column in place of a classification heading index.
                    classificationColumnIndices.Add(new Tuple<int, int>(-2, ExcelFunctions.ColNo(ssv.String2)));
                    continue;               // that's the search for a GTIN/UPC code
                }
            }


            List<(string, string, List<int>, List<int>)> indexedHeaders = new List<(string, string, List<int>, List<int>)>();                       //  a set of all properties by location indices in the excel file
            foreach ((string, string, List<string>) hd in importHeaders)
            {
                string[] splitHeading = hd.Item1.Split(" ");              //  positions of the elements of the heading from 0 to 2 - measures, outlets, time 
                // Any word that is not Measures or Outlets is treated as time, slot 2.
                List<int> xInts = splitHeading.Select(fn => fn == "Measures" ? 0 : fn == "Outlets" ? 1 : 2).ToList();            //  there will be one element for each header item

                List<int> yInts = new List<int>();
                for (int i = 0; i < splitHeading.Length; i++)
                {
                    if (hd.Item3.Count > i)
                    {
                        yInts.Add(MatchIndex(splitHeading[i], hd.Item3[i]));
                    }          //  matchindex returns a base 0 index from import headings
                }

                if (xInts.Count == yInts.Count)
                {
                    // A header is kept only if every part matched; one unmatched part (negative
                    // index) drops the whole header.
                    if (yInts.All(fn => fn >= 0))
                        indexedHeaders.Add((hd.Item1, hd.Item2, xInts, yInts));                   //  a list of headers, each a tuple of a header, a combined header, a list of the x indices of the codes in the header, a list of the y indices of the codes in the header
                }
            }

            foreach (ImportSheetObj sht in dataSheets.Where(ds => ds.Import))
            {
                //  if no field indices are defined for rows or columns define for left and right or top and bottom as at the end production field - an alternate 'no headers' methid
                sht.rowIndices = sht.rowHeaders.Select(fn => new List<int> { -1, -1, -1 }).ToList();

                // For sheets without column headers, enough default columns are made to reach the
                // highest header column in use. The last one gets "X" marks so the fixed value
                // checks below treat it as filled.
                if (sht.columnHeaders == null || sht.columnHeaders.Count == 0)
                {
                    int maxHeaderCol = productIDIndex;
                    if (measureRowCol == 1 && measureIndex > maxHeaderCol)
                        maxHeaderCol = measureIndex;
                    if (outletRowCol == 1 && outletIndex > maxHeaderCol)
                        maxHeaderCol = outletIndex;
                    if (timeRowCol == 1 && timeIndex > maxHeaderCol)
                        maxHeaderCol = timeIndex;
                    maxHeaderCol++;

                    sht.columnIndices = Enumerable.Range(0, maxHeaderCol).Select(fn => new List<int> { -1, -1, -1 }).ToList();          // a large enough list of element defaults


                    // One fewer blank header is made than columns, so the "X" column sits at index
                    // maxHeaderCol - 1, the rightmost header column.
                    sht.columnHeaders = Enumerable.Range(0, maxHeaderCol - 1).Select(fn => new List<string> { string.Empty, string.Empty, string.Empty }).ToList();          // a large enough list of element defaults
                    sht.columnHeaders.Add(new List<string> { "X", "X", "X" });
                }
                else sht.columnIndices = sht.columnHeaders[0].Select(fn => new List<int> { -1, -1, -1 }).ToList();



                // if measures, outlets or time have been defined, check to see if something needs to be adde to the 3 index fields in the headers
                if (measureRowCol == 2 && clientAndCategory != null && !string.IsNullOrEmpty(fixedMeasure) && clientAndCategory.Measures.Any(fn => fn.Code == fixedMeasure))
                {
                    int iM = clientAndCategory.Measures.IndexOf(clientAndCategory.Measures.First(fn => fn.Code == fixedMeasure));

                    for (int c = 0; c < sht.columnIndices.Count; c++)
                    {
                        // A fixed value goes only to columns whose every header row has text at
                        // that position.
                        if (sht.columnHeaders.All(ch => ch.Count > c && !string.IsNullOrEmpty(ch[c])))
                        {
                            sht.columnIndices[c][0] = iM;
                        }
                    }

                    for (int r = 0; r < sht.rowIndices.Count; r++)
                    {

                        if (sht.rowHeaders.Count > r)
                        {
                            if (sht.rowHeaders[r].All(rh => !string.IsNullOrEmpty(rh)))
                            {
                                sht.rowIndices[r][0] = iM;
                            }
                        }
                    }

                }

                if (outletRowCol == 2 && clientAndCategory != null && !string.IsNullOrEmpty(fixedOutlet) && clientAndCategory.Outlets.Any(fn => string.Equals(fn, fixedOutlet, StringComparison.InvariantCultureIgnoreCase)))
                {
                    int iO = clientAndCategory.Outlets.IndexOf(clientAndCategory.Outlets.First(fn => string.Equals(fn, fixedOutlet, StringComparison.InvariantCultureIgnoreCase)));

                    for (int c = 0; c < sht.columnIndices.Count; c++)
                    {
                        if (sht.columnHeaders.All(ch => ch.Count > c && !string.IsNullOrEmpty(ch[c])))
                            sht.columnIndices[c][1] = iO;
                    }

                    for (int r = 0; r < sht.rowIndices.Count; r++)
                    {
                        if (sht.rowHeaders.Count > r)
                        {
                            if (sht.rowHeaders[r].All(rh => !string.IsNullOrEmpty(rh)))
                                sht.rowIndices[r][1] = iO;
                        }
                    }
                }
                else if (outletRowCol == 2 && clientAndCategory != null && !string.IsNullOrEmpty(fixedOutlet))
                {
                    //  test the added outlets list
                    int iO;
                    // This check is case-sensitive, unlike the branch above, so an outlet found
                    // only by ignoring case is handled there first.
                    if (clientAndCategory.Outlets.Contains(fixedOutlet))
                    {
                        iO = clientAndCategory.Outlets.IndexOf(fixedOutlet);
                    }
                    else
                    {
                        if (!addedOutlets.Contains(fixedOutlet)) addedOutlets.Add(fixedOutlet);
                        // An outlet not in the model gets an index past the model's outlets, in
                        // order of first use, which matches the wider scratch array in
                        // StructuredMatchSalesUpdate.
                        iO = clientAndCategory.Outlets.Count + addedOutlets.IndexOf(fixedOutlet);
                    }
                    for (int c = 0; c < sht.columnIndices.Count; c++)
                    {
                        if (sht.columnHeaders.All(ch => ch.Count > c && !string.IsNullOrEmpty(ch[c])))
                            sht.columnIndices[c][1] = iO;
                    }

                    for (int r = 0; r < sht.rowIndices.Count; r++)
                    {
                        if (sht.rowHeaders.Count > r)
                        {
                            if (sht.rowHeaders[r].All(rh => !string.IsNullOrEmpty(rh)))
                                sht.rowIndices[r][1] = iO;
                        }
                    }
                }

                if (timeRowCol == 2 && !string.IsNullOrEmpty(fixedTime))
                {
                    // Any code other than 1P, 1L or 2P maps to time slot 3.
                    int iT = fixedTime == "1P" ? 0 : fixedTime == "1L" ? 1 : fixedTime == "2P" ? 2 : 3;

                    for (int c = 0; c < sht.columnIndices.Count; c++)
                    {
                        if (sht.columnHeaders.All(ch => ch.Count > c && !string.IsNullOrEmpty(ch[c])))
                            sht.columnIndices[c][2] = iT;
                    }


                    for (int r = 0; r < sht.rowIndices.Count; r++)
                    {
                        if (sht.rowHeaders.Count > r)
                        {
                            if (sht.rowHeaders[r].All(rh => !string.IsNullOrEmpty(rh)))
                                sht.rowIndices[r][2] = iT;
                        }

                    }
                }


                for (int h = 0; h < sht.columnHeaders.Count; h++)                                     //  scan rowHeaders and indices with any matching indexedHeaders to fine tune the indices
                {
                    string headerDimension = WhatDimensions(h, true);

                    List<(string, string, List<int>, List<int>)> headerToMatch = indexedHeaders.Where(fn => fn.Item1 == headerDimension).ToList();

                    for (int rh = 0; rh < sht.columnHeaders[h].Count; rh++)
                    {
                        // Only the first indexed header with the same combined text is applied. It
                        // writes only the slots it names, leaving the fixed values set above in
                        // the others.
                        if (headerToMatch.Any(fn => fn.Item2 == sht.columnHeaders[h][rh]))
                        {
                            (string, string, List<int>, List<int>) hf = headerToMatch.First(fn => fn.Item2 == sht.columnHeaders[h][rh]);

                            for (int i = 0; i < hf.Item3.Count; i++)
                            {
                                // The slot must exist in the target index list, or the entry is
                                // skipped.
                                if (hf.Item4.Count > i && sht.columnIndices[rh].Count > hf.Item3[i] && hf.Item3[i] >= 0)
                                {
                                    sht.columnIndices[rh][hf.Item3[i]] = hf.Item4[i];
                                }
                            }

                        }
                    }
                }

                List<int> rowIndexLengths = sht.rowHeaders.Where(x => x != null && x.Count > 0).Select(hdrs => hdrs.Count).ToList();
                if (rowIndexLengths.Count > 0)
                {
                    // Rows are scanned up to the longest row header, and shorter rows are skipped
                    // at positions they lack.
                    int maxRowLength = rowIndexLengths.Max();
                    for (int i = 0; i < maxRowLength; i++)
                    {
                        string headerDimension = WhatDimensions(i, false);

                        List<(string, string, List<int>, List<int>)> headerToMatch = indexedHeaders.Where(fn => fn.Item1 == headerDimension).ToList();
                        if (headerToMatch.Count > 0)
                        {
                            for (int rh = 0; rh < sht.rowHeaders.Count; rh++)
                            {
                                if (sht.rowHeaders[rh] != null && sht.rowHeaders[rh].Count > i && headerToMatch.Any(fn => fn.Item2 == sht.rowHeaders[rh][i]))
                                {
                                    (string, string, List<int>, List<int>) hf = headerToMatch.First(fn => fn.Item2 == sht.rowHeaders[rh][i]);

                                    for (int j = 0; j < hf.Item3.Count; j++)
                                    {
                                        if (hf.Item4.Count > j && sht.rowIndices[rh].Count > hf.Item3[j] && hf.Item3[j] >= 0)
                                        {
                                            sht.rowIndices[rh][hf.Item3[j]] = hf.Item4[j];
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



}
