/*
 * Loads an external product library into a DataTable, exports matched products back to it, and
 * stores the library's settings. KeyCode reads the "key" custom command to choose which field
 * links products to library rows, and KeyCodeValue reads that field from a product. ProductTable
 * finds the source, reads it by FileType and applies the iri2upc and upc13/upc813 custom commands.
 * ExportToLibrary pairs products with rows of that table by key and passes the pairs to the writer
 * for the same FileType. The settings constructor, Clone and ManageIDChanges keep the library
 * definition and product IDs in step.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Spanner2
{
    public partial class ProductLibraryInterfaceObj : INotifyPropertyChanged
    {
        /// <summary>
        /// Pairs each product with the first row that has the same key and hands the list to the
        /// exporter picked by fileType. For example, with P1 keyed "A", P2 keyed "A" and P3 keyed
        /// "B", and one row keyed "B", the list is [(P3,B,row),(P1,A,null)]. P2 is dropped because
        /// only the first product per key is kept.
        /// </summary>
        public void ExportToLibrary(DataTable dataTable, List<ProductObj> products, System.Windows.Controls.ProgressBar progressBar)
        {
            // A missing document is reported only when a table was given; a null table takes the
            // product library message first.
            if (MainWindow.SharedApp.SelectedDocument != null && dataTable != null)
            {
                DocumentObj tempDocument = MainWindow.SharedApp.SelectedDocument;
                string keyCode = KeyCode();
                int dataColumnIndex = -1;
                List<Tuple<ProductObj, string>> r = new List<Tuple<ProductObj, string>> { };
                // Key codes with this prefix carry a classification heading index after the
                // 14-character prefix rather than a property name.
                if (keyCode.StartsWith("C!4551f1ct10n_"))
                {
                    // The index must be in range and name a column that exists in the table;
                    // otherwise the user is told the key was not found and nothing is exported.
                    if (int.TryParse(keyCode.Substring(14), out int classIndx) && (classIndx > -1 && classIndx < tempDocument.ClassificationHeadings.Count && dataTable.Columns.OfType<DataColumn>().Any(fn => fn.ColumnName == tempDocument.ClassificationHeadings[classIndx])))
                    {
                        dataColumnIndex = dataTable.Columns.IndexOf(dataTable.Columns.OfType<DataColumn>().First(fn => fn.ColumnName == tempDocument.ClassificationHeadings[classIndx]));
                        // Products with an empty classification value are dropped, and duplicates
                        // keep the first product in list order.
                        r = products.Select(fn => new Tuple<ProductObj, string>(fn, KeyCodeValue(fn, keyCode))).Where(fn => !string.IsNullOrEmpty(fn.Item2)).GroupBy(fn => fn.Item2).Select(fn => fn.First()).ToList();
                    }
                    else
                    {
                        System.Windows.MessageBox.Show(SpannerLanguage.Key + " " + SpannerLanguage.Not + " " + SpannerLanguage.Found);
                        return;
                    }
                }
                else
                {
                    // Property key codes are expected to match a column name exactly, including
                    // case.
                    dataColumnIndex = dataTable.Columns.IndexOf(dataTable.Columns.OfType<DataColumn>().First(fn => fn.ColumnName == keyCode));
                    // ID, UPC, Name and ImageOverride are read directly; any other property key
                    // is read through KeyCodeValue.
                    switch (keyCode)
                    {
                        case "ID":
                            // Unlike the other keys, ID is neither filtered for empty values nor
                            // deduplicated, so every product takes part.
                            r = products.Select(fn => new Tuple<ProductObj, string>(fn, fn.ID)).ToList();
                            break;
                        case "UPC":
                            r = products.Where(fn => !string.IsNullOrEmpty(fn.UPC)).GroupBy(fn => fn.UPC).Select(fn => fn.First()).Select(fn => new Tuple<ProductObj, string>(fn, fn.UPC)).ToList();
                            break;
                        case "Name":
                            r = products.Where(fn => !string.IsNullOrEmpty(fn.Name)).GroupBy(fn => fn.Name).Select(fn => fn.First()).Select(fn => new Tuple<ProductObj, string>(fn, fn.Name)).ToList();
                            break;
                        case "ImageOverride":
                            r = products.Where(fn => !string.IsNullOrEmpty(fn.ImageOverride)).GroupBy(fn => fn.ImageOverride).Select(fn => fn.First()).Select(fn => new Tuple<ProductObj, string>(fn, fn.ImageOverride)).ToList();
                            break;
                        default:
                            // KeyCodeValue returns the product ID when the property is missing,
                            // null or not a string, so such products are keyed by ID here.
                            r = products.Select(fn => new Tuple<ProductObj, string>(fn, KeyCodeValue(fn, keyCode))).Where(fn => !string.IsNullOrEmpty(fn.Item2)).GroupBy(fn => fn.Item2).Select(fn => fn.First()).ToList();
                            break;
                    }
                }
                
                // Only rows whose key cell is a non-null string can be matched; numeric or empty
                // cells are left out of matching.
                List<Tuple<DataRow, string>> o = dataTable.Rows.OfType<DataRow>().Where(fn => !Convert.IsDBNull(fn[dataColumnIndex]) && fn[dataColumnIndex] is string).Select(fn => new Tuple<DataRow, string>(fn, (string)fn[dataColumnIndex])).ToList();
                if (r.Count >= 0 && o.Count >= 0)
                {
                    // GroupJoin keeps every product; Item3 is the first row with an equal key, or
                    // null when none matches. OrderBy is a stable sort, so matched products come
                    // first and both groups keep their earlier order.
                    var q = r.GroupJoin(o, pwk => pwk.Item2, drk => drk.Item2, (pwk, drk) => new Tuple<ProductObj, string, DataRow>(pwk.Item1, pwk.Item2, drk.Count() > 0 ? drk.First().Item1 : null)).OrderBy(fn => fn.Item3 == null ? 1: 0).ToList();
                    // Runs before the export switch so every exporter receives the prepared pairs.
                    PrepareExportMatches(dataTable, q, tempDocument);
                    // A fileType other than these six cases exports nothing and shows no message.
                    switch (fileType)
                    {
                        case ".xlsx":
                            ExportToExcel(dataTable, q, progressBar);
                            break;
                        case "clipboard":
                            ExportToClipboard(dataTable, q, progressBar);
                            break;
                        case ".mdb":
                            ExportToMDB(dataTable, q, progressBar);
                            break;
                        case "folder":
                            ExportToFolder(dataTable, q, progressBar);
                            break;
                        case "SQLite":
                            ExportToSQLite(dataTable, q);
                            break;
                        case "online":
                            ExportToOnline(dataTable, q);
                            break;
                    }
                }
                else
                {
                    System.Windows.MessageBox.Show(SpannerLanguage.Empty + " " + SpannerLanguage.Export);
                }
            }
            else if (dataTable == null)
            {
                System.Windows.MessageBox.Show(SpannerLanguage.Product + " " + SpannerLanguage.Library + " " + SpannerLanguage.Not + " " + SpannerLanguage.Found);
            }
            else
            {
                System.Windows.MessageBox.Show(SpannerLanguage.Document + " " + SpannerLanguage.Not + " " + SpannerLanguage.Found);
            }
        }

        /// <summary>
        /// Parses a pipe-separated list of Name=Value settings, where "&lt;PIPE&gt;" and
        /// "&lt;EQ&gt;" inside values are turned back into "|" and "=". A FieldMap entry starts a
        /// new field map, and the following Library, Spanner and Scale entries fill it. For
        /// example, "FieldMap|Library=Price|Spanner=Height|Scale=2.5" adds one map scaled by 2.5.
        /// </summary>
        public ProductLibraryInterfaceObj(string settingsString)
        {
            FieldMaps = new System.Collections.ObjectModel.ObservableCollection<ProductLibraryFieldObj>();
            CustomCommands = new System.Collections.ObjectModel.ObservableCollection<string>();
            // This first field object is never added to FieldMaps, so Library, Spanner or Scale
            // entries that come before any FieldMap entry are parsed but kept nowhere.
            ProductLibraryFieldObj tField = new ProductLibraryFieldObj();
            foreach (string settingString in settingsString.Split("|"))
            {
                string[] settingParts = settingString.Split("=");
                string settingName = settingParts[0];
                string settingValue;
                if (settingParts.Length == 2)
                {
                    settingValue = settingParts[1].Replace("<PIPE>", "|").Replace("<EQ>", "=");
                }
                else if (settingParts.Length > 2) //should not be necessary but is designed to preserve equals signs if they were incorrectly replaced with <EQ>
                {
                    // Rejoins everything after the first "=", so "Name=a=b" gives the value "a=b".
                    settingValue = string.Join("=", Enumerable.Range(1, settingParts.Length - 1).Select(fn => settingParts[fn])).Replace("<PIPE>", "|").Replace("<EQ>", "=");
                }
                else
                {
                    // An entry with no "=" gets an empty value, which is how a bare "FieldMap"
                    // entry is read.
                    settingValue = string.Empty;
                }
                switch (settingName)
                {
                    case "Name": Name = settingValue; break;
                    case "FilePath": FilePath = settingValue; break;
                    case "FileType": FileType = settingValue; break;
                    case "TableID": TableID = settingValue; break;
                    case "FieldMap": tField = new ProductLibraryFieldObj(); FieldMaps.Add(tField); break;
                    case "Library": if (tField != null) {tField.LibraryName = settingValue; } break;
                    case "Spanner": if (tField != null) { tField.SpannerName = settingValue; } break;
                    // Scale is parsed with the invariant culture, so "2.5" reads the same on any
                    // locale; an unparsable value leaves ScaleBy unchanged.
                    case "Scale": if (tField != null && double.TryParse(settingValue, NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double s)) { tField.ScaleBy = s; } break;
                    case "CustomCommand": CustomCommands.Add(settingValue); break;
                }
            }
        }
        
        /// <summary>
        /// Returns "ID" unless a custom command begins with "key " in any case. The text after
        /// those four characters keeps the case it was written in and is tried first as an exact
        /// ProductObj property name, then as a classification heading of the selected document.
        /// "Key UPC" gives "UPC"; if "Brand" is the third heading, "key Brand" gives the prefix
        /// followed by "2".
        /// </summary>
        public string KeyCode()
        {
            if ((customCommands == null) || (customCommands.Count == 0))
            {
                return "ID";
            }
            else if (customCommands.Any(cc => cc.ToLower().StartsWith("key ")))
            {
                // Only the first key command counts when several are present.
                string kc = customCommands.First(cc => cc.ToLower().StartsWith("key ")).Substring(4);
                if (typeof(ProductObj).GetProperties().Any(fn => fn.Name == kc))
                {
                    return kc;
                }
                else if (MainWindow.SharedApp.SelectedDocument != null && MainWindow.SharedApp.SelectedDocument.ClassificationHeadings.Contains(kc))
                {
                    return "C!4551f1ct10n_" + MainWindow.SharedApp.SelectedDocument.ClassificationHeadings.IndexOf(kc);
                }
                else
                {
                    return "ID";
                }
            }
            else
            {
                return "ID";
            }
        }

        /// <summary>
        /// Reads the key value for one product. Classification key codes index into
        /// product.Classifications, and other codes are read by reflection as a property. When the
        /// property is missing, null or not a string, the product's ID is returned instead, so a
        /// numeric property such as Height yields the ID.
        /// </summary>
        public string KeyCodeValue(ProductObj product, string keyCode)
        {
            if (keyCode == "ID")
            {
                return product.ID;
            }
            else if (keyCode.StartsWith("C!4551f1ct10n_"))
            {
                return product.Classifications[Convert.ToInt32(keyCode.Substring(14))];
            }
            else
            {
                PropertyInfo pI = typeof(ProductObj).GetProperty(keyCode);
                if (pI != null)
                {
                    object pIVal = pI.GetValue(product);
                    if (pIVal != null)
                    {
                        if (pIVal is string)
                        {
                            return (string)pIVal;
                        }
                        else
                        {
                            return product.ID;
                        }
                    }
                    else
                    {
                        return product.ID;
                    }
                }
                else
                {
                    return product.ID;
                }
            }
        }

        /// <summary>
        /// Copies the settings and custom commands into a new object. Only field maps with both a
        /// library name and a Spanner name are copied, and each copied map is a new object.
        /// </summary>
        public ProductLibraryInterfaceObj Clone()
        {
            ProductLibraryInterfaceObj output = new ProductLibraryInterfaceObj
            {
                FilePath = filePath,
                FileType = fileType,
                TableID = tableID,
                Name = name
            };
            foreach (string ccString in customCommands)
            {
                output.CustomCommands.Add(ccString);
            }
            foreach (ProductLibraryFieldObj plF in fieldMaps)
            {
                if (!string.IsNullOrEmpty(plF.LibraryName) && !string.IsNullOrEmpty(plF.SpannerName))
                {
                    output.FieldMaps.Add(new ProductLibraryFieldObj { LibraryName = plF.LibraryName, SpannerName = plF.SpannerName, ScaleBy = plF.ScaleBy});
                }
            }
            return output;
        }

        /// <summary>
        /// Applies the ID change table, whose entries pair a SpannerUPC (Item1) with an ID (Item2).
        /// Entries with either part empty are removed from the stored table first. Products whose
        /// ID appears in the table get their SpannerUPC set to the paired value. That has to happen
        /// before the second join, which looks products up by SpannerUPC.
        /// </summary>
        public void ManageIDChanges(IEnumerable<ProductObj> products)
        {
            if (iDChangeTable != null && iDChangeTable.Count > 0)
            {
                iDChangeTable = iDChangeTable.Where(tpl => !string.IsNullOrEmpty(tpl.Item1) && !string.IsNullOrEmpty(tpl.Item2)).ToList();
                var keyChanges = products.Join(iDChangeTable, pr => pr.ID, ch => ch.Item2, (pr, ch) => new { pr, ch }).Where(fn => fn.pr.SpannerUPC != fn.ch.Item1).ToList();
                keyChanges.ForEach(fn => fn.pr.SpannerUPC = fn.ch.Item1);
                // For ("123","A"), a product with ID "B" and SpannerUPC "123" is listed with new
                // ID "A". The product already named "A" is matched too, but drops out because its
                // ID already equals "A".
                List<Tuple<ProductObj, string>> IDChanges = products.Join(iDChangeTable, pr => pr.SpannerUPC, ch => ch.Item1, (pr, ch) => new Tuple<ProductObj, string>(pr, ch.Item2)).Where(tpl => tpl.Item1.ID != tpl.Item2).ToList();
                // The dialog opens only when at least one product's ID differs from its table
                // entry.
                if (IDChanges.Count > 0)
                {
                    new ProductIDChanges(IDChanges).ShowDialog();
                }
            }
        }

        /// <summary>
        /// Finds the source and reads it into a DataTable, returning null when no source can be
        /// read. Online uses the marker "online", folder and SQLite use ReplacedFilePath when it is
        /// set, and clipboard leaves the path empty. Other types use ReplacedFilePath only if the
        /// file exists and otherwise ask the user to pick a file. Any exception while finding the
        /// path returns null.
        /// </summary>
        public DataTable ProductTable()
        {
            tempFilePath = string.Empty;
            try
            {
                if (fileType == "online")
                {
                    tempFilePath = "online";
                }
                else if (!string.IsNullOrEmpty(ReplacedFilePath) && (fileType == "folder" || fileType == "SQLite"))
                {
                    tempFilePath = ReplacedFilePath;
                }
                else if (fileType != "clipboard")
                {
                    // Folder and SQLite types with no ReplacedFilePath also reach this point and
                    // get a file dialog.
                    if (string.IsNullOrEmpty(ReplacedFilePath) || !File.Exists(ReplacedFilePath))
                    {
                        // For ".mdb" the filter becomes "mdb", a space, SpannerLanguage.Files,
                        // then "|*.mdb;".
                        Microsoft.Win32.OpenFileDialog importForm = new Microsoft.Win32.OpenFileDialog
                        {
                            Title = SpannerLanguage.Open + " " + SpannerLanguage.Product + " " + SpannerLanguage.Library,
                            AddExtension = true,
                            DefaultExt = fileType.Replace(".", string.Empty),
                            Filter = fileType.Replace(".", string.Empty) + " " + SpannerLanguage.Files + "|*" + fileType + ";"
                        };
                        if (fileType == ".xlsx")
                        {
                            // Excel libraries also accept macro-enabled .xlsm files.
                            importForm.Filter = "xlsx/xlsm " + SpannerLanguage.Files + "|*.xlsx;*.xlsm";
                        }
                        if (!string.IsNullOrEmpty(name))
                        {
                            importForm.Title = SpannerLanguage.Open + " " + name + " " + SpannerLanguage.File;
                        }
                        // Cancelling leaves tempFilePath empty, so a non-clipboard type then
                        // returns null.
                        if (importForm.ShowDialog() == true)
                        {
                            tempFilePath = importForm.FileName;
                        }
                    }
                    else
                    {
                        tempFilePath = ReplacedFilePath;
                    }
                }
            }
            catch
            {
                return null;
            }
            if (!string.IsNullOrEmpty(tempFilePath))
            {
                if (!string.IsNullOrEmpty(fileType))
                {
                    if (fileType == ".xlsx")
                    {
                        DataTable excelDataTable = ProductTableFromExcel(tempFilePath);
                        // IRI codes are converted before zero padding, so the padding works on the
                        // converted codes; only Excel, MDB and clipboard sources get these steps.
                        if (customCommands.Any(cc => string.Equals("iri2upc", cc, StringComparison.OrdinalIgnoreCase)))
                        {
                            ProcessIRI2UPC(excelDataTable);
                        }
                        if (customCommands.Any(cc => string.Equals("upc13", cc, StringComparison.OrdinalIgnoreCase) || string.Equals("upc813", cc, StringComparison.OrdinalIgnoreCase)))
                        {
                            ProcessLeadingZeros(excelDataTable);
                        }
                        return excelDataTable;
                    }
                    else if (fileType == ".mdb")
                    {
                        DataTable mdbDataTable = ProductTableFromMDB(tempFilePath);
                        if (customCommands.Any(cc => string.Equals("iri2upc", cc, StringComparison.OrdinalIgnoreCase)))
                        {
                            ProcessIRI2UPC(mdbDataTable);
                        }
                        if (customCommands.Any(cc => string.Equals("upc13", cc, StringComparison.OrdinalIgnoreCase) || string.Equals("upc813", cc, StringComparison.OrdinalIgnoreCase)))
                        {
                            ProcessLeadingZeros(mdbDataTable);
                        }
                        return mdbDataTable;
                    }
                    else if (fileType == "folder")
                    {
                        return ProductTableFromFolder(tempFilePath);
                    }
                    else if (fileType == "SQLite")
                    {
                        return ProductTableFromSQLite(tempFilePath);
                    }
                    else if(fileType == "online")
                    {
                        OpenConnecting();
                        try
                        {
                            // The online read runs on the thread pool while this thread waits for
                            // it; the connecting display is closed on both success and failure.
                            var task = Task.Run(() => ProductTableFromOnline());
                            DataTable result = task.GetAwaiter().GetResult();
                            CloseConnecting();
                            return result;
                        }
                        catch
                        {
                            CloseConnecting();
                            return null;
                        }
                    }
                    else
                    {
                        return null;
                    }
                }
                else
                {
                    return null;
                }
            }
            else
            {
                // Reached with an empty path, which for clipboard is the normal case; clipboard
                // data is read only when it holds text.
                if (fileType == "clipboard" && System.Windows.Clipboard.ContainsText())
                {
                    DataTable clipboardDataTable = ProductTableFromClipboard();
                    if (customCommands.Any(cc => string.Equals("iri2upc", cc, StringComparison.OrdinalIgnoreCase)))
                    {
                        ProcessIRI2UPC(clipboardDataTable);
                    }
                    if (customCommands.Any(cc => string.Equals("upc13", cc, StringComparison.OrdinalIgnoreCase) || string.Equals("upc813", cc, StringComparison.OrdinalIgnoreCase)))
                    {
                        ProcessLeadingZeros(clipboardDataTable);
                    }
                    return clipboardDataTable;
                }
                else
                {
                    return null;
                }
            }
        }

        public void ProcessLeadingZeros(DataTable productTable) //this is to support data sources that will not contain UPC numbers with leading zeros, but UPCs must be either 8 or 13 digits depending on the type of code
        {
            string keyCode = KeyCode();
            if (productTable.Columns.OfType<DataColumn>().Any(clm => clm.ColumnName == keyCode))
            {
                int keyIndx = productTable.Columns.IndexOf(productTable.Columns.OfType<DataColumn>().First(clm => clm.ColumnName == keyCode));
                bool upc8 = customCommands.Any(cc => string.Equals("upc813", cc, StringComparison.OrdinalIgnoreCase));
                // Only non-empty string cells in the key column are padded; the column is found by
                // the current KeyCode.
                foreach (DataRow dr in productTable.Rows.OfType<DataRow>().Where(dr => !Convert.IsDBNull(dr[keyIndx]) && (dr[keyIndx] is string) && !string.IsNullOrEmpty((string)dr[keyIndx])))
                {
                    // With upc813, "12345" becomes "00012345"; a code 8 to 12 digits long falls
                    // through to the 13-digit branch.
                    if (upc8 && ((string)dr[keyIndx]).Length < 8)
                    {
                        dr[keyIndx] = "00000000".Substring(((string)dr[keyIndx]).Length) + (string)dr[keyIndx];
                    }
                    else if (((string)dr[keyIndx]).Length < 13)
                    {
                        // "12345" becomes eight zeros followed by "12345", 13 characters in all;
                        // codes of 13 or more characters are left as they are.
                        dr[keyIndx] = "0000000000000".Substring(((string)dr[keyIndx]).Length) + (string)dr[keyIndx];
                    }
                }
            }
        }

        public void ProcessIRI2UPC(DataTable productTable) //this is to support data sources that will contain IRI codes in UPC fields (some standard data sources)
        {
            string keyCode = KeyCode();
            if (productTable.Columns.OfType<DataColumn>().Any(clm => clm.ColumnName == keyCode))
            {
                int keyIndx = productTable.Columns.IndexOf(productTable.Columns.OfType<DataColumn>().First(clm => clm.ColumnName == keyCode));

                // Each non-empty string in the key column is replaced by the result of
                // SpannerFunctions.IRI2UPC.
                foreach (DataRow dr in productTable.Rows.OfType<DataRow>().Where(dr => !Convert.IsDBNull(dr[keyIndx]) && (dr[keyIndx] is string) && !string.IsNullOrEmpty((string)dr[keyIndx])))
                {
                    dr[keyIndx] = SpannerFunctions.IRI2UPC((string)dr[keyIndx]);
                }
            }
        }

        /// <summary>
        /// Returns a new dictionary on each call that maps two-letter codes to property names, such
        /// as "UP" to "UPC" and "HT" to "Height".
        /// </summary>
        public Dictionary<string, string> TwoLetterProperties()
        {
            return new Dictionary<string, string>() {
                { "ID", "ID" },
                { "UP", "UPC" },
                { "NM", "Name" },
                { "IO", "ImageOverride" },
                { "UM", "UnitOfMeasurement" },
                { "SI", "ShapeID" },
                { "TS", "TrayShapeID" },
                { "CS", "CaseShapeID" },
                { "OS", "OtherShapeID" },
                { "SU", "SpannerUPC" },
                { "MA", "Matches" },
                { "CL", "Classifications" },
                { "CO", "Colour" },
                { "BC", "BorderColour" },
                { "DM", "DefaultMerchandisingStyle" },
                { "HT", "Height" },
                { "WD", "Width" },
                { "DP", "Depth" },
                { "HL", "HoleFromLeft" },
                { "HP", "HoleFromTop" },
                { "TH", "TrayHeight" },
                { "TW", "TrayWidth" },
                { "TD", "TrayDepth" },
                { "CH", "CaseHeight" },
                { "CW", "CaseWidth" },
                { "CD", "CaseDepth" },
                { "OH", "OtherHeight" },
                { "OW", "OtherWidth" },
                { "OD", "OtherDepth" },
                { "SH", "SqueezeHeight" },
                { "SW", "SqueezeWidth" },
                { "SD", "SqueezeDepth" },
                { "NH", "NestHeight" },
                { "NW", "NestWidth" },
                { "ND", "NestDepth" },
                { "BT", "BorderThickness" },
                { "PS", "ProductSize" },
                { "TV", "TrayHigh" },
                { "TA", "TrayWide" },
                { "TB", "TrayDeep" },
                { "TC", "TrayCount" },
                { "CV", "CaseHigh" },
                { "CA", "CaseWide" },
                { "CB", "CaseDeep" },
                { "CC", "CaseCount" },
                { "OA", "OtherWide" },
                { "OB", "OtherDeep" },
                { "OV", "OtherHigh" },
                { "OC", "OtherCount" },
                { "MS", "MaxStack" },
                { "TK", "MaxTrayStack" },
                { "CK", "MaxCaseStack" },
                { "OK", "MaxOtherStack" }
            };
        }
    }
}
