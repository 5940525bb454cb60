/*
 * Exports a batch of products to a product library, either by upserting rows into a SQLite
 * database file or by writing one text file per product into a folder, and then updates the
 * in-memory DataTable and each ProductObj to match. Both exports use the same fixed list of
 * standard property names and the columns that the open ProductLibrary window hides. For each
 * field they read the value from the product's existing DataRow when that column is hidden, and
 * otherwise from the ProductObj or a blank. A tuple's DataRow is null for a product not yet in the
 * table, and that null later chooses between AddDataRow and UpdateDataRow. The first product's
 * classification headings set the heading layout for the whole batch.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Data.Sqlite;

using MathNet.Numerics;

using Microsoft.Win32;

namespace Spanner2
{
    public partial class ProductLibraryInterfaceObj : INotifyPropertyChanged
    {
        /// <summary>
        /// Upserts every product in one transaction with a single prepared statement whose
        /// parameters are refilled for each row. The DataTable and products are updated only after
        /// the commit succeeds. Any exception, including one thrown partway through the rows,
        /// leaves the transaction uncommitted and is passed to ProcessError.
        /// </summary>
        public void ExportToSQLite(DataTable dataTable, List<Tuple<ProductObj, string, DataRow>> productsKeysDataRows)
        {
            try
            {
                // The export runs only when there is at least one product and ReplacedFilePath
                // names an existing file ending in ".db". The suffix check is case-sensitive, so a
                // path ending in ".DB" silently does nothing.
                if (productsKeysDataRows.Count > 0 && ReplacedFilePath.EndsWith(".db") && File.Exists(ReplacedFilePath))
                {
                    string cs;

                    cs = $"Data Source={ReplacedFilePath}";

                    // noSpace turns a library field name into a SQL column and parameter suffix,
                    // so "Pack Size" becomes column C_PackSize and parameter $c_PackSize. The
                    // spanner name is the key used to fill the value.
                    var fieldMapping = fieldMaps
                    .Select(fm => new
                    {
                        LibraryName = fm.LibraryName,
                        noSpace = fm.LibraryName.Replace(" ", string.Empty),
                        spanner = fm.SpannerName
                    }).ToList();
                    
                    // The hidden column names come from the ProductLibrary window's own table.
                    // Indexes for them are then looked up in the dataTable argument, so each
                    // hidden name must exist there or the First calls below throw.
                    List<string> standardPropertyColumns = StandardPropertyColumns();
                    List<string> hiddenColumns = HiddenColumns();

                    // This list follows the order of standardPropertyColumns, and the parameter
                    // loop further down depends on that order.
                    List<PropertyInfo> propertyInfo = standardPropertyColumns.Select(pc => typeof(ProductObj).GetProperty(pc)).ToList();
                    // GroupJoin yields one result per property, in property order. A property
                    // whose name is not a hidden column gets -1, meaning "read from the
                    // ProductObj". A hidden one gets its column index in dataTable, meaning "read
                    // from the existing DataRow".
                    List<(PropertyInfo, int)> stndPropertyID = propertyInfo
                        .GroupJoin(
                            hiddenColumns,
                            p => p.Name,           // outer key
                            hc => hc,              // inner key
                            (p, hc) =>
                            {
                                if (!hc.Any())
                                {
                                    return (p, -1);
                                }
                                else
                                {
                                    return (p, dataTable.Columns.IndexOf(dataTable.Columns.OfType<DataColumn>().First(c => c.ColumnName == p.Name)));
                                }
                            })
                        .ToList();

                    // Each entry is (spanner name, index into the product's Classifications or -1,
                    // index of a hidden DataTable column or -1).
                    List<(string, int, int)> classHeadingIndexes = new List<(string, int, int)>();


                    // Only the first product's Doc is consulted, so every product in the batch is
                    // assumed to share its heading order. A heading with no field map is skipped
                    // and never exported.
                    for (int i = 0; i < productsKeysDataRows[0].Item1.Doc.ClassificationHeadings.Count; i++)
                    {
                        var fm = fieldMapping.FirstOrDefault(fm => fm.spanner == productsKeysDataRows[0].Item1.Doc.ClassificationHeadings[i]);

                        if (fm != null)
                        {
                            if (hiddenColumns.Contains(productsKeysDataRows[0].Item1.Doc.ClassificationHeadings[i]))
                            {
                                classHeadingIndexes.Add(new(fm.spanner, i, dataTable.Columns.IndexOf(dataTable.Columns.OfType<DataColumn>().First(clm => clm.ColumnName == productsKeysDataRows[0].Item1.Doc.ClassificationHeadings[i]))));
                            }
                            else
                            {
                                classHeadingIndexes.Add(new(fm.spanner, i, -1));
                            }
                        }
                    }
                    
                    // Field maps whose spanner name is not one of the headings can still be filled
                    // from a same-named DataTable column. With a heading index of -1, they become
                    // an empty string for products that have no DataRow.
                    foreach (string mssingMap in fieldMaps.Select(fm => fm.SpannerName).Except(productsKeysDataRows[0].Item1.Doc.ClassificationHeadings))
                    {
                        DataColumn col = dataTable.Columns.OfType<DataColumn>().FirstOrDefault(z => z.ColumnName == mssingMap);
                        if (col != null)
                        {
                            classHeadingIndexes.Add(new(mssingMap, -1, dataTable.Columns.IndexOf(col)));
                        }
                    }

                    // The sign marks where Matches comes from. Hidden column 5 gives 5, which is
                    // read from the DataRow. A visible column 5 gives -5, which is rebuilt from
                    // ExportMatchesFor. A table without a Matches column makes First throw.
                    int mtchIndex = hiddenColumns.Contains("Matches") ? dataTable.Columns.IndexOf(dataTable.Columns.OfType<DataColumn>().First(c => c.ColumnName == "Matches")) : -dataTable.Columns.IndexOf(dataTable.Columns.OfType<DataColumn>().First(c => c.ColumnName == "Matches"));

                    // The sequence map is only used after the commit, to add or update the
                    // DataTable rows.
                    List<Tuple<PropertyInfo, string, int>> sequenceMap = UpdateSequence(dataTable);

                    // The parts are joined with spaces into one statement, for example "INSERT
                    // INTO t ( ID, UPC, …, C_PackSize, Matches) VALUES ( $iD, $uPC, …,
                    // $c_PackSize, $matches) ON CONFLICT(ID) DO UPDATE SET UPC = excluded.UPC, …
                    // Matches = excluded.Matches;". Column order and value order must stay in
                    // step.
                    List<string> inserSqlParts = new()
                            {
                                "INSERT INTO",
                                tableID,
                                "("
                            };

                    standardPropertyColumns.ForEach(s => inserSqlParts.Add(s + ","));

                    foreach (var fm in fieldMapping)
                    {
                        inserSqlParts.Add($"C_{fm.noSpace}" + ",");

                    }

                    inserSqlParts.Add("Matches)");
                    inserSqlParts.Add("VALUES (");

                    // The parameter name is the column name with its first letter lowered, so "ID"
                    // becomes $iD and "Name" becomes $name. The parameter loop below builds the
                    // same names, and the two must agree.
                    standardPropertyColumns.ForEach(s => inserSqlParts.Add($"${char.ToLower(s[0]) + s.Substring(1)}" + ","));

                    foreach (var fm in fieldMapping)
                    {
                        inserSqlParts.Add($"$c_{fm.noSpace}" + ",");
                    }

                    inserSqlParts.Add("$matches)");


                    // ID is the conflict key, so Skip(1) leaves it out of the update list. This
                    // relies on ID being first in StandardPropertyColumns.
                    inserSqlParts.Add("ON CONFLICT(ID) DO UPDATE SET");

                    standardPropertyColumns.Skip(1).ToList().ForEach(s => inserSqlParts.Add($"{s} = excluded.{s},"));

                    foreach (var fm in fieldMapping)
                    {
                        inserSqlParts.Add($"C_{fm.noSpace} = excluded.C_{fm.noSpace},");
                    }

                    inserSqlParts.Add("Matches = excluded.Matches;");

                    // The keys are standard property names, spanner names and "Matches".
                    // Dictionary.Add throws on a repeated key, so a spanner name equal to a
                    // property name or to "Matches" aborts the export through the outer catch.
                    Dictionary<string, SqliteParameter> dctSQLiteParameters = new Dictionary<string, SqliteParameter>();
                    // Counts rows affected as reported by ExecuteNonQuery. It only gates the
                    // in-memory update after the commit.
                    int intWritten = 0;

                    using (var connection = new SqliteConnection(cs))
                    {
                        connection.Open();

                        using (var transaction = connection.BeginTransaction())
                        {
                            var command = connection.CreateCommand();
                            command.Transaction = transaction;
                            command.CommandText = string.Join(" ", inserSqlParts);

                            // The SQLite storage type is chosen from the CLR property type name.
                            // Int32, Int64 and Boolean are stored as integers, Double as real, and
                            // String and every other type as text.
                            foreach (PropertyInfo mthdInfo in propertyInfo)
                            {
                                switch (mthdInfo.PropertyType.Name)
                                {
                                    case "String":
                                        dctSQLiteParameters.Add(mthdInfo.Name, command.Parameters.Add($"${char.ToLower(mthdInfo.Name[0]) + mthdInfo.Name.Substring(1)}", SqliteType.Text));
                                        break;
                                    case "Int32":
                                    case "Int64":
                                    case "Boolean":
                                        dctSQLiteParameters.Add(mthdInfo.Name, command.Parameters.Add($"${char.ToLower(mthdInfo.Name[0]) + mthdInfo.Name.Substring(1)}", SqliteType.Integer));
                                        break;
                                    case "Double":
                                        dctSQLiteParameters.Add(mthdInfo.Name, command.Parameters.Add($"${char.ToLower(mthdInfo.Name[0]) + mthdInfo.Name.Substring(1)}", SqliteType.Real));
                                        break;
                                    default:
                                        dctSQLiteParameters.Add(mthdInfo.Name, command.Parameters.Add($"${char.ToLower(mthdInfo.Name[0]) + mthdInfo.Name.Substring(1)}", SqliteType.Text));
                                        break;
                                }
                            }

                            foreach (var fm in fieldMapping)
                            {
                                dctSQLiteParameters.Add(fm.spanner, command.Parameters.Add($"$c_{fm.noSpace}", SqliteType.Text));
                            }

                            dctSQLiteParameters.Add("Matches", command.Parameters.Add($"$matches", SqliteType.Text));

                            // The command is prepared once. Each product then only replaces the
                            // parameter values before executing.
                            command.Prepare();
                            foreach (var ds in productsKeysDataRows)
                            {
                                foreach (var sph in stndPropertyID)
                                {
                                    // A new product, with no DataRow, or a column that is not
                                    // hidden takes its value from the ProductObj through
                                    // reflection. A null value is written as an empty string.
                                    if (ds.Item3 == null || sph.Item2 < 0)
                                    {
                                        object value = sph.Item1.GetValue(ds.Item1);
                                        if (value == null)
                                        {
                                            dctSQLiteParameters[sph.Item1.Name].Value = string.Empty;
                                        }
                                        else
                                        {
                                            if (value is ObservableCollection<string> osc)
                                            {
                                                // Collections are flattened by dropping null or
                                                // empty items, trimming the rest and joining them
                                                // with "º". For example, {" a ", "", "b"} becomes
                                                // "aºb".
                                                dctSQLiteParameters[sph.Item1.Name].Value = string.Join("º", osc.Where(s => !string.IsNullOrEmpty(s)).Select(s => s.Trim()));
                                            }
                                            else
                                            {
                                                dctSQLiteParameters[sph.Item1.Name].Value = value;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // A hidden column's value is copied as stored in the
                                        // existing row, which may be DBNull.
                                        dctSQLiteParameters[sph.Item1.Name].Value = ds.Item3[sph.Item2];
                                    }
                                }
                                
                                foreach ((string, int, int) fmch in classHeadingIndexes)
                                {
                                    // Without a usable DataRow column, the value comes from the
                                    // product's Classifications at the heading index. An unmapped
                                    // heading (-1) gives an empty string.
                                    if (ds.Item3 == null || fmch.Item3 < 0)
                                    {
                                        dctSQLiteParameters[fmch.Item1].Value = fmch.Item2 < 0 ? string.Empty : ds.Item1.Classifications[fmch.Item2];
                                    }
                                    else
                                    {
                                        dctSQLiteParameters[fmch.Item1].Value = ds.Item3[fmch.Item3];
                                    }
                                }

                                // Matches that are not hidden are rebuilt from ExportMatchesFor.
                                // Whitespace-only entries are dropped and the rest are joined
                                // untrimmed with "º".
                                if (mtchIndex < 0)
                                {
                                    string[] arrMatches = ExportMatchesFor(ds.Item1).ToArray();

                                    dctSQLiteParameters["Matches"].Value = string.Join("º", arrMatches.Where(s => s.Trim().Length > 0));
                                }
                                else
                                {
                                    dctSQLiteParameters["Matches"].Value = ds.Item3[mtchIndex];
                                }

                                // Both new inserts and conflict updates count toward intWritten.
                                intWritten += command.ExecuteNonQuery();
                            }
                            // The whole batch is committed at once. If an exception is thrown
                            // before this point, disposing the transaction rolls back every row
                            // written so far.
                            transaction.Commit();
                            
                        }
                    }

                    // The in-memory state changes only when the database reported at least one
                    // affected row. The DataTable and each product are then updated to match.
                    if (intWritten > 0)
                    {
                        foreach (var ds in productsKeysDataRows)
                        {
                            if (ds.Item3 == null)
                            {
                                AddDataRow(dataTable, sequenceMap, ds.Item1);
                            }
                            else
                            {
                                UpdateDataRow(ds.Item3, sequenceMap, ds.Item1);
                            }
                            ds.Item1.Library = name;
                            ds.Item1.libraryTime = DateTime.Now;
                            // The product is stamped with this library's name and the export time,
                            // and its matches are flagged as exported.
                            MarkMatchesExported(ds.Item1);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including the guard-free First lookups above, is reported through
                // the shared error handler rather than rethrown.
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Returns a new list on each call, so callers may modify it. Each of the 50 names is used
        /// as a ProductObj property name, a SQLite column name and the base of a parameter name. ID
        /// must stay first because the upsert skips the first entry as its conflict key.
        /// </summary>
        public List<string> StandardPropertyColumns()
        {
            return new List<string>()
            {
                "ID",
                "UPC",
                "Name",
                "Height",
                "Width",
                "Depth",
                "MaxStack",
                "TrayHeight",
                "TrayWidth",
                "TrayDepth",
                "TrayHigh",
                "TrayWide",
                "TrayDeep",
                "TrayCount",
                "MaxTrayStack",
                "CaseHeight",
                "CaseWidth",
                "CaseDepth",
                "CaseHigh",
                "CaseWide",
                "CaseDeep",
                "CaseCount",
                "MaxCaseStack",
                "ImageOverride",
                "Colour",
                "BorderColour",
                "UnitOfMeasurement",
                "DefaultMerchandisingStyle",
                "HoleFromLeft",
                "HoleFromTop",
                "OtherHeight",
                "OtherWidth",
                "OtherDepth",
                "SqueezeHeight",
                "SqueezeWidth",
                "SqueezeDepth",
                "NestHeight",
                "NestWidth",
                "NestDepth",
                "BorderThickness",
                "ProductSize",
                "OtherWide",
                "OtherDeep",
                "OtherHigh",
                "OtherCount",
                "MaxOtherStack",
                "ShapeID",
                "TrayShapeID",
                "CaseShapeID",
                "OtherShapeID"
            };
        }
        /// <summary>
        /// Returns an empty list when no ProductLibrary window is open or its view has no table.
        /// Otherwise it returns the names of columns whose ColumnMapping is Hidden in the first
        /// such window.
        /// </summary>
        public List<string> HiddenColumns()
        {
            List<string> hiddenColumnNames = new List<string>();
            if (Application.Current.Windows.OfType<ProductLibrary>().Count() > 0)
            {
                ProductLibrary pl = Application.Current.Windows.OfType<ProductLibrary>().First();
                if (pl.ProductView != null)
                {
                    if (pl.ProductView.Table != null)
                    {
                        DataTable dataTable = pl.ProductView.Table;
                        hiddenColumnNames.AddRange(dataTable.Columns.OfType<DataColumn>().Where(clmn => clmn.ColumnMapping == MappingType.Hidden).Select(clmn => clmn.ColumnName));
                    }
                }

            }

            return hiddenColumnNames;
        }

        /// <summary>
        /// Writes one text file per product into the folder at ReplacedFilePath and updates the
        /// DataTable and product after each successful write. Per-product failures are collected
        /// into a log file instead of stopping the loop. The progress bar is advanced every ten
        /// products and reset to 0 at the end or on any outer failure, and outer exceptions are
        /// swallowed.
        /// </summary>
        public void ExportToFolder(DataTable dataTable, List<Tuple<ProductObj, string, DataRow>> productsKeysDataRows, ProgressBar progressBar)
        {
            try
            {
                if (productsKeysDataRows.Count > 0)
                {
                    List<string> standardPropertyColumns = StandardPropertyColumns();
                    List<string> hiddenColumns = HiddenColumns();

                    List<PropertyInfo> propertyInfo = standardPropertyColumns.Select(pc => typeof(ProductObj).GetProperty(pc)).ToList();
                    // Unlike the SQLite export, a column that is not hidden yields (null, -1). A
                    // null PropertyInfo later means "no DataRow value", and the ProductObj is then
                    // left to the file builder.
                    List<(PropertyInfo, int)> stndPropertyID = propertyInfo
                        .GroupJoin(
                            hiddenColumns,
                            p => p.Name,           // outer key
                            hc => hc,              // inner key
                            (p, hc) =>
                            {
                                if (!hc.Any())
                                {
                                    return (null, -1);
                                }
                                else
                                {

                                    return (p, dataTable.Columns.IndexOf(dataTable.Columns.OfType<DataColumn>().First(c => c.ColumnName == p.Name)));
                                }
                            })
                        .ToList();

                    // These three lists are parallel, with one entry per mapped heading: the
                    // library name, the heading index, and (heading index, hidden column index),
                    // or (-1, -1) when the heading is not a hidden column.
                    List<string> colheadingsForExport = new List<string>();
                    List<int> colheadingsIDForExport = new List<int>();

                    List<(int, int)> hiddenColumnsRequired = new List<(int, int)>();

                    for (int i = 0; i < productsKeysDataRows[0].Item1.Doc.ClassificationHeadings.Count; i++)
                    {

                        ProductLibraryFieldObj plf = FieldMaps.FirstOrDefault(fm => fm.SpannerName == productsKeysDataRows[0].Item1.Doc.ClassificationHeadings[i]);

                        if (plf != null)
                        {
                            colheadingsForExport.Add(plf.LibraryName);
                            colheadingsIDForExport.Add(i);
                            //Test column exists in dataTable
                            if (hiddenColumns.Contains(productsKeysDataRows[0].Item1.Doc.ClassificationHeadings[i]))
                            {
                                hiddenColumnsRequired.Add(new(i, dataTable.Columns.IndexOf(dataTable.Columns.OfType<DataColumn>().First(clm => clm.ColumnName == productsKeysDataRows[0].Item1.Doc.ClassificationHeadings[i]))));
                            }
                            else
                            {
                                hiddenColumnsRequired.Add(new(-1, -1));

                            }
                        }

                    }
                    // Here -1 simply means Matches is not hidden. A missing Matches column does
                    // not throw unless it is listed as hidden.
                    int hiddenColumnsMatchesRequired = hiddenColumns.Contains("Matches") ? dataTable.Columns.IndexOf(dataTable.Columns.OfType<DataColumn>().First(c => c.ColumnName == "Matches")) : -1;

                    List<Tuple<PropertyInfo, string, int>> sequenceMap = UpdateSequence(dataTable);

                    string ftp = ReplacedFilePath;
                    List<string> errorLogLines = new List<string>();

                    int written = 0;
                    // A double denominator keeps the progress fraction from truncating in integer
                    // division.
                    double denom = Convert.ToDouble(productsKeysDataRows.Count);

                    foreach (var ds in productsKeysDataRows)
                    {
                        // The product ID is turned into a file name with unsafe characters
                        // replaced by '_'. Two IDs that map to the same name write the same file.
                        string safeFile = FileHelpers.GetSafeFilename(ds.Item1.ID, '_');

                        // The row always has one slot per standard column, one per mapped heading
                        // and one for Matches. A product with no DataRow gets that many nulls.
                        List<string> oneRow = new List<string>(standardPropertyColumns.Count + colheadingsForExport.Count + 1);
                        if (ds.Item3 == null)
                        {
                            for (int k = 0; k < standardPropertyColumns.Count + colheadingsForExport.Count + 1; k++)
                            {
                                oneRow.Add(null);
                            }
                        }
                        else
                        {
                            // stndPropertyID has one entry per standard column in the same order,
                            // so index j lines up with standardPropertyColumns.
                            for (int j = 0; j < standardPropertyColumns.Count; j++)
                            {

                                if (stndPropertyID[j].Item1 == null)
                                {
                                    oneRow.Add(null);
                                }
                                else
                                {
                                    object val = ds.Item3.ItemArray[stndPropertyID[j].Item2];
                                    if (val is DBNull)
                                    {
                                        oneRow.Add(null);
                                    }
                                    else
                                    {
                                        if (val is string vs)
                                        {
                                            oneRow.Add(vs);
                                        }
                                        else if (val is bool vb)
                                        {
                                            oneRow.Add(vb.ToString());
                                        }
                                        else if (val is int vi)
                                        {
                                            // Numbers are formatted with the invariant culture so
                                            // the decimal separator does not follow the user's
                                            // locale.
                                            oneRow.Add(vi.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                        }
                                        else if (val is double vd)
                                        {
                                            // Int64 properties held as doubles in the table are
                                            // scaled to integers according to the measurement
                                            // system. For example, 12.5 with "mm" becomes 12500,
                                            // and 1.5 with the inch default becomes 38100.
                                            // Convert.ToInt64 rounds to the nearest whole number,
                                            // with halves going to the even value.
                                            if (stndPropertyID[j].Item1.PropertyType.Name == "Int64")
                                            {
                                                long vl;
                                                switch (MainWindow.SharedApp.measurementSystem)
                                                {
                                                    case "mm":
                                                        vl = Convert.ToInt64(vd * 1000d);
                                                        break;
                                                    case "mcm":
                                                    case "cm":
                                                        vl = Convert.ToInt64(vd * 10000d);
                                                        break;
                                                    default:
                                                        vl = Convert.ToInt64(vd * 25400d);
                                                        break;
                                                }

                                                oneRow.Add(vl.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                            }
                                            else
                                            {
                                                oneRow.Add(vd.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                            }
                                        }
                                        else
                                        {
                                            oneRow.Add(val.ToString());
                                        }
                                    }
                                }
                            }

                            // Hidden heading values are kept only when they are strings. Any other
                            // type, including DBNull, becomes null.
                            for (int j = 0; j < hiddenColumnsRequired.Count; j++)
                            {
                                if (hiddenColumnsRequired[j].Item1 < 0)
                                {
                                    oneRow.Add(null);
                                }
                                else
                                {
                                    if (ds.Item3.ItemArray[hiddenColumnsRequired[j].Item2] is string col)
                                    {
                                        oneRow.Add(col);
                                    }
                                    else
                                    {
                                        oneRow.Add(null);
                                    }
                                }

                            }
                            // The Matches slot is null when Matches is not hidden or its cell is
                            // not a string. An empty string is kept as empty, not as null.
                            if (hiddenColumnsMatchesRequired < 0)
                            {
                                oneRow.Add(null);
                            }
                            else
                            {
                                if ((ds.Item3[hiddenColumnsMatchesRequired] is string mtchs))
                                {
                                    if (mtchs.Length == 0)
                                    {
                                        oneRow.Add(string.Empty);
                                    }
                                    else
                                    {
                                        oneRow.Add(mtchs);
                                    }
                                }
                                else
                                {
                                    oneRow.Add(null);
                                }
                            }
                        }
                        // The last argument passed to the file builder is the hidden Matches
                        // cell's string. It is null when there is no DataRow, Matches is not
                        // hidden, or the cell is not a string.
                        string strUPC;
                        if (hiddenColumnsMatchesRequired > -1)
                        {
                            if (ds.Item3 != null)
                            {
                                if (ds.Item3[hiddenColumnsMatchesRequired] is string mtchs)
                                {
                                    strUPC = mtchs;
                                }
                                else
                                {
                                    strUPC = null;
                                }
                            }
                            else
                            {
                                strUPC = null;
                            }
                        }
                        else
                        {
                            strUPC = null;
                        }

                        // The file lines are built from the product, its properties, the folder
                        // path, the heading layout and the prepared row values.
                        string[] folderLibraryProductStrings = FolderLibraryProductStrings(
                            ds.Item1,
                            propertyInfo,
                            ftp,
                            colheadingsForExport,
                            colheadingsIDForExport,
                            oneRow,
                            strUPC);

                        try
                        {
                            // The file is written to "<folder>\<safe ID>.txt". The DataTable row
                            // and product fields below are updated only if this write does not
                            // throw.
                            FileHelpers.WriteAllLinesAtomic($"{ftp}\\{safeFile}.txt", folderLibraryProductStrings);
                            Thread.Sleep(1);
                            if (ds.Item3 == null)
                            {
                                AddDataRow(dataTable, sequenceMap, ds.Item1);
                            }
                            else
                            {
                                UpdateDataRow(ds.Item3, sequenceMap, ds.Item1);
                            }
                            ds.Item1.Library = name;
                            ds.Item1.libraryTime = DateTime.Now;
                            MarkMatchesExported(ds.Item1);
                        }
                        catch (IOException ex)
                        {
                            errorLogLines.Add(ex.Message);
                            if (ex.StackTrace != null)
                            {
                                errorLogLines.Add(ex.StackTrace);
                            }

                        }
                        catch (Exception ex)
                        {
                            errorLogLines.Add(ex.Message);
                            if (ex.StackTrace != null)
                            {
                                errorLogLines.Add(ex.StackTrace);
                            }
                        }
                        // The bar is updated synchronously at Render priority after every tenth
                        // product. For example, with 25 products and a maximum of 100, it shows 40
                        // and then 80, and the last five products do not move it before the reset.
                        if ((++written) % 10 == 0)
                        {
                            progressBar.Dispatcher.Invoke(() => progressBar.Value = progressBar.Maximum * written / denom, DispatcherPriority.Render);
                        }
                    }
                    // The log is written only if some product failed. It starts with four header
                    // lines (time, entry assembly version, OS and runtime) followed by the
                    // collected messages.
                    if (errorLogLines.Count > 0)
                    {
                        List<int> assemblyVersion = new List<int>()
                        {
                            Assembly.GetEntryAssembly().GetName().Version.Major,
                            Assembly.GetEntryAssembly().GetName().Version.Minor,
                            Assembly.GetEntryAssembly().GetName().Version.Build,
                            Assembly.GetEntryAssembly().GetName().Version.Revision,
                        };
                        errorLogLines.Insert(0, $"Error date-time: {DateTime.Now.ToLongDateString()}, {DateTime.Now.ToLongTimeString()}");
                        errorLogLines.Insert(1, "Spanner v" + string.Join(".", assemblyVersion.Select(vn => vn.ToString())));
                        errorLogLines.Insert(2, $"OSVersion: {Environment.OSVersion.VersionString}");
                        errorLogLines.Insert(3, $"FrameworkDescription: {RuntimeInformation.FrameworkDescription}");

                        // WriteAllText replaces any earlier log. If the Spanner folder under
                        // LocalApplicationData does not exist, this throws and falls into the
                        // outer catch.
                        File.WriteAllText(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Spanner\ExportFolder.log", string.Join("\r\n", errorLogLines));
                    }
                    progressBar.Value = 0;
                }
            }
            catch
            {
                // Unlike the SQLite export, any exception here is swallowed after only resetting
                // the progress bar.
                progressBar.Value = 0;
            }
        }
    }
}
