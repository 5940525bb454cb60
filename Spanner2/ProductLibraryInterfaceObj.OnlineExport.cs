/*
 * Sends a batch of products to an online library service and, once the server accepts it, writes
 * the same products back into the local library table. ExportToOnline builds one list of values
 * per standard property and per classification, taking each value from the product or, when that
 * column is hidden and the product already has a row, from the table cell. It then packs each
 * product into a ProductUpdateObj, serialises the batch and posts it with identifying headers
 * while a ConnectingX window is shown. On success, UpdateProductsKeysDataRows adds or updates the
 * table rows and marks the products' matches as exported.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.OleDb;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using static Spanner2.ProductLibraryInterfaceObj;

namespace Spanner2
{
    public partial class ProductLibraryInterfaceObj : INotifyPropertyChanged
    {
        public async Task ExportToOnline(DataTable dataTable, List<Tuple<ProductObj, string, DataRow>> productsKeysDataRows)
        {
            // The export-match state is captured before any await so that the post-success update
            // restores these same values, even if the fields are reassigned while the request is
            // in flight.
            Dictionary<ProductObj, List<string>> matchesToExport = exportMatches;
            bool writesMatches = exportWritesMatches;
            try
            {
                // With an empty product list or a missing site or guid setting nothing is sent,
                // but the finally block still closes any connecting window.
                if (productsKeysDataRows.Count > 0 && !string.IsNullOrEmpty(Properties.Settings.Default.aspSite) && !string.IsNullOrEmpty(Properties.Settings.Default.guid))
                {
                    // The position of each property in this list later selects a field of
                    // ProductUpdateObj, so StandardPropertyColumns must return at least 50 names,
                    // in the order the initializer below reads them.
                    var properties = StandardPropertyColumns()
                            .Select(pc => typeof(ProductObj).GetProperty(pc)).ToList();
                    var hidden = HiddenColumns();
                    // Pairs each property with the index of the table column of the same name when
                    // that property is hidden, or -1 when it is not; First throws if a hidden
                    // property has no matching column.
                    var hiddenProperties = properties.GroupJoin(hidden,
                        p => p.Name,
                        hc => hc,
                        (p, hc) => hc.Any() ?
                            new Tuple<PropertyInfo, int>(p, dataTable.Columns.IndexOf(dataTable.Columns.OfType<DataColumn>().First(c => c.ColumnName == p.Name)))
                            : new Tuple<PropertyInfo, int>(p, -1)).ToList();
                    // noSpace is the library name with spaces removed, and is used as the label
                    // for classifications that appear in the document's headings.
                    var newFieldMaps = fieldMaps.Select(
                            fm => new { LibraryName = fm.LibraryName, noSpace = fm.LibraryName.Replace(" ", string.Empty), SpannerName = fm.SpannerName }).ToList();

                    // Each tuple holds a label, the index into the product's Classifications (or
                    // -1) and the table column index (or -1).
                    var hiddenClassifications = new List<Tuple<string, int, int>>();
                    // Headings are taken from the first product's Doc only, and heading i is
                    // assumed to line up with Classifications[i] on every product.
                    for (int i = 0; i < productsKeysDataRows[0].Item1.Doc.ClassificationHeadings.Count; i++)
                    {
                        var fullMap = newFieldMaps.FirstOrDefault(fm => fm.SpannerName == productsKeysDataRows[0].Item1.Doc.ClassificationHeadings[i]);
                        if (fullMap != null)
                        {
                            if (hidden.Contains(productsKeysDataRows[0].Item1.Doc.ClassificationHeadings[i]))
                                hiddenClassifications.Add(new Tuple<string, int, int>(fullMap.noSpace, i, dataTable.Columns.IndexOf(dataTable.Columns.OfType<DataColumn>().First(clm => clm.ColumnName == productsKeysDataRows[0].Item1.Doc.ClassificationHeadings[i]))));
                            else
                                hiddenClassifications.Add(new Tuple<string, int, int>(fullMap.noSpace, i, -1));
                        }
                    }
                    // Field maps whose SpannerName is not among the headings can still be exported
                    // when the table has a column with that name, compared case-insensitively;
                    // they carry -1 as their classification index.
                    foreach (var missingMap in fieldMaps.GroupJoin(productsKeysDataRows[0].Item1.Doc.ClassificationHeadings,
                        fm => fm.SpannerName,
                        cl => cl,
                        (fm, cl) => new { fieldMap = fm, inDoc = cl.Any() }))
                    {
                        if (!missingMap.inDoc)
                        {
                            var hiddenColumn = dataTable.Columns.OfType<DataColumn>().FirstOrDefault(clm => clm.ColumnName.ToLower().Equals(missingMap.fieldMap.SpannerName.ToLower()));
                            if (hiddenColumn != null)
                                hiddenClassifications.Add(new Tuple<string, int, int>(missingMap.fieldMap.LibraryName, -1, dataTable.Columns.IndexOf(hiddenColumn)));
                        }
                    }
                    // When Matches is hidden this holds its column index; otherwise it holds the
                    // negated index, which sends matches through ExportMatchesFor below. If the
                    // table has no Matches column, First throws and the export ends in the catch
                    // block.
                    int hiddenMatchesHeader = hidden.Contains("Matches") ? dataTable.Columns.IndexOf(dataTable.Columns.OfType<DataColumn>().First(c => c.ColumnName == "Matches")) : -dataTable.Columns.IndexOf(dataTable.Columns.OfType<DataColumn>().First(c => c.ColumnName == "Matches"));

                    UpdateSequence(dataTable);

                    // Scale applied to double table cells bound for long properties, for example
                    // 2.5 with "mm" gives 2.5 × 1000 = 2500.
                    double mult = MainWindow.SharedApp.measurementSystem == "mm" ? 1000 : MainWindow.SharedApp.measurementSystem.Contains("cm") ? 10000 : 25400;
                    // The capacity here only preallocates space; the list fills one entry per
                    // hidden property, in the same order.
                    var hiddenValues = new List<List<object>>(properties.Count);
                    foreach (Tuple<PropertyInfo, int> hiddenProperty in hiddenProperties)
                    {
                        // A property that is not hidden is always read from the product object by
                        // reflection.
                        if (hiddenProperty.Item2 < 0)
                            hiddenValues.Add(productsKeysDataRows.Select(tpl =>
                                hiddenProperty.Item1.GetValue(tpl.Item1)).ToList());
                        else
                        {
                            // A hidden property is read from the product when the product has no
                            // row yet, and otherwise from the table cell, where a cell of an
                            // unexpected type becomes the type's default.
                            switch (hiddenProperty.Item1.PropertyType.Name)
                            {
                                case nameof(String):
                                    hiddenValues.Add(productsKeysDataRows.Select(tpl =>
                                    {
                                        if (tpl.Item3 == null) return hiddenProperty.Item1.GetValue(tpl.Item1);
                                        else if (tpl.Item3[hiddenProperty.Item2] is string ss) return ss;
                                        else return string.Empty;
                                    }).ToList());
                                    break;
                                case nameof(Int32):
                                    hiddenValues.Add(productsKeysDataRows.Select(tpl =>
                                    {
                                        if (tpl.Item3 == null) return hiddenProperty.Item1.GetValue(tpl.Item1);
                                        else if (tpl.Item3[hiddenProperty.Item2] is int ii) return ii; else return 0;
                                    }).ToList());
                                    break;
                                case nameof(Int64):
                                    hiddenValues.Add(productsKeysDataRows.Select(tpl =>
                                    {
                                        if (tpl.Item3 == null) return hiddenProperty.Item1.GetValue(tpl.Item1);
                                        else if (tpl.Item3[hiddenProperty.Item2] is double dd) return Convert.ToInt64(dd * mult); else return 0L;
                                    }).ToList());
                                    break;
                                case nameof(Double):
                                    hiddenValues.Add(productsKeysDataRows.Select(tpl =>
                                    {
                                        if (tpl.Item3 == null) return hiddenProperty.Item1.GetValue(tpl.Item1);
                                        else if (tpl.Item3[hiddenProperty.Item2] is double dd) return dd; else return 0.0;
                                    }).ToList());
                                    break;
                            }
                        }
                    }

                    var hiddenClassificationValues = new List<List<string>>(hiddenClassifications.Count);
                    foreach (Tuple<string, int, int> hiddenClassification in hiddenClassifications)
                    {
                        // With no table column but a valid heading index, the value always comes
                        // from the product, and pipes are replaced so "|" can later separate
                        // classifications.
                        if (hiddenClassification.Item3 < 0 && hiddenClassification.Item2 > -1)
                            hiddenClassificationValues.Add(productsKeysDataRows.Select(tpl => hiddenClassification.Item1 + ":"
                                + (hiddenClassification.Item2 < tpl.Item1.Classifications.Count ? tpl.Item1.Classifications[hiddenClassification.Item2].Replace("|", "<pipe>") : string.Empty)).ToList());
                        else
                            hiddenClassificationValues.Add(productsKeysDataRows.Select(tpl => hiddenClassification.Item1 + ":"
                                + (tpl.Item3 != null ? (tpl.Item3[hiddenClassification.Item3] as string ?? string.Empty)
                                : (hiddenClassification.Item2 < tpl.Item1.Classifications.Count && hiddenClassification.Item2 > -1 ? tpl.Item1.Classifications[hiddenClassification.Item2].Replace("|", "<pipe>") : string.Empty))).ToList());
                    }


                    var productUpdates = new List<object>(productsKeysDataRows.Count);
                    for (int i = 0; i < productsKeysDataRows.Count; i++)
                    {
                        List<string> matches;
                        // The matches come from the product's Matches when it has no row, and
                        // otherwise from the table cell.
                        if (hiddenMatchesHeader > -1)  // read from table
                        {
                            if (productsKeysDataRows[i].Item3 == null)
                                matches = productsKeysDataRows[i].Item1.Matches.Where(s => !string.IsNullOrEmpty(s) && s.Trim().Length > 0).Select(s => s.Trim().Replace("|", "<pipe>")).ToList();
                            else
                            {
                                var hM = productsKeysDataRows[i].Item3[hiddenMatchesHeader] as string;
                                if (hM != null)
                                    matches = hM.Replace("\n", "º").Split("º").Select(s => s.Replace("|", "<pipe>")).ToList();
                                else matches = new List<string>();
                            }
                        }
                        else matches = ExportMatchesFor(productsKeysDataRows[i].Item1, matchesToExport).Select(s => s.Trim()).Where(s => s.Length > 0).Distinct().Select(s => s.Replace("|", "<pipe>")).ToList();

                        // Each field is cast straight from the boxed value, so a property whose
                        // runtime value is not of the cast type throws and stops the whole export.
                        var productUpdateData = new ProductUpdateObj()
                        {
                            ID = (string)hiddenValues[0][i],
                            UP = (string)hiddenValues[1][i],
                            NM = (string)hiddenValues[2][i],
                            HT = (long)hiddenValues[3][i],
                            WD = (long)hiddenValues[4][i],
                            DP = (long)hiddenValues[5][i],
                            MS = (int)hiddenValues[6][i],
                            TH = (long)hiddenValues[7][i],
                            TW = (long)hiddenValues[8][i],
                            TD = (long)hiddenValues[9][i],
                            TV = (int)hiddenValues[10][i],
                            TA = (int)hiddenValues[11][i],
                            TB = (int)hiddenValues[12][i],
                            TC = (int)hiddenValues[13][i],
                            TK = (int)hiddenValues[14][i],
                            CH = (long)hiddenValues[15][i],
                            CW = (long)hiddenValues[16][i],
                            CD = (long)hiddenValues[17][i],
                            CV = (int)hiddenValues[18][i],
                            CA = (int)hiddenValues[19][i],
                            CB = (int)hiddenValues[20][i],
                            CC = (int)hiddenValues[21][i],
                            CK = (int)hiddenValues[22][i],
                            IO = (string)hiddenValues[23][i],
                            CO = (string)hiddenValues[24][i],
                            BC = (string)hiddenValues[25][i],
                            UM = (string)hiddenValues[26][i],
                            DM = (string)hiddenValues[27][i],
                            HL = (long)hiddenValues[28][i],
                            HP = (long)hiddenValues[29][i],
                            OH = (long)hiddenValues[30][i],
                            OW = (long)hiddenValues[31][i],
                            OD = (long)hiddenValues[32][i],
                            SH = (long)hiddenValues[33][i],
                            SW = (long)hiddenValues[34][i],
                            SD = (long)hiddenValues[35][i],
                            NH = (long)hiddenValues[36][i],
                            NW = (long)hiddenValues[37][i],
                            ND = (long)hiddenValues[38][i],
                            BT = (long)hiddenValues[39][i],
                            PS = (double)hiddenValues[40][i],
                            OA = (int)hiddenValues[41][i],
                            OB = (int)hiddenValues[42][i],
                            OV = (int)hiddenValues[43][i],
                            OC = (int)hiddenValues[44][i],
                            OK = (int)hiddenValues[45][i],
                            SI = (string)hiddenValues[46][i],
                            TS = (string)hiddenValues[47][i],
                            CS = (string)hiddenValues[48][i],
                            OS = (string)hiddenValues[49][i],
                            CL = string.Join("|", hiddenClassificationValues.Select(ss => ss[i])),
                            MA = string.Join("|", matches),
                        };
                        // The request body is a list of objects, each holding the product ID and
                        // its ProductUpdateObj serialised to a JSON string.
                        productUpdates.Add(new { id = productsKeysDataRows[i].Item1.ID, updateString = JsonSerializer.Serialize(productUpdateData) });
                    }
                    using var request = new HttpRequestMessage(HttpMethod.Post, Properties.Settings.Default.aspSite + "/productsupdate");
                    var guid = Properties.Settings.Default.guid;
                    // A custom command starting with "guid" in any case overrides the stored guid,
                    // with the first four characters removed and the rest trimmed, so "GUID abc"
                    // gives "abc".
                    if (customCommands.Any(cc => cc.StartsWith("guid", StringComparison.OrdinalIgnoreCase)))
                    {
                        guid = customCommands.First(cc => cc.StartsWith("guid", StringComparison.OrdinalIgnoreCase)).Substring(4).Trim();
                    }
                    request.Headers.Add("X-Guid", guid);
                    // The product of the two installation numbers is turned into bytes,
                    // Base64-encoded with "=" padding removed and passed through MixString.
                    request.Headers.Add("X-InstallCode", MainWindow.SharedApp.MixString(Convert.ToBase64String(BitConverter.GetBytes(MainWindow.SharedApp.installationNo1 * MainWindow.SharedApp.installationNo2)).Replace("=", string.Empty)));
                    request.Headers.Add("X-LibraryName", tableID);
                    request.Headers.Add("X-RealGuid", ToolkitFunctions.GuidToRealGuid(guid));
                    request.Content = JsonContent.Create(productUpdates);
                    // WPF windows have to be created on the dispatcher thread, so the connecting
                    // window is opened through Invoke.
                    Application.Current.Dispatcher.Invoke(() => { OpenConnecting(); });
                    var response = await App.WebClient.SendAsync(request);
                    // Only a success status updates the local table; on failure the response body
                    // is read and discarded, and the local rows are left unchanged.
                    if (response.IsSuccessStatusCode)
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // The table is changed on the dispatcher thread because the code after
                            // the await may run on another thread.
                            UpdateProductsKeysDataRows(dataTable, productsKeysDataRows, matchesToExport, writesMatches);
                        });
                    else
                        _ = await response.Content.ReadAsStringAsync();
                }
            }
            catch (Exception ex)
            {
                // Any exception, including failed casts and lookups above, replaces the log file's
                // contents with the library name, message and stack trace.
                System.IO.File.WriteAllText(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Spanner\\ExportMySQL.log", $"MySQL Library Name = {name}\r\n{ex.Message}\r\n{ex.StackTrace}");
            }
            finally
            {
                // This runs on both success and failure, so the connecting window opened before
                // the request is always closed.
                Application.Current.Dispatcher.Invoke(() => { CloseConnecting(); });
            }
        }

        /// <summary>
        /// Writes back the export-match state, then inserts or updates a table row for each product
        /// and stamps it with this library's name and the current time.
        /// </summary>
        public void UpdateProductsKeysDataRows(DataTable dataTable, List<Tuple<ProductObj, string, DataRow>> productsKeysDataRows, Dictionary<ProductObj, List<string>> matchesToExport, bool writesMatches)
        {
            exportMatches = matchesToExport;
            exportWritesMatches = writesMatches;
            try
            {
                // The properties returned by UpdateSequence are the ones AddDataRow and
                // UpdateDataRow use for this table.
                var hiddenProperties = UpdateSequence(dataTable);
                foreach (var keyRow in productsKeysDataRows)
                {
                    // A product with no DataRow has not been stored in the table yet, so it gets a
                    // new row; otherwise its existing row is updated in place.
                    if (keyRow.Item3 == null)   // new 
                    {
                        AddDataRow(dataTable, hiddenProperties, keyRow.Item1);
                    }
                    else    // existing
                    {
                        UpdateDataRow(keyRow.Item3, hiddenProperties, keyRow.Item1);
                    }
                    keyRow.Item1.Library = name;
                    keyRow.Item1.libraryTime = DateTime.Now;
                    // Runs only after the row has been written, so matches are not marked as
                    // exported for a product whose row update threw.
                    MarkMatchesExported(keyRow.Item1);
                }

            }
            catch { }
        }

        /// <summary>
        /// Show is non-modal, so the call returns straight away and the window stays open until
        /// CloseConnecting closes it.
        /// </summary>
        public void OpenConnecting()
        {
            ConnectingX connectingWindow = new ConnectingX();
            connectingWindow.Show();
        }
        public void CloseConnecting()
        {
            // Windows is queried again on each pass because closing a window removes it from the
            // collection, so this ends once every ConnectingX, including ones opened by earlier
            // calls, is closed.
            while (Application.Current.Windows.OfType<ConnectingX>().Any())
                Application.Current.Windows.OfType<ConnectingX>().First().Close();
        }
    }
}
