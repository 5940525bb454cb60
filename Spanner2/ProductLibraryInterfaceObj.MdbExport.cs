/*
 * Writes products into an Access table and deletes products from whichever library backend the
 * object points at. ExportToMDB pairs the table's columns with the field maps and sorts products
 * into new and existing ones by key code. It inserts the new ones and updates the existing ones
 * over one OLE DB connection, then mirrors the same products into the in-memory DataTable.
 * CommandParameterValue converts each property value to the column's type. DeleteFromLibrary picks
 * an Excel, Access, folder, SQLite or online delete by FileType, and the folder delete writes any
 * failures to a log file.
 */
using Microsoft.Data.Sqlite;
using System.ComponentModel;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Spanner2
{
    public partial class ProductLibraryInterfaceObj : INotifyPropertyChanged
    {
        #region Export
        /// <summary>
        /// Each tuple holds a product, its key code and its row in dataTable, which is null when
        /// the product has no row yet. The progress bar is driven as a fraction from 0 to 1 and is
        /// set back to 0 at the end, even after an error.
        /// </summary>
        public void ExportToMDB(DataTable dataTable, List<Tuple<ProductObj, string, DataRow>> productsKeysDataRows, ProgressBar progressBar)
        {
            try
            {
                string filePath = ReplacedFilePath;
                // If the replaced path does not exist and a temp path is set, the export goes to
                // the temp file instead.
                if (!File.Exists(filePath) && !String.IsNullOrEmpty(tempFilePath))
                    filePath = tempFilePath;
                // An empty product list or a missing file ends the method without writing anything
                // and without reporting it.
                if (productsKeysDataRows.Count > 0 && File.Exists(filePath))
                {
                    // Classification column indexes come from the first product's document and are
                    // then applied to every product in the list.
                    DocumentObj doc = productsKeysDataRows.First().Item1.Doc;
                    var fieldNamesTypes = AccessFunctions.GetFieldNamesAndTypes(filePath, TableID);
                    // A column whose OLE DB type maps to none of these five type names is left out
                    // of the export.
                    List<string> understoodTypes = new() { nameof(String), nameof(Int32), nameof(Double), nameof(Boolean), nameof(Int64) };
                    // The GroupJoin keeps every database column and takes the first field map
                    // whose library name matches it. A column with no map gets an empty spanner
                    // name and is filtered out. A column also stays only if its mapped name is a
                    // ProductObj property or a classification heading.
                    var matchedMaps = fieldNamesTypes.GroupJoin(fieldMaps, fnt => fnt.Item1, fm => fm.LibraryName,
                        (fnt, fm) => new
                        {
                            fieldName = fnt.Item1,
                            type = fnt.Item2,
                            spanner = fm.Count() > 0 ? fm.First().SpannerName : String.Empty,
                            scaleBy = fm.Count() > 0 ? fm.First().ScaleBy : 1.0,
                            property = fm.Count() > 0 ? typeof(ProductObj).GetProperty(fm.First().SpannerName) : null,
                            classificationIndex = fm.Count() > 0 ? doc.ClassificationHeadings.IndexOf(fm.First().SpannerName) : -1,
                            cSharpType = AccessFunctions.MapOleDbTypeToCSharpType(fnt.Item2)
                        }).Where(fn => !String.IsNullOrEmpty(fn.spanner) && understoodTypes.Contains(fn.cSharpType)
                        && (fn.property != null || fn.classificationIndex > -1)).ToList();
                    string keyCode = KeyCode();
                    // The key code must be mapped, and at least one other column must be mapped
                    // too; otherwise the method does nothing.
                    if (matchedMaps.Any(m => m.spanner == keyCode) && matchedMaps.Count > 1)
                    {
                        var keyCodeMap = matchedMaps.First(m => m.spanner == keyCode);
                        // The key column must be text, because the database keys are read as
                        // strings and compared with the products' key strings.
                        if (keyCodeMap.cSharpType == nameof(String))
                        {
                            List<string> databaseKeyCodes = AccessFunctions.GetColumnData(filePath, TableID, keyCodeMap.fieldName);
                            if (databaseKeyCodes != null)
                            {
                                // A first entry equal to the error marker means the column read
                                // failed. An empty list means every product counts as new.
                                if (databaseKeyCodes.Count == 0 || !databaseKeyCodes[0].Equals("<--3rr0r-->"))
                                {
                                    double denom = productsKeysDataRows.Count;
                                    int rowsExported = 0;
                                    // The progress bar is refreshed about fifty times per export.
                                    // For example, 120 products gives 120 / 50 = 2, so it updates
                                    // every second row; fewer than 50 products gives 1, so it
                                    // updates on every row.
                                    int reportEvery = Math.Max(1, productsKeysDataRows.Count / 50);
                                    // A product is new when no database key equals its key string.
                                    // Several equal database keys still just mark the product as
                                    // existing.
                                    var flagged = productsKeysDataRows.GroupJoin(databaseKeyCodes, pkr => pkr.Item2, kc => kc,
                                        (pkr, kc) => new { product = pkr.Item1, key = pkr.Item2, isNew = kc.Count() == 0 }).ToList();
                                    // Closing brackets in the table and column names are doubled
                                    // so the names stay inside their brackets. Values go in as
                                    // positional '?' parameters in matchedMaps order.
                                    string insertCommandText = "INSERT INTO [" + tableID.Replace("]", "]]") + "] ([" + String.Join("], [", matchedMaps.Select(m => m.fieldName.Replace("]", "]]"))) + "]) VALUES (" + string.Join(", ", Enumerable.Repeat("?", matchedMaps.Count)) + ")";
                                    // SET lists every mapped column except the key, in matchedMaps
                                    // order, and the key goes last in WHERE. The parameter list
                                    // built below must follow exactly this order.
                                    string updateCommandText = "UPDATE [" + tableID.Replace("]", "]]") + "] SET " + String.Join(", ", matchedMaps.Where(m => m.spanner != keyCode).Select(m => "[" + m.fieldName.Replace("]", "]]") + "] = ?")) + " WHERE [" + keyCodeMap.fieldName.Replace("]", "]]") + "] = ?";
                                    using (var oleDBConnection = new OleDbConnection("Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" + filePath + ";"))
                                    {
                                        oleDBConnection.Open();
                                        // Add new Products
                                        using (var oleDBCommand = new OleDbCommand(insertCommandText, oleDBConnection))
                                        {
                                            // OLE DB parameters are positional. They are created
                                            // once, typed by each column's OleDbType, and reused,
                                            // and only their values change from row to row.
                                            foreach (var matchedMap in matchedMaps)
                                                oleDBCommand.Parameters.Add("?", matchedMap.type);
                                            foreach (var pkn in flagged.Where(pkn => pkn.isNew))
                                            {
                                                for (int p = 0; p < matchedMaps.Count; p++)
                                                {
                                                    OleDbParameter parameter = oleDBCommand.Parameters[p];
                                                    // A classification match is checked before the
                                                    // property, and its value is written without any
                                                    // conversion.
                                                    if (matchedMaps[p].classificationIndex > -1)
                                                    {
                                                        parameter.Value = pkn.product.Classifications[matchedMaps[p].classificationIndex];
                                                    }
                                                    else
                                                    {
                                                        // The Matches field has no converter; its entries
                                                        // are joined with newlines into one string.
                                                        if (matchedMaps[p].spanner == "Matches")
                                                            parameter.Value = String.Join('\n', ExportMatchesFor(pkn.product));
                                                        else
                                                            parameter.Value = CommandParameterValue(matchedMaps[p].property.PropertyType.Name, matchedMaps[p].cSharpType, matchedMaps[p].property.GetValue(pkn.product), matchedMaps[p].scaleBy);
                                                    }
                                                }
                                                // rowsExported adds up the rows affected, not the
                                                // products processed, and the progress check tests
                                                // that running total.
                                                rowsExported += oleDBCommand.ExecuteNonQuery();
                                                if ((rowsExported % reportEvery) == 0)
                                                {
                                                    // Dispatcher.Invoke runs the assignment on the
                                                    // progress bar's own thread and waits for it, so the
                                                    // fraction it reads is the current one.
                                                    progressBar.Dispatcher.Invoke(new Action(() => { progressBar.Value = rowsExported / denom; }), DispatcherPriority.Background);
                                                }
                                            }
                                        }
                                        // Update Changed Products
                                        using (var oleDBCommand = new OleDbCommand(updateCommandText, oleDBConnection))
                                        {
                                            foreach (var matchedMap in matchedMaps.Where(m => m.spanner != keyCode))
                                                oleDBCommand.Parameters.Add("?", matchedMap.type);
                                            // The key parameter is added last so it lines up with
                                            // the WHERE placeholder.
                                            oleDBCommand.Parameters.Add("?", keyCodeMap.type);
                                            foreach (var pkn in flagged.Where(pkn => !pkn.isNew))
                                            {
                                                // p walks the parameters in the same filtered order
                                                // as the SET list, which leaves it pointing at the
                                                // key parameter when the loop ends.
                                                int p = 0;
                                                foreach (var matchedMap in matchedMaps.Where(m => m.spanner != keyCode))
                                                {
                                                    OleDbParameter parameter = oleDBCommand.Parameters[p];
                                                    if (matchedMap.classificationIndex > -1)
                                                    {
                                                        parameter.Value = pkn.product.Classifications[matchedMap.classificationIndex];
                                                    }
                                                    else
                                                    {
                                                        if (matchedMap.spanner == "Matches")
                                                            parameter.Value = String.Join('\n', ExportMatchesFor(pkn.product));
                                                        else
                                                            parameter.Value = CommandParameterValue(matchedMap.property.PropertyType.Name, matchedMap.cSharpType, matchedMap.property.GetValue(pkn.product), matchedMap.scaleBy);
                                                    }
                                                    p += 1;
                                                }
                                                // The WHERE value is read from the key column's
                                                // mapped property on the product, not from the key
                                                // string in the tuple.
                                                oleDBCommand.Parameters[p].Value = keyCodeMap.property.GetValue(pkn.product);
                                                rowsExported += oleDBCommand.ExecuteNonQuery();
                                                if ((rowsExported % reportEvery) == 0)
                                                {
                                                    progressBar.Dispatcher.Invoke(new Action(() => { progressBar.Value = rowsExported / denom; }), DispatcherPriority.Background);
                                                }
                                            }
                                        }
                                    }
                                    // Update the data table
                                    List<Tuple<PropertyInfo, string, int>> sequence = UpdateSequence(dataTable);
                                    // This point is reached only after every insert and update has
                                    // run without an exception. A product with no row gets a new
                                    // one, and the others have their rows refreshed. Every product
                                    // is then stamped with this library's name and the current
                                    // time, and its matches are marked exported.
                                    foreach (var pkr in productsKeysDataRows)
                                    {
                                        if (pkr.Item3 == null)
                                        {
                                            AddDataRow(dataTable, sequence, pkr.Item1);
                                        }
                                        else
                                        {
                                            UpdateDataRow(pkr.Item3, sequence, pkr.Item1);
                                        }
                                        pkr.Item1.Library = name;
                                        pkr.Item1.libraryTime = DateTime.Now;
                                        MarkMatchesExported(pkr.Item1);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // No transaction is used, so rows written before an exception stay in the database
                // after the error is reported.
                MainWindow.SharedApp.ProcessError(exc);
            }
            // This reset is set directly on the calling thread, not through the dispatcher.
            progressBar.Value = 0;
        }
        /// <summary>
        /// spannerType is the CLR type name of the product property and dbCSharpType is the
        /// column's mapped type name. Any pair that is not handled returns DBNull.Value. The
        /// unboxing casts throw if obj is null or of another type.
        /// </summary>
        public object CommandParameterValue(string spannerType, string dbCSharpType, object obj, double scaleBy)
        {
            switch (spannerType)
            {
                case nameof(String):
                    switch (dbCSharpType)
                    {
                        case (nameof(String)):
                            return obj;
                        case (nameof(Int32)):
                            // A text value that cannot be parsed becomes 0, 0.0 or false instead
                            // of raising an error. Double parsing follows the current culture.
                            return Int32.TryParse((String)obj, out var stringToIntValue) ? stringToIntValue : 0;
                        case (nameof(Int64)):
                            return Int64.TryParse((String)obj, out var stringToInt64) ? stringToInt64 : (Int64)0;
                        case (nameof(Double)):
                            return Double.TryParse((String)obj, out var doubleToDoubleValue) ? doubleToDoubleValue : 0.0;
                        case (nameof(Boolean)):
                            return Boolean.TryParse((String)obj, out var stringToBoolValue) ? stringToBoolValue : false;
                        default:
                            return DBNull.Value;
                    }
                case nameof(Int32):
                    int intValue = (Int32)obj;
                    switch (dbCSharpType)
                    {
                        case (nameof(String)):
                            return intValue.ToString();
                        case (nameof(Int32)):
                            return intValue;
                        case (nameof(Int64)):
                            return Convert.ToInt64(intValue);
                        case (nameof(Double)):
                            return Convert.ToDouble(intValue);
                        case (nameof(Boolean)):
                            return intValue != 0 ? true : false;
                        default:
                            return DBNull.Value;
                    }
                case (nameof(Int64)):
                    long lngValue = (Int64)obj;
                    // Int64 properties are read as fixed-point values scaled by 10000, then
                    // divided by scaleBy, which is used only in this branch. For example, 25000
                    // with scaleBy 1 gives 2.5, and with scaleBy 1000 gives 0.0025.
                    double dblValue1 = lngValue / (10000.0 * scaleBy);
                    switch (dbCSharpType)
                    {
                        case (nameof(String)):
                            return dblValue1.ToString();
                        case (nameof(Int32)):
                            // Convert.ToInt32 rounds to the nearest whole number with ties going
                            // to the even one, so 2.5 becomes 2 and 3.5 becomes 4.
                            return Convert.ToInt32(dblValue1);
                        case (nameof(Int64)):
                            return Convert.ToInt64(dblValue1);
                        case (nameof(Double)):
                            return dblValue1;
                        case (nameof(Boolean)):
                            return dblValue1 != 0.0 ? true : false;
                        default:
                            return DBNull.Value;
                    }
                case (nameof(Boolean)):
                    bool boolValue = (Boolean)obj;
                    switch (dbCSharpType)
                    {
                        case (nameof(String)):
                            return boolValue.ToString();
                        case (nameof(Int32)):
                            // true converts to 1 and false to 0.
                            return Convert.ToInt32(boolValue);
                        case (nameof(Int64)):
                            return Convert.ToInt64(boolValue);
                        case (nameof(Double)):
                            return Convert.ToDouble(boolValue);
                        case (nameof(Boolean)):
                            return boolValue;
                        default:
                            return DBNull.Value;
                    }
                case (nameof(Double)):
                    double dblValue2 = (Double)obj;
                    switch (dbCSharpType)
                    {
                        case (nameof(String)):
                            return dblValue2.ToString();
                        case (nameof(Int32)):
                            // Rounding follows the same ties-to-even rule, and a value outside the
                            // Int32 range throws OverflowException.
                            return Convert.ToInt32(dblValue2);
                        case (nameof(Int64)):
                            return Convert.ToInt64(dblValue2);
                        case (nameof(Double)):
                            return dblValue2;
                        case (nameof(Boolean)):
                            return dblValue2 != 0.0 ? true : false;
                        default:
                            return DBNull.Value;
                    }
                default:
                    return DBNull.Value;
            }
        }
        #endregion
        #region Delete
        /// <summary>
        /// Picks the delete routine by the library's FileType string. An unrecognised type returns
        /// false and deletes nothing.
        /// </summary>
        public bool DeleteFromLibrary(List<string> IDs)
        {
            switch(FileType)
            {
                case ".xlsx":
                case ".xlsm":
                    return DeleteInExcel(IDs);
                case ".mdb":
                    return DeleteInMDB(IDs);
                case ("folder"):
                    return DeleteInFolder(IDs);
                case ("SQLite"):
                    return DeleteInSQLite(IDs);
                case ("online"):
                    return DeleteMySQL(IDs);
                default:
                    return false;
            }
        }
        /// <summary>
        /// Sends all the IDs in one HTTP DELETE. An empty list or any exception returns false.
        /// Success needs both a success status code and a body of Y, with or without JSON quotes.
        /// </summary>
        public async Task<bool> DeleteMySQLA(List<string> IDs)
        {
            try
            {
                if (IDs.Count > 0)
                {
                    string guid = Properties.Settings.Default.guid;
                    // A custom command starting with "guid" in any letter case replaces the stored
                    // setting with the trimmed text after those four letters. For example, "GUID
                    // abc" gives "abc".
                    if (customCommands.Any(cc => cc.StartsWith("guid", StringComparison.OrdinalIgnoreCase)))
                    {
                        guid = customCommands.First(cc => cc.StartsWith("guid", StringComparison.OrdinalIgnoreCase)).Substring(4).Trim();
                    }

                    // Underscores in the table id and pipes in the IDs are swapped for markers
                    // before joining, so the '_' and '|' separators stay unambiguous.
                    string encryptedGuid = ToolkitFunctions.SE8(guid, true) + "_" + ToolkitFunctions.En(
                        ToolkitFunctions.GuidToRealGuid(guid) + "_"
                        + tableID.Replace("_", "<us>") + "_"
                        + String.Join("|", IDs.Select(s => s.Replace("|", "<pipe>"))), true, "");

                    string targetcall = Spanner2.Properties.Settings.Default.aspSite + "/productsdelete/" + encryptedGuid;
                    HttpResponseMessage response = await App.WebClient.DeleteAsync(targetcall);
                    var responseString = await response.Content.ReadAsStringAsync();
                    return response.IsSuccessStatusCode && (responseString == "Y" || responseString == "\"Y\"");
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }
        public bool DeleteMySQL(List<string> IDs)
        {
            try
            {
                OpenConnecting();
                // The async call runs on a thread-pool thread and is waited on there, so its
                // awaits do not need the caller's thread to resume. CloseConnecting sits in
                // finally and runs whatever the outcome.
                return Task.Run<bool>(() => DeleteMySQLA(IDs)).GetAwaiter().GetResult();
            }
            catch
            {
                return false;
            }
            finally
            {
                CloseConnecting();
            }
        }
        /// <summary>
        /// Only an existing file ending in .db is touched. Every ID is deleted inside one
        /// transaction with one prepared statement whose parameter is rebound for each ID. Any
        /// exception is swallowed and the method returns false.
        /// </summary>
        public bool DeleteInSQLite(List<string> IDs)
        {
            bool atLeastOne = false;
            try
            {
                if (ReplacedFilePath.EndsWith(".db") && File.Exists(ReplacedFilePath) && IDs.Count > 0)
                {
                    string connStr = "Data Source=" + ReplacedFilePath;
                    int deleted = 0;
                    using (var conn = new SqliteConnection(connStr))
                    {
                        conn.Open();
                        using (var txn = conn.BeginTransaction())
                        {
                            var insertCommand = conn.CreateCommand();
                            insertCommand.Transaction = txn;
                            // Double quotes in the table name are doubled so the name stays inside
                            // its quotes. The ID is bound as text.
                            insertCommand.CommandText = "DELETE FROM \"" + tableID.Replace("\"", "\"\"") + "\" WHERE ID = $id;";
                            var paramID = insertCommand.Parameters.Add("$id", Microsoft.Data.Sqlite.SqliteType.Text);
                            insertCommand.Prepare();
                            foreach (var ID in IDs)
                            {
                                paramID.Value = ID;
                                // An ID that matches nothing adds 0, so the result is true only if
                                // at least one row was actually removed.
                                deleted += insertCommand.ExecuteNonQuery();
                            }
                            // If an exception is thrown before Commit, disposing the transaction
                            // rolls back every delete in the batch.
                            txn.Commit();
                        }
                    }
                    atLeastOne = deleted > 0;

                }
            }
            catch { }
            return atLeastOne;
        }
        /// <summary>
        /// Each ID maps to a .txt file in the library folder, with unsafe filename characters
        /// replaced by '_'. The files go to the recycle bin, and the method returns true if any of
        /// those calls reported success.
        /// </summary>
        public bool DeleteInFolder(List<string> IDs)
        {
            bool atLeastOne = false;
            //Using default to an empty list to prevent null issues later.
            List<string> errors = [];
            string path = ReplacedFilePath + "\\";
            foreach (var ID in IDs)
            {
                try
                {
                    // DeleteToRecycleBin is evaluated before the atLeastOne test, so every file is
                    // still deleted after the first success.
                    if(FileHelpers.DeleteToRecycleBin(path + FileHelpers.GetSafeFilename(ID, replacementChar:'_') + ".txt") && !atLeastOne)
                        atLeastOne = true;
                } catch (IOException exc)
                {
                    // A failure is recorded and the loop moves on to the next ID, so one bad file
                    // does not stop the rest.
                    errors.Add(exc.Message);
                    if (exc.StackTrace != null) errors.Add(exc.StackTrace);
                }
                catch (Exception exc)
                {
                    errors.Add(exc.Message);
                    if (exc.StackTrace != null) errors.Add(exc.StackTrace);
                }
            }
            // The log is written only when something failed. The four header lines are inserted at
            // the front in order, ahead of the collected messages and stack traces.
            if (errors.Count > 0)
            {
                // Package the error messages together with information about the Spanner version.
                List<int> version = new()
                {
                    Assembly.GetEntryAssembly().GetName().Version.Major,
                    Assembly.GetEntryAssembly().GetName().Version.Minor,
                    Assembly.GetEntryAssembly().GetName().Version.Build,
                    Assembly.GetEntryAssembly().GetName().Version.Revision
                };
                errors.Insert(0, "Error date-time: " + DateTime.Now.ToLongDateString() + ", " + DateTime.Now.ToLongTimeString());
                errors.Insert(1, "Spanner v" + String.Join(".", version.Select(vn => vn.ToString())));
                errors.Insert(2, "OSVersion: " + Environment.OSVersion.VersionString);
                errors.Insert(3, "FrameworkDescription: " + RuntimeInformation.FrameworkDescription);
                // WriteAllText replaces any earlier log. The call sits outside any try, so a
                // failure to write the log reaches the caller.
                File.WriteAllText(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Spanner\\ExportFolder.log", String.Join("\r\n", errors));
            }
            return atLeastOne;
        }
        #endregion
    }
}
