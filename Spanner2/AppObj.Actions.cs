using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Spanner2 {
    /// <summary>What the main window's menus ask of the app: images, libraries, interfaces, reports, labels, automations,
    /// synchronisation and the auto save.</summary>
    public partial class AppObj {

        #region images and files

        /// <summary>Asks for an image file and loads it (null when cancelled or unreadable).</summary>
        public BitmapSource OpenImage() {
            OpenFileDialog ofd = new OpenFileDialog { Filter = SpannerLanguage.Image + " " + SpannerLanguage.Files + "|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff" };
            if (ofd.ShowDialog() != true) return null;
            try {
                BitmapImage bmi = new BitmapImage();
                bmi.BeginInit();
                bmi.CacheOption = BitmapCacheOption.OnLoad;
                bmi.UriSource = new Uri(ofd.FileName);
                bmi.EndInit();
                bmi.Freeze();
                return bmi;
            }
            catch (Exception ex) { ProcessError(ex, ofd.FileName); return null; }
        }

        /// <summary>Asks where to save an image and saves it as PNG (or JPEG by the name's extension).</summary>
        public void SaveImage(BitmapSource image) {
            if (image == null) return;
            SaveFileDialog sfd = new SaveFileDialog { Filter = "PNG|*.png|JPEG|*.jpg", DefaultExt = "png", AddExtension = true };
            if (sfd.ShowDialog() == true) SaveImage(image, sfd.FileName);
        }

        public void SaveImage(BitmapSource image, string fileName) {
            if (image == null || string.IsNullOrEmpty(fileName)) return;
            BitmapEncoder encoder = fileName.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) || fileName.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase) ? new JpegBitmapEncoder() : new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            using FileStream fs = new FileStream(fileName, FileMode.Create);
            encoder.Save(fs);
        }

        /// <summary>Deletes the files, reporting those that can't be deleted.</summary>
        public void DeleteFiles(IEnumerable<string> files) {
            List<string> failed = new List<string>();
            foreach (string f in files ?? Enumerable.Empty<string>()) {
                try { if (File.Exists(f)) File.Delete(f); } catch { failed.Add(f); }
            }
            if (failed.Count > 0) MessageBox.Show(SpannerLanguage.Delete + " " + SpannerLanguage.Error + ":\r\n" + string.Join("\r\n", failed), "Spanner");
        }

        /// <summary>Opens the image errors window on the selected document.</summary>
        public void ImageErrorCheck() {
            if (SelectedDocument == null) return;
            // Each Image Error log that ProductObj writes holds ID, UPC, name and image path on its first lines: a row per image, counting its logs.
            string logFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Spanner";
            List<string> logs = Directory.Exists(logFolder) ? Directory.GetFiles(logFolder, "Image Error-*.log").ToList() : new List<string>();
            ImageErrors ie = new ImageErrors() { Owner = Main, errorFiles = logs, ErrorDetails = logs.Select(File.ReadAllLines).Where(l => l.Length > 3).GroupBy(l => l[3]).Select(g => Tuple.Create(g.Key, g.First()[0], g.First()[1], g.First()[2], g.Count())).ToList() };
            ie.DataContext = null; ie.DataContext = ie; // the grid took ErrorDetails when the window was made
            ie.Show();
        }

        /// <summary>Asks for a facade file (a 3D facade: its faces as text lines) and reads it; null when it can't be read.</summary>
        public FacadeObj ReadFacadeFile(string fileName) {
            try {
                if (!File.Exists(fileName)) return null;
                // WriteOutFacadeFile's form: Facade and Block lines hold FacadeString's parts after their kind, Image lines key|side|PNG in base 64.
                string[] lines = File.ReadAllLines(fileName);
                FacadeObj facade = new FacadeObj(lines.Where(l => l.StartsWith("Facade|") || l.StartsWith("Block|")).Select(l => l.Substring(l.IndexOf('|') + 1)).ToArray());
                foreach (string[] image in lines.Where(l => l.StartsWith("Image|")).Select(l => l.Split('|'))) {
                    PointOfSaleObj block = facade.Facades.FirstOrDefault(f => f.Item1 == image[1])?.Item2;
                    if (block != null) block.Images[int.Parse(image[2], CultureInfo.InvariantCulture)] = BitmapFrame.Create(new MemoryStream(Convert.FromBase64String(image[3])), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                }
                return facade;
            }
            catch (Exception ex) { ProcessError(ex, fileName); return null; }
        }

        /// <summary>Asks for an image package (a zip of product images) and unpacks it into the first image folder.</summary>
        public void UnPackImagesFile() {
            OpenFileDialog ofd = new OpenFileDialog { Filter = SpannerLanguage.Image + " " + SpannerLanguage.Files + "|*.zip" };
            if (ofd.ShowDialog() != true) return;
            string folder = ImageSearchMethods.Select(m => SpannerFunctions.FilePathSubstitutions(m.Folder)).FirstOrDefault(Directory.Exists);
            if (folder == null) { MessageBox.Show(SpannerLanguage.Folder + " " + SpannerLanguage.Not + " " + SpannerLanguage.Found, "Spanner"); return; }
            System.IO.Compression.ZipFile.ExtractToDirectory(ofd.FileName, folder, true);
            foreach (DocumentObj doc in Documents) foreach (ProductObj pr in doc.Products) DocumentObj.ReloadImagesOf(pr);
        }

        #endregion

        #region libraries, interfaces, tables

        public void AddNewProductLibrary(string fileName) {
            // The settings string form: name and file (the FilePath setter gives the file's type).
            ProductLibraryInterfaceObj pli = new ProductLibraryInterfaceObj("Name=" + Path.GetFileNameWithoutExtension(fileName).Replace("|", "<PIPE>").Replace("=", "<EQ>") + "|FilePath=" + fileName.Replace("|", "<PIPE>").Replace("=", "<EQ>"));
            // The file's first sheet or table, and each of its headings that names a product property or a classification, mapped to itself.
            List<string> headings = null;
            if (pli.FileType == ".mdb") { pli.TableID = AccessFunctions.GetTableNames(fileName).FirstOrDefault(); if (pli.TableID != null) headings = AccessFunctions.GetFieldNames(fileName, pli.TableID); }
            else using (var spreadsheet = DocumentFormat.OpenXml.Packaging.SpreadsheetDocument.Open(fileName, false)) { pli.TableID = ExcelFunctions.SheetNames(spreadsheet)?.FirstOrDefault(); if (pli.TableID != null) headings = ExcelFunctions.ColumnHeadings(spreadsheet, pli.TableID, 1); }
            foreach (string heading in (headings ?? new List<string>()).Where(h => typeof(ProductObj).GetProperty(h) != null || (SelectedDocument != null && SelectedDocument.ClassificationHeadings.Contains(h))))
                pli.FieldMaps.Add(new ProductLibraryInterfaceObj.ProductLibraryFieldObj { LibraryName = heading, SpannerName = heading, ScaleBy = 1 });
            ProductLibraries.Add(pli);
            Properties.Settings.Default.ProductLibraries ??= new System.Collections.Specialized.StringCollection();
            Properties.Settings.Default.ProductLibraries.Add(pli.SettingsString());
            OpenProductLibrary(pli);
        }

        /// <summary>Reads the library's products into the selected document (a new document when none is open).</summary>
        public void OpenProductLibrary(ProductLibraryInterfaceObj library) {
            if (library == null) return;
            if (SelectedDocument == null) AddNewDocument();
            SelectedDocument.ProductLibraryGetAll(library);
        }

        public void AddNewSalesDataInterface() {
            // The interface matches a document's products, so it needs one open.
            if (SelectedDocument == null) return;
            SalesDataInterfaceObj sdi = new SalesDataInterfaceObj();
            new SalesDataInterface(sdi, SelectedDocument) { Owner = Main }.ShowDialog();
            // The window's Save adds the interface itself; one named but not saved there is added here.
            if (!string.IsNullOrEmpty(sdi.Name) && !SalesDataInterfaces.Contains(sdi)) {
                SalesDataInterfaces.Add(sdi);
                Properties.Settings.Default.SalesDataInterfaces ??= new System.Collections.Specialized.StringCollection();
                Properties.Settings.Default.SalesDataInterfaces.Add(sdi.SettingsString());
            }
        }

        public void OpenSalesDataInterface(SalesDataInterfaceObj sdi) {
            if (sdi == null) return;
            new SalesDataInterface(sdi, SelectedDocument) { Owner = Main }.ShowDialog();
        }

        /// <summary>Imports the sales data of an interface into the selected document.</summary>
        public void LoadFromSalesDataInterface(SalesDataInterfaceObj sdi) {
            if (sdi == null || SelectedDocument == null) return;
            sdi.LoadData();
        }

        /// <summary>A new report table, selected in the report tab.</summary>
        public void AddNewTable() {
            TableDefinitionObj td = new TableDefinitionObj();
            Tables.Add(td);
            SelectedParentTable = td;
        }

        /// <summary>Refreshes the report tab when it shows.</summary>
        public void RefreshReportIfShown() {
            if (Main == null || SelectedDocument == null || SelectedParentTable == null) return;
            if (!Main.TabItem_Report.IsSelected) return;
            Main.RefreshReport();
        }

        public void RefeshProductMatrixIfShown() {
            if (Main == null || SelectedDocument == null || SelectedProductMatrix == null) return;
            SelectedProductMatrix.Update(SelectedDocument);
        }

        /// <summary>Puts the focused report table on the clipboard as tab separated text.</summary>
        public void CopyReportText() {
            TableDefinitionObj table = focusTable ?? SelectedParentTable;
            if (table == null) return;
            Clipboard.SetText(table.SelectedCellsText(true));
        }

        /// <summary>Sets a property of an object by name from its value (a preset's "name=value" text, whose sizes are raw Spanner units).</summary>
        public void UpdateObjectValue(object obj, string property, object value) {
            if (obj == null || string.IsNullOrEmpty(property)) return;
            // A preset's Slope is held in hundredths of a degree, as AngleDown is.
            var pi = obj.GetType().GetProperty(obj is FittingObj && property == "Slope" ? "AngleDown" : property);
            if (pi == null || !pi.CanWrite) return;
            object v = value;
            if (value is string s && pi.PropertyType != typeof(string)) {
                v = Convert.ChangeType(s, pi.PropertyType, CultureInfo.CurrentCulture);
            }
            else if (value != null && !pi.PropertyType.IsInstanceOfType(value)) v = Convert.ChangeType(value, pi.PropertyType, CultureInfo.CurrentCulture);
            pi.SetValue(obj, v);
        }

        #endregion

        #region labels

        /// <summary>Loads the position label choice (the settings' label codes) and relabels.</summary>
        public void LoadLabelling() {
            positionLabelDisplayIndex = Properties.Settings.Default.PositionLabelDisplayIndex;
            if (labelCodeIndex >= LabelOptions.Count) labelCodeIndex = LabelOptions.Count - 1;
            ReLabel();
        }

        /// <summary>Chooses the position label by its name (one of LabelOptions), and relabels.</summary>
        public void ChangePositionLabelling(string labelName) {
            if (string.IsNullOrEmpty(labelName)) return;
            int i = LabelOptions.FindIndex(n => string.Equals(n, labelName, StringComparison.OrdinalIgnoreCase));
            if (i < 0) return;
            labelCodeIndex = i;
            ReLabel();
        }

        /// <summary>Redraws the labels of the shown planograms.</summary>
        public void ReLabel() {
            foreach (DocumentObj doc in Documents) doc.ReLabel();
        }

        #endregion

        #region automations

        public void RunAutomation(AutomationObj automation) {
            if (automation == null) return;
            foreach (StringStringStringObj action in automation.Actions.ToList()) {
                if (!RunAutomationAction(action)) {
                    MessageBox.Show(SpannerLanguage.Automation + " " + SpannerLanguage.Error + ": " + action.String1, "Spanner");
                    break;
                }
            }
        }

        /// <summary>Runs the automation whose actions are on the clipboard (as copied from an automation).</summary>
        public void RunClipboardAutomation() {
            if (!Clipboard.ContainsText()) return;
            RunAutomation(new AutomationObj(Clipboard.GetText()));
        }

        /// <summary>Asks for one automation command and its parameters, and runs it.</summary>
        public void RunManualAction() {
            InputAutomationCommand input = new InputAutomationCommand() { Owner = Main };
            if (input.ShowDialog() == true && !string.IsNullOrEmpty(input.InputAutomation?.String1)) RunAutomationAction(input.InputAutomation);
        }

        /// <summary>Runs one automation command (String1 the command, String2 and String3 its parameters). False when the command isn't known.</summary>
        public bool RunAutomationAction(StringStringStringObj action) {
            if (action == null || string.IsNullOrEmpty(action.String1)) return false;
            return AutomationActions.Run(this, action);
        }

        /// <summary>Where an "Export PPT" or "Export PDF" command writes: its template, its folder and the file. Null when the folder doesn't exist.</summary>
        public (VisualExportObj template, string folder, string exportFilePath)? AutomationExportTarget(StringStringStringObj command) {
            string type = command.String1 == "Export PPT" ? "PPT" : "PDF";
            VisualExportObj template = VisualExports.FirstOrDefault(ve => ve.Type == type && ve.Name == (command.String2 ?? string.Empty).Split('|')[0].Trim()) ?? VisualExports.FirstOrDefault(ve => ve.Type == type);
            string target = SpannerFunctions.FilePathSubstitutions(command.String3 ?? string.Empty);
            string folder = string.IsNullOrEmpty(target) ? Path.GetDirectoryName(SelectedDocument?.filePath ?? string.Empty) : (Directory.Exists(target) ? target : Path.GetDirectoryName(target));
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return null;
            string file = !string.IsNullOrEmpty(target) && !Directory.Exists(target) ? target : Path.Combine(folder, (SelectedDocument?.Name ?? "Spanner") + (type == "PPT" ? ".pptx" : ".pdf"));
            return (template, folder, file);
        }

        /// <summary>The file a "Save Document" command writes: its parameter, or the document's own file.</summary>
        public static string AutomationSavePath(DocumentObj doc, string parameter) {
            string p = SpannerFunctions.FilePathSubstitutions(parameter ?? string.Empty);
            if (string.IsNullOrEmpty(p)) return doc?.filePath;
            if (Directory.Exists(p)) return Path.Combine(p, (doc?.Name ?? "Spanner") + ".spanner");
            return p.EndsWith(".spanner", StringComparison.OrdinalIgnoreCase) ? p : p + ".spanner";
        }

        /// <summary>The file a "Save Image" command writes (a PNG unless named otherwise).</summary>
        public static string AutomationImagePath(string parameter) {
            string p = SpannerFunctions.FilePathSubstitutions(parameter ?? string.Empty);
            if (string.IsNullOrEmpty(p)) return null;
            return Path.HasExtension(p) ? p : p + ".png";
        }

        /// <summary>The way a "Load Images" command loads images, as its Parameter1 names it (case aside); null for none of them.</summary>
        public static string AutomationLoadImagesMode(string parameter) {
            return new[] { "Missing", "Positions Missing", "Reload", "Reload Positions", "Product by Product", "Positions Product by Product", "Clear" }
                .FirstOrDefault(m => string.Equals(m, parameter?.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        #endregion

        #region synchronisation, support, auto save

        public bool HasSharePointSync => Properties.Settings.Default.SharePointSync?.OfType<string>().Any(s => !s.StartsWith("AutoSync:")) == true;
        public bool SharePointSyncAuto => Properties.Settings.Default.SharePointSync?.OfType<string>().Contains("AutoSync:Y") == true;

        /// <summary>Synchronises the settings and libraries with the SharePoint site set in the settings.</summary>
        public void SynchroniseSharePoint() {
            if (!HasSharePointSync) return;
            List<string> lines = Properties.Settings.Default.SharePointSync.OfType<string>().ToList();
            string Setting(string prefix) => lines.FirstOrDefault(l => l.StartsWith(prefix))?.Substring(prefix.Length) ?? string.Empty;
            List<Tuple<string, string>> pathPairs = lines.Where(l => !l.StartsWith("AutoSync:") && !l.StartsWith("SiteId:") && !l.StartsWith("ClientId:") && !l.StartsWith("TenantId:") && l.Contains('|'))
                .Select(l => l.Split('|')).Select(p => new Tuple<string, string>(p[0], p[1])).ToList();
            _ = MSGraphClient.ProcessSharePointTasks(Setting("ClientId:"), Setting("TenantId:"), Setting("SiteId:"), pathPairs);
        }

        /// <summary>Synchronises the settings that are shared through the Sync setting's files; 'onStart' when Spanner starts.</summary>
        public void Synchronise(bool onStart) {
            if (onStart && Properties.Settings.Default.SyncOnStart == 0) return;
            List<StringStringStringObj> sync = (Properties.Settings.Default.Sync?.OfType<string>() ?? Enumerable.Empty<string>())
                .Select(l => l.Split('|')).Where(p => p.Length > 2).Select(p => new StringStringStringObj(p[0], p[1], p[2])).ToList();
            if (sync.Count == 0) return;
            new SynchronisationPanel(onStart, sync) { Owner = Main }.Show();
        }

        /// <summary>Opens an email to the support address with the error log attached as text.</summary>
        public void SendSupportEmail() {
            string to = Properties.Settings.Default.Support;
            if (string.IsNullOrEmpty(to)) return;
            string log = string.Empty;
            try { log = File.ReadAllText(Path.Combine(SpannerFolder, "spanner error.log")); } catch { }
            if (log.Length > 1500) log = log[^1500..];
            Process.Start(new ProcessStartInfo("mailto:" + to + "?subject=" + Uri.EscapeDataString("Spanner support") + "&body=" + Uri.EscapeDataString(log)) { UseShellExecute = true });
        }

        /// <summary>Offers to open the documents auto saved by a session that didn't close, then deletes those saves.</summary>
        public void LoadAutoSaveFiles() {
            string folder = Path.Combine(SpannerFolder, "AutoSave");
            if (!Directory.Exists(folder)) return;
            string[] saves = Directory.GetFiles(folder, "*.spanner");
            if (saves.Length == 0) return;
            if (MessageBox.Show(SpannerLanguage.Open + " " + saves.Length + " auto saved " + SpannerLanguage.Document + "(s)?", "Spanner", MessageBoxButton.YesNo) == MessageBoxResult.Yes) {
                foreach (string s in saves) {
                    DocumentObj doc = OpenDocument(s);
                    if (doc != null) { doc.filePath = null; doc.IsChanged = true; RemoveFromRecentFiles(s); }
                }
            }
            foreach (string s in saves) { try { File.Delete(s); } catch { } }
        }

        private DispatcherTimer autoSaveTimer;

        /// <summary>Saves every changed document into the AutoSave folder every AutoSaveMins minutes (none when 0).</summary>
        public void SetAutoSaveTimer() {
            autoSaveTimer?.Stop();
            int mins = Properties.Settings.Default.AutoSaveMins;
            if (mins <= 0 || Application.Current == null) return;
            autoSaveTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(mins) };
            autoSaveTimer.Tick += (s, e) => {
                string folder = Path.Combine(SpannerFolder, "AutoSave");
                Directory.CreateDirectory(folder);
                foreach (DocumentObj doc in Documents.Where(d => d.IsChanged)) {
                    try { doc.WriteDocumentTo(Path.Combine(folder, "D" + doc.id + ".spanner")); } catch { }
                }
            };
            autoSaveTimer.Start();
        }

        /// <summary>Notes the time Spanner last ran, in the program's registry key (beside its language).</summary>
        public void SetLastTime() {
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Cat Man Toolkit\Spanner");
            key?.SetValue("LastTime", DateTime.Now.ToString("s", CultureInfo.InvariantCulture));
        }

        /// <summary>Deletes the MCP request and response files left in the automation folder.</summary>
        public void ClearCommunicationFiles() {
            string folder = Path.Combine(SpannerFolder, "Automation");
            if (!Directory.Exists(folder)) return;
            foreach (string f in Directory.GetFiles(folder, "*.json")) { try { File.Delete(f); } catch { } }
        }

        /// <summary>Re-merchandises the fittings, each once, then redraws their planograms.</summary>
        public void ReMerchandiseMany(IEnumerable<FittingObj> fittings) {
            List<FittingObj> list = fittings?.Where(f => f != null).Distinct().ToList() ?? new List<FittingObj>();
            foreach (FittingObj f in list) f.ReMerch();
            foreach (PlanogramObj pln in list.Select(f => f.Planogram).Distinct()) pln.ReSize();
        }

        public void OpenAbout() {
            new AboutX() { Owner = Main }.ShowDialog();
        }

        /// <summary>Asks for PSA files and opens each.</summary>
        public void OpenPSA() {
            OpenFileDialog ofd = new OpenFileDialog { Filter = "PSA|*.psa;*.psd", Multiselect = true };
            if (ofd.ShowDialog() == true) foreach (string f in ofd.FileNames) OpenDocument(f);
        }

        /// <summary>Asks for PLNX files and opens each.</summary>
        public void OpenPLNX() {
            OpenFileDialog ofd = new OpenFileDialog { Filter = "PLNX|*.plnx", Multiselect = true };
            if (ofd.ShowDialog() == true) foreach (string f in ofd.FileNames) OpenDocument(f);
        }

        #endregion
    }
}
