using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace Spanner2
{
    /// <summary>
    /// The settings and working state of a sales data interface: what SettingsString writes, the
    /// codes that place measures, outlets and time in a sheet, and the lists an import fills.
    /// </summary>
    public partial class SalesDataInterfaceObj : INotifyPropertyChanged
    {
        public SalesDataInterfaceObj()
        {
        }

        /// <summary>
        /// Reads a line written by SettingsString.
        /// </summary>
        public SalesDataInterfaceObj(string settings)
        {
            List<string> items = (settings ?? string.Empty).Split("|").ToList();
            int i = 0;
            string Next() => i < items.Count ? items[i++] : string.Empty;
            string Unpipe(string s) => s.Replace("<pipe>", "|");
            int Count(string item, string prefix) => item.StartsWith(prefix, StringComparison.Ordinal) && int.TryParse(item.Substring(prefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : -1;

            name = Unpipe(Next());
            filePath = Next();
            ProductIDCode = Next();
            ProductDescriptionCodes = Next();
            string measure = Next();
            string outlet = Next();
            string time = Next();

            // Columns with an empty part were not written, so fewer pairs can follow the count.
            int classificationCount = Count(Next(), "ClassificationColumns:");
            for (int c = 0; c < classificationCount && i + 1 < items.Count && !items[i].StartsWith("ignore:", StringComparison.Ordinal) && !items[i].StartsWith("sheets:", StringComparison.Ordinal) && items[i] != "all"; c++)
            {
                string heading = Unpipe(Next());
                ClassificationColumns.Add(new StringStringObj(heading, Next()));
            }

            string sheets = Next();
            if (sheets.StartsWith("ignore:", StringComparison.Ordinal))
            {
                int n = Count(sheets, "ignore:");
                for (int s = 0; s < n; s++) ignoreSheetNames.Add(Unpipe(Next()));
            }
            else if (sheets.StartsWith("sheets:", StringComparison.Ordinal))
            {
                int n = Count(sheets, "sheets:");
                for (int s = 0; s < n; s++) sheetNames.Add(Unpipe(Next()));
            }

            matchToSpanner = Next() == "MatchToSpanner";
            addUnMatched = Next() == "AddUnMatchedProducts";
            addOutlets = Next() == "AddUnMatchedOutlets";
            updateProductMatches = Next() == "UpdateProductMatches";

            string item = Next();
            if (item.StartsWith("Update-", StringComparison.Ordinal))
            {
                update = item.Substring("Update-".Length);
                item = Next();
            }

            // Each match is dimensions, external header, a count and that many Spanner names; an
            // invalid match was written as one empty item.
            int matchCount = Count(item, "savedMatches:");
            for (int m = 0; m < matchCount && i < items.Count; m++)
            {
                string dimensions = Next();
                if (string.IsNullOrEmpty(dimensions)) continue;
                string external = Unpipe(Next());
                int parts = int.TryParse(Next(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int p) ? p : 0;
                List<string> spanner = new List<string>();
                for (int s = 0; s < parts; s++) spanner.Add(Unpipe(Next()));
                savedMatches.Add((dimensions, external, spanner));
            }

            int commandCount = Count(Next(), "CustomCommands:");
            for (int c = 0; c < commandCount && i < items.Count; c++)
            {
                CustomCommands.Add(new StringStringStringObj(Next(), Next(), Next()));
            }

            List<string> flags = items.Skip(i).ToList();
            MeasureCode = measure;
            OutletCode = outlet;
            TimeCode = time;
            if (flags.Contains("FixedMeasure")) FixedMeasure = measure;
            if (flags.Contains("FixedOutlet")) FixedOutlet = outlet;
            if (flags.Contains("FixedTime")) FixedTime = time;
        }

        private string name;
        public string Name
        {
            get { return name; }
            set { name = value; NotifyPropertyChanged(); }
        }

        private string filePath;
        public string FilePath
        {
            get { return filePath; }
            set { filePath = value; NotifyPropertyChanged(); }
        }

        #region Codes
        // A code of digits is a sheet row whose cells head the columns (RowCol 0); a code of letters
        // is a sheet column whose cells head the rows (RowCol 1); a fixed value applies to the whole
        // sheet (RowCol 2). Indices are 1-based sheet positions, -1 when not set.
        private int measureRowCol = -1;
        private int outletRowCol = -1;
        private int timeRowCol = -1;
        private int measureIndex = -1;
        private int outletIndex = -1;
        private int timeIndex = -1;
        private int timeIndex2 = -1;
        private int productIDIndex = -1;
        private List<int> productDescriptionIndices = new List<int>();

        private string measureCode = string.Empty;
        private string outletCode = string.Empty;
        private string timeCode = string.Empty;
        private string productIDCode = string.Empty;
        private string productDescriptionCodes = string.Empty;
        private string fixedMeasure;
        private string fixedOutlet;
        private string fixedTime;

        public int OutletRowCol { get { return outletRowCol; } }

        private static List<string> CodeParts(string code)
        {
            return (code ?? string.Empty).Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        /// <summary>
        /// Reads one code as (RowCol, index): (0, row) for digits, (1, column) for letters, or
        /// (-1, -1) for anything else.
        /// </summary>
        private static (int rowCol, int index) ReadCode(string code)
        {
            if (!string.IsNullOrEmpty(code))
            {
                if (code.All(char.IsDigit) && int.TryParse(code, NumberStyles.Integer, CultureInfo.InvariantCulture, out int row) && row > 0)
                {
                    return (0, row);
                }
                if (code.All(char.IsLetter))
                {
                    int col = ExcelFunctions.ColNo(code.ToUpperInvariant());
                    if (col > 0) return (1, col);
                }
            }
            return (-1, -1);
        }

        public string MeasureCode
        {
            get { return measureRowCol == 2 ? fixedMeasure : measureCode; }
            set
            {
                measureCode = value ?? string.Empty;
                (measureRowCol, measureIndex) = ReadCode(CodeParts(value).FirstOrDefault());
                NotifyPropertyChanged();
            }
        }

        public string OutletCode
        {
            get { return outletRowCol == 2 ? fixedOutlet : outletCode; }
            set
            {
                outletCode = value ?? string.Empty;
                (outletRowCol, outletIndex) = ReadCode(CodeParts(value).FirstOrDefault());
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// One or two codes; a second row of column headers may carry a second time label.
        /// </summary>
        public string TimeCode
        {
            get { return timeRowCol == 2 ? fixedTime : timeCode; }
            set
            {
                timeCode = value ?? string.Empty;
                List<string> parts = CodeParts(value);
                (timeRowCol, timeIndex) = ReadCode(parts.FirstOrDefault());
                timeIndex2 = -1;
                if (parts.Count > 1)
                {
                    var second = ReadCode(parts[1]);
                    if (second.rowCol == timeRowCol && second.rowCol == 0) timeIndex2 = second.index;
                }
                NotifyPropertyChanged();
            }
        }

        public string ProductIDCode
        {
            get { return productIDCode; }
            set
            {
                productIDCode = value ?? string.Empty;
                var code = ReadCode(CodeParts(value).FirstOrDefault());
                productIDIndex = code.rowCol == 1 ? code.index : -1;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// One or more column letters whose texts join to make a product's description.
        /// </summary>
        public string ProductDescriptionCodes
        {
            get { return productDescriptionCodes; }
            set
            {
                productDescriptionCodes = value ?? string.Empty;
                productDescriptionIndices = CodeParts(value).Select(ReadCode).Where(c => c.rowCol == 1).Select(c => c.index).Distinct().OrderBy(c => c).ToList();
                NotifyPropertyChanged();
            }
        }

        public string FixedMeasure
        {
            get { return fixedMeasure; }
            set
            {
                fixedMeasure = value;
                if (!string.IsNullOrEmpty(value)) measureRowCol = 2;
                else if (measureRowCol == 2) MeasureCode = measureCode;
                NotifyPropertyChanged();
            }
        }

        public string FixedOutlet
        {
            get { return fixedOutlet; }
            set
            {
                fixedOutlet = value;
                if (!string.IsNullOrEmpty(value)) outletRowCol = 2;
                else if (outletRowCol == 2) OutletCode = outletCode;
                NotifyPropertyChanged();
            }
        }

        public string FixedTime
        {
            get { return fixedTime; }
            set
            {
                fixedTime = value;
                if (!string.IsNullOrEmpty(value)) timeRowCol = 2;
                else if (timeRowCol == 2) TimeCode = timeCode;
                NotifyPropertyChanged();
            }
        }
        #endregion

        public List<StringStringObj> ClassificationColumns { get; set; } = new List<StringStringObj>();

        internal List<string> sheetNames = new List<string>();
        internal List<string> ignoreSheetNames = new List<string>();
        public List<string> SheetNames
        {
            get { return sheetNames; }
            set { sheetNames = value ?? new List<string>(); NotifyPropertyChanged(); }
        }
        public List<string> IgnoreSheetNames
        {
            get { return ignoreSheetNames; }
            set { ignoreSheetNames = value ?? new List<string>(); NotifyPropertyChanged(); }
        }

        private bool matchToSpanner = true;
        public bool MatchToSpanner
        {
            get { return matchToSpanner; }
            set { matchToSpanner = value; NotifyPropertyChanged(); }
        }

        private bool addUnMatched;
        public bool AddUnMatched
        {
            get { return addUnMatched; }
            set { addUnMatched = value; NotifyPropertyChanged(); }
        }

        private bool addOutlets;
        public bool AddOutlets
        {
            get { return addOutlets; }
            set { addOutlets = value; NotifyPropertyChanged(); }
        }

        private bool updateProductMatches = true;
        public bool UpdateProductMatches
        {
            get { return updateProductMatches; }
            set { updateProductMatches = value; NotifyPropertyChanged(); }
        }

        /// <summary>
        /// How imported values meet existing ones: "Update", "Clear All" or "Clear Matched".
        /// </summary>
        private string update = "Update";
        public string Update
        {
            get { return update; }
            set { update = value; NotifyPropertyChanged(); }
        }

        /// <summary>
        /// Dimension matches: the dimensions ("Measures Time"), the sheet's header text and the
        /// Spanner names, one per dimension.
        /// </summary>
        public List<(string dimension, string excelColumnHeader, List<string> matches)> savedMatches { get; set; } = new List<(string dimension, string excelColumnHeader, List<string> matches)>();

        /// <summary>
        /// The saved matches as rows, with the Spanner names joined by spaces.
        /// </summary>
        public List<StringStringStringObj> SavedMatches
        {
            get { return savedMatches.Select(sm => new StringStringStringObj(sm.Item1, sm.Item2, string.Join(" ", sm.Item3 ?? new List<string>()))).ToList(); }
        }

        public ObservableCollection<StringStringStringObj> CustomCommands { get; set; } = new ObservableCollection<StringStringStringObj>();

        #region Import state
        private bool failed;
        public List<ImportSheetObj> dataSheets { get; set; } = new List<ImportSheetObj>();
        public List<StringStringObj> timeSubstitutes { get; set; } = new List<StringStringObj>();
        public List<StringStringObj> outletSubstitutes { get; set; } = new List<StringStringObj>();
        public List<Tuple<string, List<string>>> timeGroups { get; set; } = new List<Tuple<string, List<string>>>();
        public List<Tuple<string, List<string>>> outletGroups { get; set; } = new List<Tuple<string, List<string>>>();
        public List<(string dimension, string excelColumnHeader, List<string> matches)> importHeaders { get; set; } = new List<(string dimension, string excelColumnHeader, List<string> matches)>();
        public List<ImportProductObj> ImportedProducts { get; set; } = new List<ImportProductObj>();
        public List<MatchObj> matches { get; set; } = new List<MatchObj>();
        public List<string> addedOutlets { get; set; } = new List<string>();
        public List<int> importMeasuresIndices { get; set; } = new List<int>();
        public List<int> importOutletsIndices { get; set; } = new List<int>();
        public List<int> importTimeIndices { get; set; } = new List<int>();
        public int importedMeasureCount { get; set; }
        public int importedOutletCount { get; set; }
        public int importedTimeCount { get; set; }

        private List<double> measureScaling = new List<double>();
        private List<double> timeScaling = new List<double>();
        private List<List<double>> measureTimeScaling = new List<List<double>>();
        private List<StringStringStringObj> importCalculateCommands = new List<StringStringStringObj>();
        private List<SalesImportCalcObj> compiledSalesImportCalculations = new List<SalesImportCalcObj>();
        public List<Tuple<string, List<double>>> productAggregations { get; set; } = new List<Tuple<string, List<double>>>();
        private List<Tuple<string, List<Tuple<string, int, int, double>>, List<Tuple<string, int, int, double>>>> aggregationMeasures;

        // Operands of the aggregate calculations, shared by every step.
        private List<Tuple<string, double>> lhs;
        private List<Tuple<string, double>> rhs;
        private List<Tuple<string, double>> rslt;
        private List<List<Tuple<string, double>>> vars;

        /// <summary>
        /// Steps run for the length of an import (the "pre:" commands); the import's own step takes them over.
        /// </summary>
        private List<DoingObj> tempDoings = new List<DoingObj>();

        /// <summary>
        /// Parameters handed in by an automation command that runs this interface.
        /// </summary>
        public List<string> automationParameters { get; set; }

        public List<(string, string)> aiManualMatches { get; set; } = new List<(string, string)>();
        public List<ProductMatching.CodePair> aiMatchFilePairs { get; set; }
        public string aiMatchFileSource { get; set; }
        #endregion

        /// <summary>
        /// Loads the data with the saved settings and matches, without the window: the file is
        /// read, measures, outlets and time are mapped, products matched, and the matched
        /// products receive the data. Returns false when any step finds nothing to go on.
        /// </summary>
        public bool LoadData()
        {
            ImportData();
            if (failed || !dataSheets.Any(ds => ds != null && ds.Import) || !ExcelStructureMapped())
            {
                UndoTempDoings();
                return false;
            }
            MapMeasureOutletTime();
            if (!MeasureOutletTimeMapped())
            {
                UndoTempDoings();
                return false;
            }
            MakeHeaderIndices();
            if (timeGroups != null && timeGroups.Count > 0) AggregateTime();
            if (outletGroups != null && outletGroups.Count > 0) AggregateOutlets();
            MakeHeaderIndicesSummary();
            MatchProducts();
            matches = matches.Where(m => m.ImportProduct != null && m.Product != null).ToList();
            if (matches.Count == 0 && !addUnMatched)
            {
                UndoTempDoings();
                return false;
            }
            UpdateData();
            return true;
        }

        /// <summary>
        /// Runs the "pre:" custom commands (document time periods and their names) as temporary
        /// steps that the import's own step takes over (SalesDataImport replays them and reverses
        /// them at its end), or that UndoTempDoings reverses when no import follows.
        /// </summary>
        public void DoTempDoings()
        {
            DocumentObj doc = MainWindow.SharedApp.SelectedDocument;
            if (doc == null) return;
            tempDoings.AddRange(DoPeriodCommands(doc, "pre:"));
        }

        /// <summary>
        /// Reverses the steps DoTempDoings ran, last first.
        /// </summary>
        public void UndoTempDoings()
        {
            for (int t = tempDoings.Count - 1; t >= 0; t--)
            {
                tempDoings[t].DoingDo(true);
            }
            tempDoings.Clear();
        }

        /// <summary>
        /// Runs the custom commands with this prefix ("pre:" or "post:") that set the document's
        /// time periods or their names (Time1, Time2, Times, Set Previous, Set Latest), each as a
        /// step; gives the steps run.
        /// </summary>
        private List<DoingObj> DoPeriodCommands(DocumentObj doc, string prefix)
        {
            List<DoingObj> done = new List<DoingObj>();
            foreach (StringStringStringObj cc in CustomCommands.Where(c => c != null && !string.IsNullOrEmpty(c.String1) && c.String1.StartsWith(prefix, StringComparison.Ordinal)).ToList())
            {
                string command = cc.String1.Substring(prefix.Length);
                foreach (DoingObj doing in (command == "Times" ? new[] { PeriodDoing(doc, "Time1", cc.String2), PeriodDoing(doc, "Time2", cc.String3) } : new[] { PeriodDoing(doc, command, cc.String2) }).Where(d => d != null))
                {
                    doing.DoingDo(false);
                    done.Add(doing);
                }
            }
            return done;
        }

        private static DoingObj PeriodDoing(DocumentObj doc, string command, string value)
        {
            switch (command)
            {
                case "Time1":
                    if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int time1) && time1 > 0 && time1 != doc.Time1)
                        return new DoingObj(doc) { doingAction = "Change Time 1", targetObject = doc, index1 = doc.Time1, index2 = time1 };
                    break;
                case "Time2":
                    if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int time2) && time2 > 0 && time2 != doc.Time2)
                        return new DoingObj(doc) { doingAction = "Change Time 2", targetObject = doc, index1 = doc.Time2, index2 = time2 };
                    break;
                case "Set Previous":
                    if (!string.IsNullOrEmpty(value) && value != doc.Previous)
                        return new DoingObj(doc) { doingAction = "Change Previous Description", targetObject = doc, referenceObject1 = doc.Previous, referenceObject2 = value };
                    break;
                case "Set Latest":
                    if (!string.IsNullOrEmpty(value) && value != doc.Latest)
                        return new DoingObj(doc) { doingAction = "Change Latest Description", targetObject = doc, referenceObject1 = doc.Latest, referenceObject2 = value };
                    break;
            }
            return null;
        }
    }
}
