/*
 * Static helpers that read Microsoft Access databases through the ACE OLE DB provider, opening one
 * connection per call and disposing it with a using block. GetTableNames, GetFieldNames and
 * GetFieldNamesAndTypes list a database's structure, and GetColumnData and ReadAll read rows.
 * MapOleDbTypeToCSharpType turns the OleDbType values from GetFieldNamesAndTypes into .NET type
 * names. Errors surface differently: GetColumnData and GetTableNames put a marker and the message
 * at the start of the returned list, ReadAll shows a message box and returns null, and the
 * field-name methods show a message box and return what was gathered.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Windows;

namespace Spanner2
{
    public static class AccessFunctions
    {
        /// <summary>
        /// Returns the Name of the mapped System type, such as 'Int32' or 'String', not a C#
        /// keyword. The literals 'Int64' and 'Boolean' equal typeof(long).Name and
        /// typeof(bool).Name. Any type not listed falls through to 'Object'.
        /// </summary>
        public static string MapOleDbTypeToCSharpType(OleDbType oleDbType)
        {
            switch (oleDbType)
            {
                case OleDbType.BigInt:
                    return "Int64"; // Long in C#
                case OleDbType.Binary:
                case OleDbType.LongVarBinary:
                case OleDbType.VarBinary:
                    return typeof(byte[]).Name;
                case OleDbType.Boolean:
                    return "Boolean"; // bool in C#
                case OleDbType.BSTR:
                case OleDbType.Char:
                case OleDbType.LongVarChar:
                case OleDbType.LongVarWChar:
                case OleDbType.VarChar:
                    return typeof(string).Name;
                case OleDbType.Currency:
                    return typeof(decimal).Name; // Using decimal for currency
                case OleDbType.Date:
                case OleDbType.DBDate:
                case OleDbType.DBTime:
                case OleDbType.DBTimeStamp:
                    return typeof(DateTime).Name;
                case OleDbType.Decimal:
                case OleDbType.Numeric:
                    return typeof(decimal).Name;
                case OleDbType.Double:
                    return typeof(double).Name;
                case OleDbType.Guid:
                    return typeof(Guid).Name;
                case OleDbType.Integer:
                    return typeof(int).Name;
                case OleDbType.SmallInt:
                    return typeof(short).Name;
                case OleDbType.TinyInt:
                    return typeof(sbyte).Name; // or byte based on usage
                case OleDbType.Single:
                    return typeof(float).Name;
                // Empty, Error, the COM interface types and Variant have no fixed .NET type, so
                // like the default they map to 'Object'.
                case OleDbType.Empty:
                case OleDbType.Error:
                case OleDbType.IDispatch:
                case OleDbType.IUnknown:
                    return typeof(object).Name;
                case OleDbType.WChar:
                    return typeof(string).Name;
                case OleDbType.Variant:
                    return typeof(object).Name;
                default:
                    return typeof(object).Name;
            }
        }

        /// <summary>
        /// Returns every value of one column as text; DBNull values become empty strings through
        /// ToString.
        /// </summary>
        public static List<string> GetColumnData(string dbPath, string tableName, string fieldName)
        {
            List<string> columnData = new List<string>();
            string connectionString = "Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" + dbPath + ";";
            // Identifiers are wrapped in square brackets with each ']' doubled, so a name such as
            // 'a]b' becomes '[a]]b]'; a null name yields empty brackets.
            string query = $"SELECT [{fieldName?.Replace("]", "]]")}] FROM [{tableName?.Replace("]", "]]")}]";
            using (OleDbConnection connection = new OleDbConnection(connectionString))
            {
                try
                {
                    connection.Open();
                    using (OleDbCommand command = new OleDbCommand(query, connection))
                    {
                        using (OleDbDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                object value = reader.GetValue(0);
                                columnData.Add(value.ToString());
                            }
                        }
                    }
                }
                catch (OleDbException ex)
                {
                    // On failure, the message goes in at index 0 and then the marker goes in front
                    // of it. The list therefore starts with the marker, then the message, then any
                    // values read before the error, so callers can test the first item.
                    columnData.Insert(0, ex.Message);
                    columnData.Insert(0, "<--3rr0r-->");
                }
                catch (Exception ex)
                {
                    columnData.Insert(0, ex.Message);
                    columnData.Insert(0, "<--3rr0r-->");
                }
            }
            return columnData;
        }
        public static DataTable ReadAll(string dbPath, string tableName)
        {
            string connectionString = "Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" + dbPath + ";";
            // Uses the same bracket escaping as GetColumnData and loads every column through an
            // OleDbDataAdapter.
            string query = "SELECT * FROM [" + tableName?.Replace("]", "]]") + "]";
            DataTable dataTable = new DataTable();
            using (OleDbConnection connection = new OleDbConnection(connectionString))
            {
                try
                {
                    connection.Open();
                    using (OleDbCommand command = new OleDbCommand(query, connection))
                    {
                        using (OleDbDataAdapter adapter = new OleDbDataAdapter(command))
                        {
                            adapter.Fill(dataTable);
                        }
                    }
                }
                catch (OleDbException ex)
                {
                    MessageBox.Show("Access " + SpannerLanguage.Error + ": " + ex.Message);
                    // Any error shows a message box and returns null, so callers must check for
                    // null before using the table.
                    return null;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(SpannerLanguage.Error + ": " + ex.Message);
                    return null;
                }
            }
            return dataTable;
        }
        /// <summary>
        /// Lists a table's column names from the OLE DB column schema rather than by querying the
        /// table, so no rows are read.
        /// </summary>
        public static List<string> GetFieldNames(string dbPath, string tableName)
        {
            List<string> fieldNames = new List<string>();
            string connectionString = "Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" + dbPath + ";";
            // The outer handlers cover errors raised while creating or disposing the connection,
            // and the inner ones cover opening it and reading the schema. Either way, a message
            // box is shown and the names gathered so far are returned.
            try
            {
                using (OleDbConnection connection = new OleDbConnection(connectionString))
                {
                    try
                    {
                        connection.Open();
                        // The restriction array is catalog, schema, table name and column name.
                        // Only the table is filtered, so a null tableName matches columns of every
                        // table, and an unknown table gives an empty list.
                        DataTable schemaTable = connection.GetOleDbSchemaTable(OleDbSchemaGuid.Columns, new object[] { null, null, tableName, null });
                        if (schemaTable.Rows.Count > 0)
                        {
                            foreach (DataRow row in schemaTable.Rows)
                            {
                                string fieldName = row["COLUMN_NAME"].ToString();
                                fieldNames.Add(fieldName);
                            }
                        }
                    }
                    catch (OleDbException ex)
                    {
                        MessageBox.Show(ex.Message);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message);
                    }
                }
            }
            catch (OleDbException ex)
            {
                MessageBox.Show(ex.Message);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            return fieldNames;
        }
        public static List<Tuple<string,OleDbType>> GetFieldNamesAndTypes(string dbPath, string tableName)
        {
            List<Tuple<string, OleDbType>> FieldDefinitions = new List<Tuple<string,OleDbType>>();
            string connectionString = "Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" + dbPath + ";";
            try
            {
                using (OleDbConnection connection = new OleDbConnection(connectionString))
                {
                    try
                    {
                        connection.Open();
                        DataTable schemaTable = connection.GetOleDbSchemaTable(OleDbSchemaGuid.Columns, new object[] { null, null, tableName, null });
                        if (schemaTable.Rows.Count > 0)
                        {
                            foreach (DataRow row in schemaTable.Rows)
                            {
                                string fieldName = row["COLUMN_NAME"].ToString();
                                // DATA_TYPE holds the OLE DB type code, which is cast directly to
                                // OleDbType so it can be passed to MapOleDbTypeToCSharpType.
                                OleDbType dataType = (OleDbType)row["DATA_TYPE"];
                                FieldDefinitions.Add(new Tuple<string, OleDbType>(fieldName,dataType));
                            }
                        }
                    }
                    catch (OleDbException ex)
                    {
                        MessageBox.Show(ex.Message);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message);
                    }
                }
            }
            catch (OleDbException ex)
            {
                MessageBox.Show(ex.Message);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            return FieldDefinitions;
        }
        public static List<string> GetTableNames(string dbPath)
        {
            List<string> tableNames = new List<string>();
            string connectionString = "Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" + dbPath + ";";
            using (OleDbConnection connection = new OleDbConnection(connectionString))
            {
                try
                {
                    connection.Open();
                    // The 'TABLE' type restriction limits the results to user tables, leaving out
                    // views and system tables.
                    DataTable schemaTable = connection.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, new object[] { null, null, null, "TABLE" });
                    foreach (DataRow row in schemaTable.Rows)
                    {
                        string tableName = row["TABLE_NAME"].ToString();
                        tableNames.Add(tableName);
                    }
                }
                catch (OleDbException ex)
                {
                    // Only OleDbException is caught here. The message and then '<access error>'
                    // are inserted at index 0, so the marker comes first; other exceptions reach
                    // the caller.
                    tableNames.Insert(0, ex.Message);
                    tableNames.Insert(0, "<access error>");
                }
            }
            return tableNames;
        }
    }
}
