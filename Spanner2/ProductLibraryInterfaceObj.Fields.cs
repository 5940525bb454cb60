/*
 * Serializes a product library's settings to one pipe-delimited string and tags spreadsheet cells
 * with generated product codes. Each field map links a library-side name to a ProductObj property
 * name with a scale factor, and reports whether that property is an Int64. The outer
 * SettingsString writes the library's name, path, type and table values, then each field map's own
 * segment, then custom commands, so a reader sees one flat token list where a bare FieldMap token
 * opens each map group. CellExtensionList stores a SpannerUPC code on an OpenXML cell, shares that
 * code with the matching product in the selected document, and records each code against the cell
 * value in iDChangeTable.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.OleDb;
using System.Globalization;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using DocumentFormat.OpenXml.Spreadsheet;

namespace Spanner2
{
    public partial class ProductLibraryInterfaceObj :
        INotifyPropertyChanged
    {
        #region "Sub Classes"

        /// <summary>
        /// Binds one library-side name (LibraryName) to a ProductObj property name (SpannerName)
        /// with a multiplier, raising PropertyChanged so bound controls refresh.
        /// </summary>
        public class ProductLibraryFieldObj :
            INotifyPropertyChanged
        {
            #region "Data Objects"

            public string LibraryName
            {
                get
                {
                    return libraryName;
                }
                set
                {
                    libraryName = value;
                    NotifyPropertyChanged();
                }
            }

            public string SpannerName
            {
                get
                {
                    return spannerName;
                }
                set
                {
                    spannerName = value;
                    NotifyPropertyChanged();
                    // IsPhyicalMeasurement has no setter and is computed from spannerName, so it
                    // must be announced here or bindings to it would keep showing the old value.
                    NotifyPropertyChanged("IsPhyicalMeasurement");
                }
            }

            /// <summary>
            /// Finds a public ProductObj property whose name matches SpannerName exactly
            /// (case-sensitive) and returns true only when its type is Int64. A null or empty name,
            /// or one with no matching property, gives false. Example: a property declared long
            /// returns true, one declared int returns false.
            /// </summary>
            public bool IsPhyicalMeasurement
            {
                get
                {
                    if (!string.IsNullOrEmpty(spannerName))
                    {
                        var propertyInfo = typeof(ProductObj).GetProperties().FirstOrDefault(fn => fn.Name == spannerName);
                        if (propertyInfo == null)
                            return false;
                        else
                            return propertyInfo.PropertyType.FullName == "System.Int64";
                    }
                    return false;
                }
            }

            public double ScaleBy
            {
                get
                {
                    return this.scaleBy;
                }
                set
                {
                    this.scaleBy = value;
                    this.NotifyPropertyChanged();
                }
            }

            #endregion

            #region "Data"

            private string libraryName;
            private string spannerName;
            private double scaleBy;

            public event PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// CallerMemberName fills in the calling property's name, so setters can call this with
            /// no argument; the event is raised only when a handler is attached.
            /// </summary>
            private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
            {
                if (PropertyChanged != null)
                    PropertyChanged.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            #endregion

            #region "Constructors"

            public ProductLibraryFieldObj()
            {
                // Starts at 1 so a new map leaves values unscaled until the user changes it.
                this.ScaleBy = 1;
            }

            #endregion

            #region "Methods"

            /// <summary>
            /// Emits "FieldMap|Library=…|Spanner=…|Scale=…", with pipes and equals signs inside the
            /// names replaced by &lt;PIPE&gt; and &lt;EQ&gt; so they cannot be read as separators.
            /// Returns an empty string when either name is missing, which the outer SettingsString
            /// uses to skip the map.
            /// </summary>
            public string SettingsString()
            {
                List<string> settings = new List<string>();

                if (!string.IsNullOrEmpty(this.LibraryName) && !string.IsNullOrEmpty(this.SpannerName))
                {
                    settings.Add("FieldMap");
                    settings.Add("Library=" + this.LibraryName.Replace("|", "<PIPE>").Replace("=", "<EQ>"));
                    settings.Add("Spanner=" + this.SpannerName.Replace("|", "<PIPE>").Replace("=", "<EQ>"));
                    // Invariant culture keeps a dot as the decimal separator, so 2.5 is written
                    // "2.5" even where the system culture would write "2,5".
                    settings.Add("Scale=" + this.ScaleBy.ToString(System.Globalization.CultureInfo.InvariantCulture));

                    return string.Join("|", settings);
                }
                return string.Empty;
            }

            #endregion
        }

        /// <summary>
        /// Holds only auto-properties with no logic of its own.
        /// </summary>
        public class ProductUpdateObj
        {
            #region "Product Data Objects"

            public string ID { get; set; }
            public string UP { get; set; }
            public string NM { get; set; }
            public long HT { get; set; }
            public long WD { get; set; }
            public long DP { get; set; }
            public int MS { get; set; }
            public long TH { get; set; }
            public long TW { get; set; }
            public long TD { get; set; }
            public int TV { get; set; }
            public int TA { get; set; }
            public int TB { get; set; }
            public int TC { get; set; }
            public int TK { get; set; }
            public long CH { get; set; }
            public long CW { get; set; }
            public long CD { get; set; }
            public int CV { get; set; }
            public int CA { get; set; }
            public int CB { get; set; }
            public int CC { get; set; }
            public int CK { get; set; }
            public string IO { get; set; }
            public string CO { get; set; }
            public string BC { get; set; }
            public string UM { get; set; }
            public string DM { get; set; }
            public long HL { get; set; }
            public long HP { get; set; }
            public long OH { get; set; }
            public long OW { get; set; }
            public long OD { get; set; }
            public long SH { get; set; }
            public long SW { get; set; }
            public long SD { get; set; }
            public long NH { get; set; }
            public long NW { get; set; }
            public long ND { get; set; }
            public long BT { get; set; }
            public double PS { get; set; }
            public int OA { get; set; }
            public int OB { get; set; }
            public int OV { get; set; }
            public int OC { get; set; }
            public int OK { get; set; }
            public string SI { get; set; }
            public string TS { get; set; }
            public string CS { get; set; }
            public string OS { get; set; }
            public string CL { get; set; }
            public string MA { get; set; }

            #endregion
        }

        #endregion

        #region "Accessible Methods"

        #endregion

        #region "Inner Methods"

        /// <summary>
        /// Makes sure the cell carries an extension whose Uri is "SpannerUPC-" plus a code, and on
        /// every path adds (code, cellValue) to iDChangeTable. Returns true when it appended a new
        /// extension, meaning the cell changed, and false when one was already there. The Random
        /// comes from the caller so one generator can serve many cells.
        /// </summary>
        private bool CellExtensionList(Cell cll, string cellValue, Random random)
        {
            ExtensionList cellExtensions = cll.GetFirstChild<ExtensionList>();

            // No extension list yet: build the list and the extension, then attach the list to the
            // cell.
            if (cellExtensions == null)
            {
                cellExtensions = new ExtensionList();

                string cellUPC;
                // When cellValue equals the ID of a product in the selected document, the code is
                // that product's SpannerUPC, generated and written back if empty, so later cells
                // with the same ID reuse it. With no selected document (the ?. yields null), no
                // match or an empty value, a fresh code is used.
                if (!string.IsNullOrEmpty(cellValue))
                {
                    var product = MainWindow.SharedApp.SelectedDocument?.Products.FirstOrDefault(pr => pr.ID == cellValue);
                    if (product == null)
                    {
                        // Nine characters from random.Next(65, 91), whose upper bound is
                        // exclusive, so each is an uppercase letter A to Z.
                        cellUPC = new string(Enumerable.Range(0, 9).Select(i => (char)random.Next(65, 91)).ToArray());
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(product.SpannerUPC))
                        {
                            cellUPC = new string(Enumerable.Range(0, 9).Select(i => (char)random.Next(65, 91)).ToArray());
                            product.SpannerUPC = cellUPC;
                        }
                        else
                        {
                            cellUPC = product.SpannerUPC;
                        }

                    }
                }
                else
                {
                    cellUPC = new string(Enumerable.Range(0, 9).Select(i => (char)random.Next(65, 91)).ToArray());
                }
                DocumentFormat.OpenXml.Spreadsheet.Extension cellExtension = new DocumentFormat.OpenXml.Spreadsheet.Extension() { Uri = "SpannerUPC-" + cellUPC };
                cellExtensions.AppendChild(cellExtension);
                cll.AppendChild(cellExtensions);

                // Pairs the code with the cell's own value so the caller can map between the two
                // later.
                iDChangeTable.Add(new Tuple<string, string>(cellUPC, cellValue));
                return true;
            }
            else
            {
                // A list exists: look for an extension whose Uri starts with the SpannerUPC
                // prefix; any other extensions in the list are left as they are.
                var cellExtension = cellExtensions.Elements<Extension>().FirstOrDefault(fn => fn.Uri.Value.StartsWith("SpannerUPC-"));
                if (cellExtension == null)
                {
                    string cellUPC;
                    if (!string.IsNullOrEmpty(cellValue))
                    {
                        var product = MainWindow.SharedApp.SelectedDocument?.Products.FirstOrDefault(pr => pr.ID == cellValue);
                        if (product == null)
                        {
                            cellUPC = new string(Enumerable.Range(0, 9).Select(i => (char)random.Next(65, 91)).ToArray());
                        }
                        else
                        {
                            if (string.IsNullOrEmpty(product.SpannerUPC))
                            {
                                cellUPC = new string(Enumerable.Range(0, 9).Select(i => (char)random.Next(65, 91)).ToArray());
                                product.SpannerUPC = cellUPC;
                            }
                            else
                            {
                                cellUPC = product.SpannerUPC;
                            }

                        }
                    }
                    else
                    {
                        cellUPC = new string(Enumerable.Range(0, 9).Select(i => (char)random.Next(65, 91)).ToArray());
                    }
                    // The list is already attached to the cell, so only the new extension is
                    // appended to it here.
                    cellExtension = new Extension() { Uri = "SpannerUPC-" + cellUPC };
                    cellExtensions.AppendChild(cellExtension);
                    iDChangeTable.Add(new Tuple<string, string>(cellUPC, cellValue));
                    return true;
                }
                else
                {
                    // 11 is the length of "SpannerUPC-", so the rest is the stored code, e.g.
                    // "SpannerUPC-ABCDEFGHI" gives "ABCDEFGHI". The stored code is kept even if it
                    // differs from the product's SpannerUPC.
                    var cellUPC = cellExtension.Uri.Value.Substring(11);
                    iDChangeTable.Add(new Tuple<string, string>(cellUPC, cellValue));
                    // False tells the caller the cell was left unchanged.
                    return false;
                }
            }

        }

        #endregion

        #region "Methods"

        /// <summary>
        /// Builds a flat list such as
        /// "Name=Lib|FilePath=…|FieldMap|Library=A|Spanner=B|Scale=1|CustomCommand=…", omitting any
        /// empty library value, with the same &lt;PIPE&gt; and &lt;EQ&gt; escaping as the field
        /// maps.
        /// </summary>
        public string SettingsString()
        {
            List<string> settings = new List<string>();

            if (!string.IsNullOrEmpty(this.name))
            {
                settings.Add("Name=" + this.name.Replace("|", "<PIPE>").Replace("=", "<EQ>"));
            }
            if (!string.IsNullOrEmpty(this.filePath))
            {
                settings.Add("FilePath=" + this.filePath.Replace("|", "<PIPE>").Replace("=", "<EQ>"));
            }
            if (!string.IsNullOrEmpty(this.fileType))
            {
                settings.Add("FileType=" + this.fileType.Replace("|", "<PIPE>").Replace("=", "<EQ>"));
            }
            if (!string.IsNullOrEmpty(this.tableID))
            {
                settings.Add("TableID=" + this.tableID.Replace("|", "<PIPE>").Replace("=", "<EQ>"));
            }
            // Each map's segment is already pipe-joined, so it joins the outer list as several
            // tokens; maps returning an empty string are skipped.
            foreach (ProductLibraryFieldObj fieldMap in this.fieldMaps)
            {
                if (!string.IsNullOrEmpty(fieldMap.SettingsString()))
                {
                    settings.Add(fieldMap.SettingsString());
                }
            }
            // Every custom command becomes its own CustomCommand entry, written in list order, so
            // several can appear.
            foreach (string customCommand in this.customCommands)
            {
                settings.Add("CustomCommand=" + customCommand.Replace("|", "<PIPE>").Replace("=", "<EQ>"));
            }

            return string.Join("|", settings);
        }

        #endregion
    }
}
