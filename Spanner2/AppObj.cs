using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Spanner2 {
    /// <summary>The running Spanner: its open documents and the selected one, libraries, interfaces, settings that are loaded
    /// once, paths, and the AI and MCP state. MainWindow makes one and binds to it.</summary>
    public partial class AppObj : INotifyPropertyChanged {
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "") {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            if (propertyName == nameof(IsCloudMcpConnected)) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(McpColour)));
        }

        public void CallPropertyChanged(string propertyName) {
            NotifyPropertyChanged(propertyName);
        }

        /// <summary>The folder under LocalApplicationData that Spanner keeps its own files in (error log, auto saves, hand-over files).</summary>
        public static string SpannerFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Spanner");

        public MainWindow Main { get; set; }

        public AppObj(MainWindow main) {
            Main = main;
            // What the lists below load may ask the app for its language or units before MainWindow has it.
            MainWindow.SharedApp ??= this;
            try { Directory.CreateDirectory(SpannerFolder); } catch { }
            measurementSystem = string.IsNullOrEmpty(Properties.Settings.Default.Measurement) ? "mm" : Properties.Settings.Default.Measurement;
            undoLimit = Properties.Settings.Default.Undos;
            largeImagePixels = Properties.Settings.Default.LargeImagePixels;
            highlightImagePixels = Properties.Settings.Default.HighlightImagesPixels;
            positionLabelDisplayIndex = Properties.Settings.Default.PositionLabelDisplayIndex;
            favouriteTables = Properties.Settings.Default.FavouriteTables?.OfType<string>().ToList() ?? new List<string>();
            LoadRecentFiles();
            LoadAppLists();
            Documents.CollectionChanged += (s, e) => { NotifyPropertyChanged(nameof(Documents)); NotifyPropertyChanged(nameof(NoDocumentsVisibility)); };
            StartOpenSpannerWatch();
            SetAutoSaveTimer();
        }

        #region documents

        public ObservableCollection<DocumentObj> Documents { get; } = new ObservableCollection<DocumentObj>();

        private DocumentObj selectedDocument;
        public DocumentObj SelectedDocument {
            get => selectedDocument;
            set {
                if (selectedDocument == value) return;
                selectedDocument = value;
                foreach (DocumentObj doc in Documents) doc.CallPropertyChanged(nameof(DocumentObj.Current));
                NotifyPropertyChanged();
            }
        }

        /// <summary>A new, empty document, which becomes the selected one.</summary>
        public DocumentObj AddNewDocument() {
            int n = 1;
            while (Documents.Any(d => d.Name == SpannerLanguage.Document + " " + n)) n++;
            DocumentObj doc = new DocumentObj(this, SpannerLanguage.Document + " " + n);
            Documents.Add(doc);
            SelectedDocument = doc;
            return doc;
        }

        /// <summary>Opens a .spanner or .spnnr file (or selects it when it is already open), and puts it at the top of the
        /// recent files. A file that can't be read is reported and nothing is added.</summary>
        public DocumentObj OpenDocument(string file) {
            try {
                if (string.IsNullOrWhiteSpace(file)) return null;
                file = file.Trim().Trim('"');
                DocumentObj open = Documents.FirstOrDefault(d => !string.IsNullOrEmpty(d.filePath) && string.Equals(Path.GetFullPath(d.filePath), Path.GetFullPath(file), StringComparison.OrdinalIgnoreCase));
                if (open != null) {
                    SelectedDocument = open;
                    return open;
                }
                if (!File.Exists(file)) {
                    MessageBox.Show(SpannerLanguage.File + " " + SpannerLanguage.Not + " " + SpannerLanguage.Found + ": " + file, "Spanner");
                    RemoveFromRecentFiles(file);
                    return null;
                }
                DocumentObj doc = DocumentObj.ReadAnyDocumentFile(this, file);
                if (doc == null) return null;
                Documents.Add(doc);
                SelectedDocument = doc;
                AddToRecentFiles(doc.Name, file);
                try { Properties.Settings.Default.DocumentsLastDir = Path.GetDirectoryName(Path.GetFullPath(file)); } catch { }
                return doc;
            }
            catch (Exception ex) {
                ProcessError(ex, file);
                return null;
            }
        }

        /// <summary>Opens the document editor on the selected document.</summary>
        public void EditSelectedDocument() {
            if (SelectedDocument == null) return;
            new DocumentEditor(SelectedDocument) { Owner = Main }.ShowDialog();
        }

        /// <summary>Closes every document, each asking to save its changes first. False when the user cancelled one.</summary>
        public bool CloseAllDocuments() {
            foreach (DocumentObj doc in Documents.ToList()) {
                if (!doc.CloseDocument()) return false;
            }
            return true;
        }

        #endregion

        #region recent files

        /// <summary>The recently opened files, newest first: Item1 the document's name, Item2 its path. Kept in the RecentFiles
        /// setting as "name|path".</summary>
        public ObservableCollection<Tuple<string, string>> RecentFiles { get; } = new ObservableCollection<Tuple<string, string>>();

        private int recentFilesCount;
        public int RecentFilesCount { get => recentFilesCount; set { recentFilesCount = value; NotifyPropertyChanged(); } }

        private void LoadRecentFiles() {
            RecentFiles.Clear();
            foreach (string s in Properties.Settings.Default.RecentFiles?.OfType<string>() ?? Enumerable.Empty<string>()) {
                string[] parts = s.Split('|');
                string path = parts.Length > 1 ? parts[1] : parts[0];
                string name = parts.Length > 1 ? parts[0] : Path.GetFileNameWithoutExtension(path);
                if (!string.IsNullOrEmpty(path) && !RecentFiles.Any(rf => string.Equals(rf.Item2, path, StringComparison.OrdinalIgnoreCase))) RecentFiles.Add(new Tuple<string, string>(name, path));
            }
            RecentFiles.CollectionChanged += (s, e) => SaveRecentFiles();
        }

        private void SaveRecentFiles() {
            Properties.Settings.Default.RecentFiles ??= new System.Collections.Specialized.StringCollection();
            Properties.Settings.Default.RecentFiles.Clear();
            Properties.Settings.Default.RecentFiles.AddRange(RecentFiles.Select(rf => rf.Item1 + "|" + rf.Item2).ToArray());
            try { Properties.Settings.Default.Save(); } catch { }
        }

        /// <summary>Puts the file at the top of the recent files, keeping at most 20.</summary>
        public void AddToRecentFiles(string name, string path) {
            if (string.IsNullOrEmpty(path)) return;
            foreach (var rf in RecentFiles.Where(rf => string.Equals(rf.Item2, path, StringComparison.OrdinalIgnoreCase)).ToList()) RecentFiles.Remove(rf);
            RecentFiles.Insert(0, new Tuple<string, string>(string.IsNullOrEmpty(name) ? Path.GetFileNameWithoutExtension(path) : name, path));
            while (RecentFiles.Count > 20) RecentFiles.RemoveAt(RecentFiles.Count - 1);
            Main?.RefreshRecentFiles();
        }

        public void RemoveFromRecentFiles(string path) {
            foreach (var rf in RecentFiles.Where(rf => string.Equals(rf.Item2, path, StringComparison.OrdinalIgnoreCase)).ToList()) RecentFiles.Remove(rf);
            Main?.RefreshRecentFiles();
        }

        #endregion

        #region files handed over by a second start

        private DispatcherTimer openSpannerTimer;
        private int mcpSessionsShown;

        /// <summary>A second start of Spanner with files to open writes them, one path a line, to a *.open-spanner file in the
        /// Spanner folder and closes (App.Application_Startup). This instance looks for those files every second, opens what they
        /// list and deletes them.</summary>
        private void StartOpenSpannerWatch() {
            if (Application.Current == null) return;
            openSpannerTimer = new DispatcherTimer(DispatcherPriority.Background, Application.Current.Dispatcher) { Interval = TimeSpan.FromSeconds(1) };
            openSpannerTimer.Tick += (s, e) => {
                PickUpOpenSpannerFiles();
                // The MCP light follows the pairings AIObjects makes and ends in mcpSessions.
                if (mcpSessions.Count != mcpSessionsShown) { mcpSessionsShown = mcpSessions.Count; NotifyPropertyChanged(nameof(McpColour)); }
            };
            openSpannerTimer.Start();
        }

        public void PickUpOpenSpannerFiles() {
            string[] handOvers;
            try { handOvers = Directory.GetFiles(SpannerFolder, "*.open-spanner"); }
            catch { return; }
            foreach (string handOver in handOvers.OrderBy(f => { try { return File.GetCreationTimeUtc(f); } catch { return DateTime.MaxValue; } })) {
                string[] files;
                try {
                    files = File.ReadAllLines(handOver);
                    File.Delete(handOver);
                }
                catch (IOException) { continue; } // still being written: the next tick takes it
                catch (UnauthorizedAccessException) { continue; }
                foreach (string file in files.Where(f => !string.IsNullOrWhiteSpace(f))) OpenDocument(file);
                if (Main != null) {
                    if (Main.WindowState == WindowState.Minimized) Main.WindowState = WindowState.Normal;
                    Main.Activate();
                }
            }
        }

        #endregion

        #region errors

        /// <summary>Reports an error to the user (unless show is false) and appends it to the error log in the Spanner folder.</summary>
        public void ProcessError(Exception ex, string extra = null, bool show = true) {
            if (ex == null) return;
            try {
                File.AppendAllText(Path.Combine(SpannerFolder, "spanner error.log"), DateTime.Now.ToString("s", CultureInfo.InvariantCulture) + " " + ex.GetType().Name + ": " + ex.Message + (extra == null ? string.Empty : " (" + extra + ")") + "\r\n" + ex.StackTrace + "\r\n");
            }
            catch { }
            string msg = ex.Message + (extra == null ? string.Empty : "\r\n" + extra);
            if (show) ShowError(msg);
        }

        public void ProcessError(string message) {
            if (string.IsNullOrEmpty(message)) return;
            try { File.AppendAllText(Path.Combine(SpannerFolder, "spanner error.log"), DateTime.Now.ToString("s", CultureInfo.InvariantCulture) + " " + message + "\r\n"); } catch { }
            ShowError(message);
        }

        private static void ShowError(string msg) {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null) return;
            if (dispatcher.CheckAccess()) MessageBox.Show(msg, "Spanner " + SpannerLanguage.Error, MessageBoxButton.OK, MessageBoxImage.Warning);
            else dispatcher.BeginInvoke(new Action(() => MessageBox.Show(msg, "Spanner " + SpannerLanguage.Error, MessageBoxButton.OK, MessageBoxImage.Warning)));
        }

        #endregion

        #region language

        /// <summary>Text in the user's language. Words in square brackets ("[Side] [View]") are each looked up in SpannerLanguage;
        /// text with no brackets is looked up whole, and then word by word. What has no translation stays as it is.</summary>
        public string LanguageSubstitution(string text) {
            if (string.IsNullOrEmpty(text)) return text;
            if (text.Contains('[')) {
                return Regex.Replace(text, @"\[([^\[\]]+)\]", m => Lookup(m.Groups[1].Value) ?? m.Groups[1].Value);
            }
            string whole = Lookup(text);
            if (whole != null) return whole;
            return string.Join(" ", text.Split(' ').Select(w => Lookup(w) ?? w));
        }

        /// <summary>The reverse of LanguageSubstitution for one word or phrase: the English key whose translation it is.</summary>
        public string LanguageSubstituteBack(string text) {
            if (string.IsNullOrEmpty(text)) return text;
            var set = SpannerLanguage.ResourceManager.GetResourceSet(CultureInfo.CurrentUICulture, true, true);
            if (set != null) {
                foreach (System.Collections.DictionaryEntry de in set) {
                    if (de.Value is string v && string.Equals(v, text, StringComparison.CurrentCultureIgnoreCase)) return de.Key as string;
                }
            }
            return text;
        }

        private static string Lookup(string key) {
            if (string.IsNullOrEmpty(key)) return null;
            try { return SpannerLanguage.ResourceManager.GetString(key.Trim(), SpannerLanguage.Culture); }
            catch { return null; }
        }

        /// <summary>A code name with spaces between its words: "SelectedLinearSpace" gives "Selected Linear Space", "Planogram_Space" gives "Planogram Space".</summary>
        public string SpacedName(string name) {
            if (string.IsNullOrEmpty(name)) return name;
            string s = name.Replace('_', ' ');
            s = Regex.Replace(s, @"(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", " ");
            return Regex.Replace(s, @"\s+", " ").Trim();
        }

        /// <summary>Replaces the variables a description may hold (&lt;SELECTEDPLANOGRAM&gt;, &lt;COMPARISONPLAN&gt;, &lt;DOCUMENT&gt;,
        /// &lt;ROWVIEW&gt;, &lt;DATE&gt;) with their values, and translates the words in square brackets.</summary>
        public string VariableSubstitution(string text) {
            if (string.IsNullOrEmpty(text)) return text;
            DocumentObj doc = SelectedDocument;
            string s = text
                .Replace("<SELECTEDPLANOGRAM>", doc?.SelectedPlanogram?.Name ?? string.Empty)
                .Replace("<COMPARISONPLAN>", doc?.ComparisonPlan?.Name ?? string.Empty)
                .Replace("<DOCUMENT>", doc?.Name ?? string.Empty)
                .Replace("<ROWVIEW>", doc != null && doc.RowViewIndex >= 0 && doc.RowViewIndex < doc.ClassificationHeadings.Count ? doc.ClassificationHeadings[doc.RowViewIndex] : string.Empty)
                .Replace("<DATE>", DateTime.Now.ToShortDateString());
            return LanguageSubstitution(s);
        }

        #endregion

        #region measurement

        /// <summary>The user's unit for lengths: "mm", "cm" or "inches". Spanner keeps lengths as whole micrometres.</summary>
        public string measurementSystem = "mm";

        /// <summary>True for metric units, false for inches.</summary>
        public bool IsDecimal => !measurementSystem.Contains("inch", StringComparison.OrdinalIgnoreCase);

        /// <summary>Micrometres in one of the user's units.</summary>
        public double LinearMultiplier => measurementSystem == "mm" ? 1000d : (measurementSystem.Contains("cm") ? 10000d : 25400d);

        /// <summary>A Spanner measurement in the user's unit: dimension 1 a length (micrometres), 2 an area, 3 a volume.</summary>
        public string SpannerMeasurementToPhysicalMeasurement(long value, int dimension = 1) {
            return DoubleMeasurementToPhysicalMeasurement(value / Math.Pow(LinearMultiplier, dimension), dimension);
        }

        /// <summary>A measurement already in the user's unit (squared for dimension 2, cubed for 3, as SpannerMeasurementToDouble gives), with the decimal places
        /// that hold a whole micrometre in that unit (3 in mm, 4 in cm, 5 in inches), so a size shown in a box reads back unchanged.</summary>
        public string DoubleMeasurementToPhysicalMeasurement(double value, int dimension = 1) {
            int decimals = (int)Math.Ceiling(Math.Log10(LinearMultiplier));
            return Math.Round(value, decimals).ToString("0." + new string('#', decimals), CultureInfo.CurrentCulture);
        }

        /// <summary>A Spanner length (micrometres) as a number in the user's unit.</summary>
        public double SpannerMeasurementToDouble(long value) => value / LinearMultiplier;

        public double SpannerMeasurementToDouble(double value) => value / LinearMultiplier;

        /// <summary>The length a user typed, in the user's unit unless it names one (mm, cm, m, in or "), as micrometres.
        /// Text that isn't a number gives 0.</summary>
        public long PhysicalMeasurementToSpannerMeasurement(string text) {
            if (string.IsNullOrWhiteSpace(text)) return 0;
            string t = text.Trim().ToLowerInvariant();
            double mult = LinearMultiplier;
            if (t.EndsWith("mm")) { mult = 1000; t = t[..^2]; }
            else if (t.EndsWith("cm")) { mult = 10000; t = t[..^2]; }
            else if (t.EndsWith("inches")) { mult = 25400; t = t[..^6]; }
            else if (t.EndsWith("in")) { mult = 25400; t = t[..^2]; }
            else if (t.EndsWith("\"")) { mult = 25400; t = t[..^1]; }
            else if (t.EndsWith("m")) { mult = 1000000; t = t[..^1]; }
            t = t.Trim();
            if (!double.TryParse(t, NumberStyles.Float, CultureInfo.CurrentCulture, out double v) && !double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return 0;
            return (long)Math.Round(v * mult);
        }

        #endregion
    }
}
