/*
 * Builds a product DataTable from one of three sources: a form POST to the configured site, a
 * SQLite database file, or a folder of key=value text files. The SQLite and folder readers share
 * one column layout: the fixed first property columns, then one string column per field map, then
 * the remaining property columns, each typed by ColumnFromPropertyName. A name-to-index dictionary
 * fills one object array per row, so values land by position rather than through NewRow. Both
 * readers divide Int64 values by a factor picked from the measurement system, and failures are
 * logged under the local application data folder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

using Microsoft.Data.Sqlite;

using Application = System.Windows.Application;

namespace Spanner2
{
    public partial class ProductLibraryInterfaceObj : INotifyPropertyChanged
    {
        /// <summary>
        /// Returns null when aspSite or guid is unset, when the server answers with a non-success
        /// status, or when any step throws. Only a success response is parsed: its JSON body is
        /// read as a list of strings and passed to the List&lt;string&gt; overload of this method.
        /// </summary>
        public async Task<DataTable> ProductTableFromOnline()
        {
            try
            {
                // Both settings must be non-empty before any request is sent. Otherwise the method
                // falls through to the final return null without touching the network.
                if (!string.IsNullOrEmpty(Spanner2.Properties.Settings.Default.aspSite) &&
                    !string.IsNullOrEmpty(Spanner2.Properties.Settings.Default.guid))
                {
                    // Form fields for the POST body. "i" is built from the product of the two
                    // installation numbers, as Base64 with '=' padding stripped and then passed
                    // through MixString. "g" is the stored guid, "n" is tableID, and "rg" is the
                    // result of GuidToRealGuid on the stored guid.
                    Dictionary<string, string> guidRealGuid = new Dictionary<string, string>() {
                        { "i", MainWindow.SharedApp.MixString(Convert.ToBase64String(BitConverter.GetBytes(MainWindow.SharedApp.installationNo1 * MainWindow.SharedApp.installationNo2)).Replace("=", string.Empty)) },
                        { "g", Spanner2.Properties.Settings.Default.guid },
                        { "n", tableID },
                        { "rg", ToolkitFunctions.GuidToRealGuid(Spanner2.Properties.Settings.Default.guid) }
                    };
                    // Only the first custom command starting with "guid" (any case) is used. The
                    // text after those four characters is trimmed and sent as "ovr", so "GUID abc
                    // " sends "abc". Add is called once, so a duplicate key cannot arise here.
                    if (customCommands.Any(cc => cc.StartsWith("guid", StringComparison.OrdinalIgnoreCase)))
                    {
                        string ovr = customCommands.First(cc => cc.StartsWith("guid", StringComparison.OrdinalIgnoreCase)).Substring(4).Trim();
                        guidRealGuid.Add("ovr", ovr);
                    }
                    string requestUri = Spanner2.Properties.Settings.Default.aspSite + "/products";

                    HttpResponseMessage httpResponse = await App.WebClient.PostAsync(requestUri, new FormUrlEncodedContent(guidRealGuid));
                    if (httpResponse.IsSuccessStatusCode)
                    {
                        List<string> results = await httpResponse.Content.ReadFromJsonAsync<List<string>>();
                        return ProductTableFromOnline(results);
                    }
                    // The body of a failed response is read but not kept, and the method then
                    // returns null.
                    await httpResponse.Content.ReadAsStringAsync();
                }
            }
            catch (Exception exc)
            {
                // WriteAllText replaces the log on each failure, so it only holds the latest
                // exception, tagged with this library's name.
                File.WriteAllText(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Spanner\ReadMySQL.log", $"MySQL Library Name = {name}\r\n{exc.Message}\r\n{exc.StackTrace}");
            }
            return null;
        }

        /// <summary>
        /// Wraps a SQL identifier in double quotes and doubles any embedded double quote, so ab"c
        /// becomes "ab""c". A null identifier becomes the empty quoted name "".
        /// </summary>
        private static string QuoteIdentifier(string identifier)
        {
            return "\"" + (identifier ?? string.Empty).Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Reads the product table named tableID from a SQLite file. Before selecting, it creates
        /// the table if absent and adds or drops columns so the file matches the current field maps
        /// and property lists. The outer catch returns null silently for errors while building the
        /// CREATE text. The inner catch logs, shows a message box and returns null.
        /// </summary>
        public DataTable ProductTableFromSQLite(string sQLiteDBPath)
        {
            // The path must end in ".db" with this exact case, so "shop.DB" or a null path returns
            // null before any file is opened.
            if (string.IsNullOrEmpty(sQLiteDBPath) || !sQLiteDBPath.EndsWith(".db")) return null;
            try
            {
                string connectionString = "Data Source=" + sQLiteDBPath;

                // The CREATE statement is assembled as fragments joined by spaces. ID, UPC, Name
                // and the three main dimensions come first, then one quoted C_ column per field
                // map. Spaces are removed from the library name there, so "Shelf Ref" becomes
                // "C_ShelfRef".
                List<string> createTableCommand = new List<string>() {
                    "CREATE TABLE IF NOT EXISTS",
                    QuoteIdentifier(tableID),
                    "(",
                    "ID TEXT PRIMARY KEY,",
                    "UPC TEXT,",
                    "Name TEXT,",
                    "Height REAL,", "Width REAL,", "Depth REAL,"
                };
                foreach (ProductLibraryFieldObj plfo in fieldMaps)
                    createTableCommand.Add(QuoteIdentifier("C_" + plfo.LibraryName.Replace(" ", string.Empty)) + " TEXT,");
                List<string> fpCols = FirstPropertyColumns();
                List<string> remains = RemainingPropertyColumns();
                // SQLite column affinity follows the ProductObj property type. Int32, Int64 and
                // Boolean map to INTEGER, Double to REAL, and String or any other type to TEXT. A
                // name with no matching property makes GetProperty return null, and the outer
                // catch then turns that into null.
                foreach (string s in remains)
                {
                    switch (typeof(ProductObj).GetProperty(s).PropertyType.Name)
                    {
                        case "String":
                            createTableCommand.Add(s + " TEXT,");
                            break;
                        case "Int32":
                        case "Int64":
                        case "Boolean":
                            createTableCommand.Add(s + " INTEGER,");
                            break;
                        case "Double":
                            createTableCommand.Add(s + " REAL,");
                            break;
                        default:
                            createTableCommand.Add(s + " TEXT,");
                            break;
                    }
                }
                // Every fragment after the opening parenthesis ends in a comma, so the final comma
                // is cut here before ");" is appended.
                if (createTableCommand[createTableCommand.Count - 1].EndsWith(","))
                {
                    createTableCommand[createTableCommand.Count - 1] = createTableCommand[createTableCommand.Count - 1].Substring(0, createTableCommand[createTableCommand.Count - 1].Length - 1);
                }
                try
                {
                    DataTable dt = new DataTable();
                    // Column order fixes the indices: first property columns take 0..5, field-map
                    // columns follow, and the remaining properties come last. columnIndices
                    // records each position so reads can index the value array directly.
                    fpCols.ForEach((s) => dt.Columns.Add(ColumnFromPropertyName(s)));
                    int indx = 0;
                    Dictionary<string, int> columnIndices = fpCols.Select(s => new KeyValuePair<string, int>(s, indx++)).ToDictionary();
                    // Each field map is kept as its library name, its space-free form and its
                    // Spanner name. The space-free form is both the SQLite column suffix and the
                    // columnIndices key.
                    List<(string library, string noSpace, string spanner)> cols = fieldMaps.Select(fm => (fm.LibraryName, fm.LibraryName.Replace(" ", string.Empty), fm.SpannerName)).ToList(); // note noSpace for use in code
                    foreach ((string library, string noSpace, string spanner) in cols)
                    {
                        dt.Columns.Add(new DataColumn(spanner, typeof(string)) { Caption = spanner });
                        // Add throws if two library names collapse to the same space-free key, or
                        // if one matches a property name. That exception reaches the logging catch
                        // below.
                        columnIndices.Add(noSpace, indx++);
                    }
                    remains.ForEach((s) => dt.Columns.Add(ColumnFromPropertyName(s)));
                    remains.ForEach((s) => columnIndices.Add(s, indx++));
                    // Union removes duplicates and keeps first-columns-then-remaining order, so
                    // each property is resolved by reflection once per call, not once per row.
                    Dictionary<string, PropertyInfo> pis = fpCols.Union(remains).Select(s => new KeyValuePair<string, PropertyInfo>(s, typeof(ProductObj).GetProperty(s))).ToDictionary(); // to avoid many reflection calls and help reduce real time occurence of this method
                    // The factor is 1000 for "mm" exactly, 10000 for any system containing "cm",
                    // and 25400 otherwise. A stored 254000 thus reads as 254 mm, 25.4 cm or 10
                    // inches.
                    double measurementConversion = MainWindow.SharedApp.measurementSystem == "mm" ? 1000d : MainWindow.SharedApp.measurementSystem.Contains("cm") ? 10000d : 25400d; // imperial is inches
                    using (SqliteConnection con = new SqliteConnection(connectionString))
                    {
                        using (SqliteCommand cmd = con.CreateCommand())
                        {
                            con.Open();
                            cmd.CommandText = string.Join(" ", createTableCommand) + ");";
                            cmd.ExecuteNonQuery();
                            List<string> existCols = new List<string>();
                            SqliteCommand sqlCmd = con.CreateCommand();
                            sqlCmd.CommandText = "PRAGMA table_info(" + QuoteIdentifier(tableID) + ");";
                            using (SqliteDataReader sqliteDataReader = sqlCmd.ExecuteReader()) // loops through the exisiting fields
                            {
                                // Field 1 of each table_info row is the column name. existCols is
                                // a snapshot taken before any ALTER below, and the add steps
                                // compare against it.
                                while (sqliteDataReader.Read())
                                    existCols.Add(sqliteDataReader.GetString(1));
                            }
                            List<string> exisLibCols = existCols.Where(s => s.StartsWith("C_")).ToList();
                            // Drops C_ columns whose library name no longer appears in fieldMaps.
                            // Data stored in a removed mapping is lost from the file.
                            foreach (string exisSQLLibCol in exisLibCols.Except(fieldMaps.Select(fm => "C_" + fm.LibraryName.Replace(" ", string.Empty))))
                            {
                                DbCommand dropLibColCmd = con.CreateCommand();
                                dropLibColCmd.CommandText = $"ALTER TABLE {QuoteIdentifier(tableID)} DROP COLUMN {QuoteIdentifier(exisSQLLibCol)};";
                                dropLibColCmd.ExecuteNonQuery();
                            }
                            // Non-library columns are kept only if they are in the first or
                            // remaining property lists, so ID, UPC, Name and the dimensions are
                            // never dropped here.
                            foreach (string exisSQLNonLibCol in existCols.Where(s => !s.StartsWith("C_")).Except(fpCols.Union(remains)))
                            {
                                DbCommand dropNonLibColCmd = con.CreateCommand();
                                dropNonLibColCmd.CommandText = $"ALTER TABLE {QuoteIdentifier(tableID)} DROP COLUMN {QuoteIdentifier(exisSQLNonLibCol)};"; // dropping pf non library fields
                                dropNonLibColCmd.ExecuteNonQuery();
                            }
                            // Adds a TEXT column for each current mapping not yet in the file.
                            // Existing rows then hold NULL there, which the read loop turns into
                            // an empty string.
                            foreach (string newMapping in fieldMaps.Select(fm => "C_" + fm.LibraryName.Replace(" ", string.Empty)).Except(exisLibCols))
                            {
                                DbCommand addLibCol = con.CreateCommand();
                                addLibCol.CommandText = $"ALTER TABLE {QuoteIdentifier(tableID)} ADD COLUMN {QuoteIdentifier(newMapping)} TEXT;";
                                addLibCol.ExecuteNonQuery();
                            }
                            // New property columns get the same affinity rules as the CREATE
                            // statement. These names come from the fixed property lists and are
                            // written unquoted.
                            foreach (string newMPFProperty in fpCols.Union(remains).Except(existCols))
                            {
                                SqliteCommand addCol = con.CreateCommand();
                                switch (typeof(ProductObj).GetProperty(newMPFProperty).PropertyType.Name)
                                {
                                    case "String":
                                        addCol.CommandText = $"ALTER TABLE {QuoteIdentifier(tableID)} ADD COLUMN {newMPFProperty} TEXT;";
                                        break;
                                    case "Int32":
                                    case "Int64":
                                    case "Boolean":
                                        addCol.CommandText = $"ALTER TABLE {QuoteIdentifier(tableID)} ADD COLUMN {newMPFProperty} INTEGER;";
                                        break;
                                    case "Double":
                                        addCol.CommandText = $"ALTER TABLE {QuoteIdentifier(tableID)} ADD COLUMN {newMPFProperty} REAL;";
                                        break;
                                    default:
                                        addCol.CommandText = $"ALTER TABLE {QuoteIdentifier(tableID)} ADD COLUMN {newMPFProperty} TEXT;";
                                        break;
                                }
                                addCol.ExecuteNonQuery();
                            }
                            SqliteCommand cmdRead = con.CreateCommand();
                            cmdRead.CommandText = "SELECT * FROM " + QuoteIdentifier(tableID) + ";";
                            // BeginLoadData suspends notifications, index upkeep and constraint
                            // checks while rows are added. EndLoadData after the loop restores
                            // them.
                            dt.BeginLoadData();
                            using (SqliteDataReader sqliteDataReader = cmdRead.ExecuteReader())
                            {
                                while (sqliteDataReader.Read())
                                {
                                    object[] vals = new object[dt.Columns.Count]; // new place for object to not interfere with each other in async concurrency
                                    foreach ((string k, PropertyInfo pi) in pis)
                                    {
                                        // Values are fetched by column name. A NULL string becomes
                                        // an empty string. A NULL number or Boolean leaves its
                                        // slot null, so the row takes the column default. Int64
                                        // values are divided by the unit factor to fit the double
                                        // column set by ColumnFromPropertyName.
                                        switch (pi.PropertyType.Name)
                                        {
                                            case "String":
                                                if (sqliteDataReader.IsDBNull(k))
                                                    vals[columnIndices[k]] = string.Empty;
                                                else
                                                    vals[columnIndices[k]] = sqliteDataReader.GetString(k);
                                                break;
                                            case "Int32":
                                                if (sqliteDataReader.IsDBNull(k)) break;
                                                vals[columnIndices[k]] = sqliteDataReader.GetInt32(k);
                                                break;
                                            case "Int64":
                                                if (sqliteDataReader.IsDBNull(k)) break;
                                                long lng = sqliteDataReader.GetInt64(k);
                                                vals[columnIndices[k]] = lng / measurementConversion; // db stores thousandths of a millimetre, returned in the unit of the measurement system
                                                break;
                                            case "Double":
                                                if (sqliteDataReader.IsDBNull(k)) break;
                                                vals[columnIndices[k]] = sqliteDataReader.GetDouble(k);
                                                break;
                                            case "Boolean":
                                                if (sqliteDataReader.IsDBNull(k)) break;
                                                vals[columnIndices[k]] = sqliteDataReader.GetBoolean(k);
                                                break;
                                            default:
                                                // Of the properties whose type has no case above,
                                                // only "Matches" is read, as text. Any other such
                                                // property stays null in the row.
                                                if (k == "Matches")
                                                {
                                                    if (sqliteDataReader.IsDBNull(k))
                                                        vals[columnIndices[k]] = string.Empty;
                                                    else
                                                        vals[columnIndices[k]] = sqliteDataReader.GetString(k);
                                                }
                                                break;
                                        }
                                    }
                                    // The C_ prefix is added back to the space-free name to read
                                    // the file column. The value goes into the column titled by
                                    // the Spanner name for that mapping.
                                    foreach ((string library, string noSpace, string spanner) in cols)
                                    {
                                        // use noSpace because I use noSpace in code or the destructuring would be ["C_" + noSpace]
                                        if (sqliteDataReader.IsDBNull("C_" + noSpace))
                                            vals[columnIndices[noSpace]] = string.Empty;
                                        else
                                            vals[columnIndices[noSpace]] = sqliteDataReader.GetString("C_" + noSpace);
                                    }
                                    dt.Rows.Add(vals);
                                }
                            }
                            dt.EndLoadData();
                            // dispose is called automatically at the end of the using
                        }
                    }
                    // AcceptChanges marks every loaded row Unchanged, so later edits count as
                    // changes against what was read from the file.
                    dt.AcceptChanges();
                    return dt;
                }
                catch (Exception exc)
                {
                    // The log is overwritten on each failure. The message box tells the user where
                    // the report was written.
                    string fpn = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Spanner\ReadSQLite.log";
                    File.WriteAllText(fpn, $"SQLite db ={sQLiteDBPath}\r\n{exc.Message}\r\n{exc.StackTrace}");
                    MessageBox.Show($"SQLite {SpannerLanguage.Error}\r\n{SpannerLanguage.Details} {SpannerLanguage._in} {SpannerLanguage.Error} {SpannerLanguage.Report}\r\n{fpn}");
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Property names that always lead the table, in this order. Both readers and the CREATE
        /// statement depend on this order for column positions.
        /// </summary>
        public List<string> FirstPropertyColumns()
        {
            return new List<string>() {
                "ID",
                "UPC",
                "Name",
                "Height",	"Width", "Depth"
            };
        }

        /// <summary>
        /// Property names placed after the field-map columns. Each must name a ProductObj property,
        /// because GetProperty on a missing name returns null and the callers then fail.
        /// </summary>
        public List<string> RemainingPropertyColumns()
        {
            return new List<string>() {
                "MaxStack",
                "TrayHeight", "TrayWidth", "TrayDepth", "TrayHigh", "TrayWide", "TrayDeep", "TrayCount", "MaxTrayStack",
                "CaseHeight", "CaseWidth", "CaseDepth", "CaseHigh", "CaseWide", "CaseDeep", "CaseCount", "MaxCaseStack",
                "ImageOverride",
                "Colour", "BorderColour",
                "UnitOfMeasurement", "DefaultMerchandisingStyle", "Matches", "HoleFromLeft", "HoleFromTop",
                "OtherHeight", "OtherWidth", "OtherDepth",
                "SqueezeHeight", "SqueezeWidth", "SqueezeDepth",
                "NestHeight", "NestWidth", "NestDepth",
                "BorderThickness", "ProductSize", "OtherWide", "OtherDeep", "OtherHigh", "OtherCount", "MaxOtherStack",
                "ShapeID", "TrayShapeID", "CaseShapeID", "OtherShapeID"
            };
        }

        /// <summary>
        /// Reads one product per *.txt file in the folder. A file that throws adds its message and
        /// stack trace to the warnings and adds no row, so the row count equals the number of files
        /// read cleanly. Errors outside a single file's read, such as a missing folder, return
        /// null.
        /// </summary>
        public DataTable ProductTableFromFolder(string folderPath)
        {
            try
            {
                List<string> warnings = new List<string>(); // to accurately know the row count in the final data-table, rows with warnings are not added
                List<string> fpCols = FirstPropertyColumns();
                DataTable dt = new DataTable();
                fpCols.ForEach((s) => dt.Columns.Add(ColumnFromPropertyName(s)));
                int indx = 0; // index (future use) for looking up the column from its index (it is faster than by string name) in the object array
                Dictionary<string, int> columnIndices = fpCols.Select(s => new KeyValuePair<string, int>(s, indx++)).ToDictionary();
                foreach (ProductLibraryFieldObj plfo in FieldMaps)
                {
                    dt.Columns.Add(new DataColumn(plfo.SpannerName, typeof(string)) { Caption = plfo.SpannerName });
                    // Unlike the SQLite reader, the key here is the raw library name with spaces.
                    // A line "C.Shelf Ref=12" therefore fills the column of the mapping whose
                    // LibraryName is "Shelf Ref".
                    columnIndices.Add(plfo.LibraryName, indx++);
                }
                List<string> remains = RemainingPropertyColumns();
                remains.ForEach((s) => dt.Columns.Add(ColumnFromPropertyName(s)));
                remains.ForEach((s) => columnIndices.Add(s, indx++));
                Dictionary<string, PropertyInfo> pis = fpCols.Union(remains).Select(s => new KeyValuePair<string, PropertyInfo>(s, typeof(ProductObj).GetProperty(s))).ToDictionary(); // to avoid many reflection calls and help reduce real time occurence of this method
                // Inaccessible entries are skipped rather than thrown, and the search covers only
                // this folder, not subfolders.
                EnumerationOptions enumOptions = new EnumerationOptions()
                {
                    IgnoreInaccessible = true,
                    AttributesToSkip = FileAttributes.ReparsePoint | FileAttributes.System | FileAttributes.Offline // offline will no download a OneDrive downloadonly file
                };
                IEnumerable<string> eProdFiles = Directory.EnumerateFiles(folderPath, "*.txt", enumOptions);
                dt.BeginLoadData();
                int i = 0;
                foreach (string prodFile in eProdFiles)
                {
                    try
                    {
                        object[] vals = new object[dt.Columns.Count]; // new place for object to not interfere with each other in async concurrency
                        // Each line splits at its first "=", so a value may itself contain "=".
                        // Lines without "=" and unknown keys are ignored, and a key repeated in
                        // one file keeps its last value.
                        string[] lines = File.ReadAllLines(prodFile);
                        for (int j = 0; j < lines.Length; j++)
                        {
                            string line = lines[j];
                            int eqInd = line.IndexOf("=");
                            if (eqInd > -1)
                            {
                                string k = line.Substring(0, eqInd), v = line.Substring(eqInd + 1);
                                if (k.StartsWith("C."))
                                {
                                    if (columnIndices.TryGetValue(k.Substring(2), out int iC))
                                        vals[iC] = v;
                                }
                                else if (k == "Matches")
                                {
                                    if (columnIndices.TryGetValue(k, out int iM))
                                        vals[iM] = string.Join("\n", v.Split("|").Select(s => s.Replace("<pipe>", "|")));
                                }
                                else
                                {
                                    // The key must be both a known property and a table column.
                                    // Values that fail to parse leave the slot null, and all
                                    // numbers parse with the invariant culture.
                                    if (pis.TryGetValue(k, out PropertyInfo pi) && columnIndices.TryGetValue(k, out int iNC))
                                    {
                                        switch (pi.PropertyType.Name)
                                        {
                                            case "String":
                                                vals[iNC] = v;
                                                break;
                                            case "Int32":
                                                if (int.TryParse(v, CultureInfo.InvariantCulture, out int iI))
                                                    vals[iNC] = iI;
                                                break;
                                            case "Boolean":
                                                // bool.TryParse accepts only "True" or "False" in
                                                // any case, with surrounding whitespace allowed. "1"
                                                // or "yes" leaves the value null.
                                                if (bool.TryParse(v, out bool bB))
                                                    vals[iNC] = bB;
                                                break;
                                            case "Double":
                                                if (double.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out double dD))
                                                    vals[iNC] = dD;
                                                break;
                                            case "Int64":
                                                if (long.TryParse(v, CultureInfo.InvariantCulture, out long lLng)) // use long parse as that was its value which may have been too large for an int
                                                {
                                                    // These factors match the SQLite reader for "mm",
                                                    // "cm" and "mcm". Any other system divides by 25400,
                                                    // so 50800 reads as 2.
                                                    switch (MainWindow.SharedApp.measurementSystem)
                                                    {
                                                        case "mm":
                                                            vals[iNC] = lLng / 1000d;
                                                            break;
                                                        case "mcm":
                                                        case "cm":
                                                            vals[iNC] = lLng / 10000d; // from thousanths mm (from the db) to cm
                                                            break;
                                                        default: //in & ft
                                                            vals[iNC] = lLng / 25400d;
                                                            break;
                                                    }
                                                }
                                                break;
                                            default: //type for future implementation especially
                                                break;
                                        }
                                    }
                                }
                            }
                        }
                        // The array is in dt.Columns order, and any slot left null takes that
                        // column's default.
                        dt.Rows.Add(vals); // no need for expensive NewRow()
                        i++;
                    }
                    catch (IOException ioExc)
                    {
                        warnings.Add(ioExc.Message);
                        if (ioExc.StackTrace != null)
                            warnings.Add(ioExc.StackTrace);
                    }
                    catch (Exception exc)
                    {
                        warnings.Add(exc.Message);
                        if (exc.StackTrace != null)
                            warnings.Add(exc.StackTrace);
                    }
                }
                dt.EndLoadData();
                // Only when some file failed are a timestamp, the entry assembly version, the OS
                // version and the runtime description put above the warnings. The log is then
                // overwritten and the user is told its path, and the table of the files that
                // loaded is still returned.
                if (warnings.Count > 0)
                {
                    List<int> vns = new List<int>() { Assembly.GetEntryAssembly().GetName().Version.Major, Assembly.GetEntryAssembly().GetName().Version.Minor, Assembly.GetEntryAssembly().GetName().Version.Build, Assembly.GetEntryAssembly().GetName().Version.Revision };
                    warnings.Insert(0, $"Error date-time: {DateTime.Now.ToLongDateString()}, {DateTime.Now.ToLongTimeString()}");
                    warnings.Insert(1, "Spanner v" + string.Join(".", vns.Select(vn => vn.ToString())));
                    warnings.Insert(2, "OSVersion: " + Environment.OSVersion.VersionString);
                    warnings.Insert(3, "FrameworkDescription: " + RuntimeInformation.FrameworkDescription);
                    string fpn = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Spanner\ReadFolder.log";
                    File.WriteAllText(fpn, string.Join("\r\n", warnings));
                    MessageBox.Show($"{SpannerLanguage.Errors} {SpannerLanguage.Exported} {SpannerLanguage.to}\r\n{fpn}");
                }
                return dt;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The column name is the property name itself. The caption is that name passed through
        /// SpacedName and then LanguageSubstitution.
        /// </summary>
        public DataColumn ColumnFromPropertyName(string propertyName)
        {
            DataColumn col = new DataColumn();
            col.ColumnName = propertyName;
            col.Caption = MainWindow.SharedApp.LanguageSubstitution(MainWindow.SharedApp.SpacedName(propertyName));
            // Int64 properties get a double column because both readers divide the stored integer
            // by a unit factor before adding it. Types without a case fall back to string.
            switch (typeof(ProductObj).GetProperty(propertyName).PropertyType.FullName)
            {
                case "System.String":
                    col.DataType = typeof(string); break;
                case "System.Int32":
                    col.DataType = typeof(int); break;
                case "System.Int64":
                case "System.Double":
                    col.DataType = typeof(double); break;
                case "System.Boolean":
                    col.DataType = typeof(bool); break;
                default:
                    col.DataType = typeof(string); break;
            }
            return col;
        }
    }
}
