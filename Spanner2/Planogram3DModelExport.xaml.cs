/*
 * Collects options for exporting a planogram as a glb and/or glTF 3D model, then runs the export.
 * The export either writes to a file chosen in a save dialog or, when `upload` is set, returns the
 * bytes in `uploadBytes`. The constructor flattens product textures into `Textures`, hides the
 * point-of-sale tab when no point of sale has textures, pre-checks classifications, and seeds one
 * data row. GreenTick_Click may run the "Other Merch Positions" automation first. It then encodes
 * the checked classifications and the `ExportData` rows into `ExportPlanogram.gltfExport`, calls
 * `GLTFfunctions.ExportPlanogramGLB`, and undoes the automation entries it added. The remaining
 * handlers filter and edit textures and reorder data rows.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace Spanner2
{
    /// <summary>
    /// Interaction logic for Planogram3DModelExport.xaml
    /// </summary>
    public partial class Planogram3DModelExport : Window, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// With no argument, CallerMemberName fills in the name of the calling property.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Public wrapper so code outside a property setter, such as Window_ContentRendered, can
        /// raise a change for any property name.
        /// </summary>
        public void CallPropertyChanged(string propertyName)
        {
            NotifyPropertyChanged(propertyName);
        }

        /// <summary>
        /// Read from MainWindow.SharedApp on every access, not cached, so it always reflects
        /// whichever document is selected at that moment.
        /// </summary>
        public DocumentObj Doc { get { return MainWindow.SharedApp.SelectedDocument; } }

        private PlanogramObj exportPlanogram;
        /// <summary>
        /// Until a planogram is assigned, reads fall through to the document's selected planogram.
        /// The setter also raises TrayCaseOtherToUnit, because that visibility is computed from
        /// whichever planogram this returns.
        /// </summary>
        public PlanogramObj ExportPlanogram
        {
            get
            {
                if (exportPlanogram == null)
                {
                    return Doc.SelectedPlanogram;
                }
                else
                {
                    return exportPlanogram;
                }
            }
            set
            {
                exportPlanogram = value;
                this.NotifyPropertyChanged("ExportPlanogram");
                this.NotifyPropertyChanged("TrayCaseOtherToUnit");
            }
        }

        private int maxImageDimension;
        public int MaxImageDimension
        {
            // A stored 0, the unset default, reads as 256. The setter raises no change
            // notification.
            get
            { return (maxImageDimension == 0 ? 256 : maxImageDimension); }
            set
            { maxImageDimension = value; }
        }
        /// <summary>
        /// Builds a new list on every read, so bindings get a fresh but equal list each time.
        /// </summary>
        public List<int> ImageDimensions { get { return new List<int> { 64, 128, 256, 512, 1024, 2048 }; } }

        private string fileType;
        public string FileType
        {
            // A null or empty value reads as "glb". The combined option "glb & glTF" is recognised
            // in GreenTick_Click by its '&'.
            get
            { return string.IsNullOrEmpty(fileType) ? "glb" : fileType; }
            set
            { fileType = value; }
        }

        public List<string> FileTypes { get { return new List<string> { "glb", "glTF", "glb & glTF" }; } }

        public Visibility TrayCaseOtherToUnit
        {
            get
            {
                // Visible when any position on any fitting has a MerchStyle not starting with
                // "unit" (case-insensitive), or has side cap or cap facings whose style starts
                // with "unit". Example: a position styled "Tray" makes this Visible, while a
                // planogram whose positions are all plain "Unit" with no caps gives Collapsed.
                return ExportPlanogram != null && ExportPlanogram.Fittings.SelectMany(ft => ft.Positions).Any(psn => !psn.MerchStyle.StartsWith("unit", StringComparison.OrdinalIgnoreCase) || ((psn.SideCapLinearFacings > 0 && psn.SideCapMerchStyle.StartsWith("unit", StringComparison.OrdinalIgnoreCase)) || (psn.CapLinearFacings > 0 && psn.CapMerchStyle.StartsWith("unit", StringComparison.OrdinalIgnoreCase)))) ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        public bool TrayCaseOtherToUnitBool
        {
            get
            {
                // Same test as TrayCaseOtherToUnit, as a bool. GreenTick_Click reads it before the
                // automation can change the positions.
                return ExportPlanogram != null && ExportPlanogram.Fittings.SelectMany(ft => ft.Positions).Any(psn => !psn.MerchStyle.StartsWith("unit", StringComparison.OrdinalIgnoreCase) || ((psn.SideCapLinearFacings > 0 && psn.SideCapMerchStyle.StartsWith("unit", StringComparison.OrdinalIgnoreCase)) || (psn.CapLinearFacings > 0 && psn.CapMerchStyle.StartsWith("unit", StringComparison.OrdinalIgnoreCase)))) ? true : false;
            }
        }

        public bool HasUnits
        {
            get
            {
                // Any() stops at the first match, and a null planogram gives false rather than
                // throwing.
                return ExportPlanogram != null && UnitPositions(ExportPlanogram).Any();
            }
        }

        /// <summary>
        /// The unit positions that the "Other Merch Positions" command converts: only fittings with no
        /// downward angle count, and only unit positions with no side cap facings and no cap vertical facings.
        /// </summary>
        public static IEnumerable<PositionObj> UnitPositions(PlanogramObj planogram)
        {
            return planogram.Fittings.Where(ft => ft.AngleDown == 0).SelectMany(ft => ft.Positions).Where(psn => psn.MerchStyle.StartsWith("unit", StringComparison.OrdinalIgnoreCase) && psn.SideCapLinearFacings == 0 && psn.CapVerticalFacings == 0);
        }

        /// <summary>
        /// One entry per product: the product, then its texture bitmaps, each with a list of (x, y)
        /// points. Points saved from the editor have their Y flipped to 1 - Y.
        /// </summary>
        private ObservableCollection<Tuple<ProductObj, ObservableCollection<Tuple<BitmapSource, List<Tuple<double, double>>>>>> textures = new ObservableCollection<Tuple<ProductObj, ObservableCollection<Tuple<BitmapSource, List<Tuple<double, double>>>>>>();
        public ObservableCollection<Tuple<ProductObj, ObservableCollection<Tuple<BitmapSource, List<Tuple<double, double>>>>>> Textures
        {
            get { return this.textures; }
            set { this.textures = value; }
        }

        /// <summary>
        /// When true, GreenTick_Click fills uploadBytes instead of writing a file, ShowFileType
        /// hides the file type choice, and the first render selects material index 1.
        /// </summary>
        public bool upload = false;
        /// <summary>
        /// Filled only when an upload-mode export returns non-null bytes. It stays null if the
        /// window closes any other way.
        /// </summary>
        public byte[] uploadBytes;
        public Visibility ShowFileType
        {
            get
            {
                if (!upload)
                {
                    return Visibility.Visible;
                }
                else
                {
                    // Hidden rather than Collapsed, so the control keeps its space in the layout.
                    return Visibility.Hidden;
                }
            }
        }

        /// <summary>
        /// Each checked entry is encoded by GreenTick_Click as "#" plus the heading's index in
        /// ClassificationHeadings.
        /// </summary>
        public ObservableCollection<BoolStringObj> ExportClassifications { get; } = new ObservableCollection<BoolStringObj>();
        /// <summary>
        /// Each row holds an outlet name in String1, a measure code in String2 and a time code from
        /// ExportDataTimeOptions in String3.
        /// </summary>
        public ObservableCollection<StringStringStringObj> ExportData { get; } = new ObservableCollection<StringStringStringObj>();
        /// <summary>
        /// Codes pair a digit with a letter: the digit 1 or 2 picks Time1 or Time2, and the letter
        /// is P or L. GreenTick_Click maps the digit to 0 or 1 and maps P to 0 and L to 1. The
        /// labels are built once, from the document selected when the window is created.
        /// </summary>
        public List<Tuple<string, string>> ExportDataTimeOptions { get; } = new List<Tuple<string, string>>
        {
            new Tuple<string, string>("1P", $"{MainWindow.SharedApp.SelectedDocument.Time1} {SpannerLanguage.Weeks} {SpannerLanguage.Previous}"),
            new Tuple<string, string>("1L", $"{MainWindow.SharedApp.SelectedDocument.Time1} {SpannerLanguage.Weeks} {SpannerLanguage.Latest}"),
            new Tuple<string, string>("2P", $"{MainWindow.SharedApp.SelectedDocument.Time2} {SpannerLanguage.Weeks} {SpannerLanguage.Previous}"),
            new Tuple<string, string>("2L", $"{MainWindow.SharedApp.SelectedDocument.Time2} {SpannerLanguage.Weeks} {SpannerLanguage.Latest}")
        };
        /// <summary>
        /// Code-to-description pairs that the measure choice in each data row can bind to, taken
        /// from the selected document's measures at creation.
        /// </summary>
        public List<Tuple<string, string>> ExportDataMeasureOptions { get; } = MainWindow.SharedApp.SelectedDocument.Measures.Select(msr => new Tuple<string, string>(msr.Code, msr.LongDescription)).ToList();

        public Planogram3DModelExport()
        {
            InitializeComponent();

            // Only products with non-null objects are considered, and only their
            // Dictionary<BitmapSource, List<...>> members are kept. The pairs from all those
            // dictionaries are flattened into one observable list per product, with products
            // ordered by Name. A product whose objects hold no such dictionary still gets an
            // entry, with an empty list.
            foreach (var tpl in Doc.Products.Where(pr => pr.objects != null).Select(pr => new Tuple<ProductObj, List<Dictionary<BitmapSource, List<Tuple<double, double>>>>>(pr, pr.objects.OfType<Dictionary<BitmapSource, List<Tuple<double, double>>>>().ToList())).OrderBy(tpl => tpl.Item1.Name))
            {
                ObservableCollection<Tuple<BitmapSource, List<Tuple<double, double>>>> innerlist = new ObservableCollection<Tuple<BitmapSource, List<Tuple<double, double>>>>();
                foreach (Dictionary<BitmapSource, List<Tuple<double, double>>> cp in tpl.Item2)
                {
                    foreach (KeyValuePair<BitmapSource, List<Tuple<double, double>>> kvp in cp)
                    {
                        innerlist.Add(new Tuple<BitmapSource, List<Tuple<double, double>>>(kvp.Key, kvp.Value));
                    }
                }
                textures.Add(new Tuple<ProductObj, ObservableCollection<Tuple<BitmapSource, List<Tuple<double, double>>>>>(tpl.Item1, innerlist));
            }

            if (Doc != null && ExportPlanogram != null)
            {
                // The point-of-sale tab is hidden when the planogram has no points of sale or none
                // has a non-empty glbTextures.
                if (ExportPlanogram.PointsOfSale.Count == 0 || !ExportPlanogram.PointsOfSale.Any(ps => ps.glbTextures != null && ps.glbTextures.Count > 0))
                {
                    TabItem_PointOfSaleItems.Visibility = Visibility.Collapsed;
                }

                // GroupJoin counts how often each heading appears in the saved default
                // classifications. A heading is pre-checked only if it is a saved default and some
                // product has a non-empty value at that heading's index. Example: headings [Brand,
                // Size] with defaults [Brand] check Brand only if a product has Classifications[0]
                // set, and leave Size unchecked.
                Doc.ClassificationHeadings.GroupJoin(Spanner2.Properties.Settings.Default.Classifications.OfType<string>(), cl => cl, dc => dc, (cl, dc) => new { defaults = dc.Count(), classification = cl, index = Doc.ClassificationHeadings.IndexOf(cl) }).Select(fn => new BoolStringObj(fn.defaults > 0 && Doc.Products.Any(pr => !string.IsNullOrEmpty(pr.Classifications[fn.index])), fn.classification)).ToList().ForEach(bs => ExportClassifications.Add(bs));

                // With no outlet selected (index -1), sales are checked at outlet 0 and the row is
                // labelled with Doc.Outlets[0].
                int oui = ExportPlanogram.SelectedOutletIndex > -1 ? ExportPlanogram.SelectedOutletIndex : 0;
                string oln = ExportPlanogram.SelectedOutletIndex > -1 ? ExportPlanogram.SelectedOutlet : Doc.Outlets[0];
                // A positive value with second argument 0 seeds a "1L" row. Failing that, second
                // argument 1 seeds "2L". This matches how GreenTick_Click turns the leading digit
                // back into 0 or 1.
                if (Doc.Products.Any(pr => pr.GetSalesValue(oui, 0, 0, 0) > 0))
                {
                    ExportData.Add(new StringStringStringObj(oln, Doc.Measures[0].Code, "1L"));
                }
                else if (Doc.Products.Any(pr => pr.GetSalesValue(oui, 1, 0, 0) > 0))
                {
                    ExportData.Add(new StringStringStringObj(oln, Doc.Measures[0].Code, "2L"));
                }

                // Adds at most one more row: the first protocol entry whose outlet or channel
                // index is set and whose measure has a positive sales value. An exception in one
                // entry skips only that entry.
                foreach (Tuple<MeasureObj, string, int, string> mov in Doc.movementProtocol)
                {
                    try
                    {
                        // An Item2 of "Outlet" reads the selected outlet index; anything else
                        // reads the selected channel index. An index of -1 means nothing is
                        // selected, and the entry is skipped.
                        int outletOrChannelIndex = (mov.Item2 == "Outlet" ? ExportPlanogram.SelectedOutletIndex : ExportPlanogram.SelectedChannelIndex);
                        if (outletOrChannelIndex > -1)
                        {
                            // "LY" or "YA" selects 0 here and the "P" suffix below; any other
                            // value selects 1 and "L". Item3 of 1 gives the "2" prefix, and
                            // anything else gives "1". Example: Item3 = 1 with Item4 = "LY" gives
                            // yi = 0 and "2P".
                            int yi = (mov.Item4 == "LY" || mov.Item4 == "YA" ? 0 : 1);
                            if (Doc.Products.Any(pr => pr.GetSalesValue(outletOrChannelIndex, mov.Item3, yi, mov.Item1.index) > 0))
                            {
                                string measureTimeString;
                                if (mov.Item3 == 1)
                                {
                                    measureTimeString = (mov.Item4 == "LY" || mov.Item4 == "YA" ? "2P" : "2L");
                                }
                                else
                                {
                                    measureTimeString = (mov.Item4 == "LY" || mov.Item4 == "YA" ? "1P" : "1L");
                                }

                                // The row uses Doc.Outlets[outletOrChannelIndex], so a channel index is read as a
                                // position in the outlet list.
                                ExportData.Add(new StringStringStringObj(Doc.Outlets[outletOrChannelIndex], mov.Item1.Code, measureTimeString));
                                // Stops after the first matching protocol entry, so later entries
                                // add nothing.
                                break;
                            }

                        }
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Closes without exporting, so uploadBytes stays null for an upload caller.
        /// </summary>
        private void RedCross_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.Close();
            }
            catch (Exception err)
            {
                MainWindow.SharedApp.ProcessError(err);
            }
        }
        private void GreenTick_Click(object sender, RoutedEventArgs e)
        {
            // The top undo entry before anything runs. The cleanup loop uses it to tell entries
            // added by this click from older ones.
            DoingObj undoTest = ExportPlanogram.Doc.Undos.FirstOrDefault();
            // Captured before the automation converts positions, since the conversion can change
            // the answer. The export receives it combined with the ToUnits check box.
            bool originalTrayCaseOtherToUnit = this.TrayCaseOtherToUnitBool;

            try
            {
                // The automation runs when UnitsToOther is checked, unless ToUnits is also checked
                // and the planogram has non-unit positions. Example: with both boxes checked and a
                // "Tray" position present, it is skipped.
                if (this.CheckBox_UnitsToOther.IsChecked == true && (this.CheckBox_ToUnits.IsChecked == false || !TrayCaseOtherToUnitBool))
                {
                    // Setting the value through a Background-priority Invoke lets the bar repaint
                    // before the automation occupies the UI thread.
                    ProgressBar_Export.Dispatcher.Invoke(() => ProgressBar_Export.Value = 0.1, System.Windows.Threading.DispatcherPriority.Background);
                    // The action name goes in String1 and the target planogram's name in String3.
                    StringStringStringObj sss = new StringStringStringObj { String1 = "Other Merch Positions", String2 = string.Empty, String3 = ExportPlanogram.Name };
                    this.ExportPlanogram.Doc.App.RunAutomationAction(sss);
                }

                if (this.upload)
                {
                    // Data rows become "_outlet_time_PL_measure". Example: outlet at index 2, time
                    // "1P", measure index 3 gives "_2_0_0_3", and "2L" gives "_2_1_1_3". An
                    // unknown outlet gives -1. An unknown measure code makes First throw, which
                    // the outer catch reports before anything is exported.
                    List<string> exportSelectedClassifications = this.ExportClassifications.Where(bs => bs.Check).Select(bs => $"#{ExportPlanogram.Doc.ClassificationHeadings.IndexOf(bs.Desc)}").ToList();
                    exportSelectedClassifications.AddRange(this.ExportData.Select(sss => $"_{Doc.Outlets.IndexOf(sss.String1)}_{(sss.String3.StartsWith("1") ? 0 : 1)}_{(sss.String3.EndsWith("P") ? 0 : 1)}_{Doc.Measures.First(msr => msr.Code == sss.String2).index}"));
                    ExportPlanogram.gltfExport = String.Join(",", exportSelectedClassifications);
                    // A null path makes the export return its result through convertedBytes
                    // instead of writing a file.
                    GLTFfunctions.ExportPlanogramGLB(ExportPlanogram, null, MaxImageDimension, FileType, this.ComboBox_Transparency.SelectedIndex, this.ComboBox_Material.SelectedIndex, this.ProgressBar_Export, this.CheckBox_ToUnits.IsChecked == true && originalTrayCaseOtherToUnit, out byte[] convertedBytes);

                    // If no bytes come back, the window stays open and uploadBytes is left
                    // unchanged.
                    if (convertedBytes != null)
                    {
                        this.uploadBytes = convertedBytes;
                        this.Close();
                    }
                }
                else
                {

                    string filterType;
                    // The combined option gets one filter matching both extensions. A single type
                    // gives, for example, "glb Files (*.glb)| *.glb".
                    if (FileType.Contains("&"))
                    {
                        filterType = FileType + " " + SpannerLanguage.Files + "|*.glb;*.gltf";
                    }
                    else
                    {
                        filterType = FileType + " " + SpannerLanguage.Files + " (*." + FileType + ")| *." + FileType;
                    }

                    Microsoft.Win32.SaveFileDialog saveFileDialog = new Microsoft.Win32.SaveFileDialog
                    {
                        AddExtension = true,
                        DefaultExt = "png",
                        Title = SpannerLanguage.Export + " " + FileType,
                        Filter = filterType
                    };

                    bool? result = saveFileDialog.ShowDialog();
                    if (result == true)
                    {
                        // The export is given the path without its extension. Example: "shelf.glb"
                        // becomes "shelf". With no extension, GetExtension returns an empty
                        // string, and the Substring removes nothing.
                        string fileExtension = System.IO.Path.GetExtension(saveFileDialog.FileName);
                        string filePath = saveFileDialog.FileName;
                        if (filePath.EndsWith(fileExtension))
                        {
                            filePath = filePath.Substring(0, filePath.Length - fileExtension.Length);
                        }

                        List<string> exportSelectedClassifications = this.ExportClassifications.Where(bs => bs.Check).Select(bs => $"#{ExportPlanogram.Doc.ClassificationHeadings.IndexOf(bs.Desc)}").ToList();
                        exportSelectedClassifications.AddRange(this.ExportData.Select(sss => $"_{Doc.Outlets.IndexOf(sss.String1)}_{(sss.String3.StartsWith("1") ? 0 : 1)}_{(sss.String3.EndsWith("P") ? 0 : 1)}_{Doc.Measures.First(msr => msr.Code == sss.String2).index}"));
                        ExportPlanogram.gltfExport = String.Join(",", exportSelectedClassifications);
                        GLTFfunctions.ExportPlanogramGLB(ExportPlanogram, filePath, MaxImageDimension, FileType, this.ComboBox_Transparency.SelectedIndex, this.ComboBox_Material.SelectedIndex, this.ProgressBar_Export, this.CheckBox_ToUnits.IsChecked == true && originalTrayCaseOtherToUnit, out byte[] convertedBytes);
                        // Closes after the export whether or not it produced output. Closing
                        // releases the file export path only; uploadBytes is untouched here.
                        this.Close();
                    }
                }
            }
            catch (Exception err)
            {
                MainWindow.SharedApp.ProcessError(err);
            }
            try
            {
                // This runs after the export, after a cancelled dialog, or after an error. It
                // undoes from the top while the top entry is "Other Merch Positions" and is not
                // the entry captured at the start, so it stops at the first other action. If the
                // stack was empty at the start, every "Other Merch Positions" entry on top is
                // undone.
                while (ExportPlanogram.Doc.Undos.Count > 0 && (ExportPlanogram.Doc.Undos.First().doingAction == "Other Merch Positions" && (undoTest == null || ExportPlanogram.Doc.Undos.First() != undoTest)))
                {
                    ExportPlanogram.Doc.UndoOne();
                }
            }
            catch (Exception err)
            {
                MainWindow.SharedApp.ProcessError(err);
            }
        }

        /// <summary>
        /// Search terms set by TextBox_TextChanged and read by CollectionViewSource_Filter. Null
        /// means every product is shown.
        /// </summary>
        private string[] filterParts;

        private void CollectionViewSource_Filter(object sender, FilterEventArgs e)
        {
            if (filterParts == null || filterParts.Length == 0)
            {
                e.Accepted = true;
                return;
            }

            var source = (Tuple<ProductObj, ObservableCollection<Tuple<BitmapSource, List<Tuple<double, double>>>>>)e.Item;
            // A product passes only if every term appears in its Name, UPC or ID, ignoring case.
            // Example: "cola 330" matches a product named "Cola 330ml". An empty box splits into
            // one empty term, which Contains matches, so all products pass. Double spaces likewise
            // add empty terms that match everything.
            e.Accepted = filterParts.All(s => source.Item1.Name.Contains(s, StringComparison.OrdinalIgnoreCase) || source.Item1.UPC.Contains(s, StringComparison.OrdinalIgnoreCase) || source.Item1.ID.Contains(s, StringComparison.OrdinalIgnoreCase));
        }
        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                if (sender is System.Windows.Controls.TextBox textBox)
                {
                    // Splitting on single spaces keeps empty entries, and Trim does not remove
                    // them.
                    filterParts = textBox.Text.Split(" ").Select(s => s.Trim()).ToArray();
                    object rsrc = (object)this.Resources["CollectionViewSource_ProductsTextures"];
                    if (rsrc != null && rsrc is CollectionViewSource cvs && cvs.View != null)
                    {
                        // Refresh makes the view run the filter again with the new terms.
                        cvs.View.Refresh();
                    }
                }
            }
            catch (Exception err)
            {
                MainWindow.SharedApp.ProcessError(err);
            }
        }
        private void JellyButton_TextureEdit_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The button's DataContext is one bitmap-and-points pair. Its owning product is
                // found by searching every product's list for that exact pair.
                if (sender is JellyButton jBttn && jBttn.DataContext is Tuple<BitmapSource, List<Tuple<double, double>>> transparencyTexture && Textures.Any(t => t.Item2.Contains(transparencyTexture)))
                {
                    Tuple<ProductObj, ObservableCollection<Tuple<BitmapSource, List<Tuple<double, double>>>>> product = Textures.First(t => t.Item2.Contains(transparencyTexture));

                    // The editor opens only if the bitmap is one of the product's Images values.
                    // Its key is passed on as imageCode.
                    if (product.Item1.Images.Any(kvp => kvp.Value == transparencyTexture.Item1))
                    {
                        TransparencyTextureEdit tte = new TransparencyTextureEdit(transparencyTexture.Item1, transparencyTexture.Item2) { Owner = this };
                        tte.Product = product.Item1;
                        tte.imageCode = product.Item1.Images.First(kvp => kvp.Value == transparencyTexture.Item1).Key;
                        if (tte.ShowDialog() == true && tte.postAction != null)
                        {
                            if (tte.postAction == "Remove")
                            {
                                // "Remove" drops the texture, and drops the product entry as well
                                // once its last texture is gone.
                                product.Item2.Remove(transparencyTexture);
                                if (product.Item2.Count == 0)
                                {
                                    this.Textures.Remove(product);
                                }
                            }
                            else if (tte.postAction == "Save")
                            {
                                transparencyTexture.Item2.Clear();
                                foreach (TransparencyTextureEdit.ObservablePoint op in tte.Points)
                                {
                                    // The points are replaced rather than merged, and each Y is
                                    // stored as 1 - Y. Example: an editor point (0.2, 0.3) is
                                    // saved as (0.2, 0.7).
                                    transparencyTexture.Item2.Add(new Tuple<double, double>(op.X, (1 - op.Y)));
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception err)
            {
                MainWindow.SharedApp.ProcessError(err);
            }
        }

        private void CollectionViewSource_PointsOfSaleImages_Filter(object sender, FilterEventArgs e)
        {
            if (e.Item is PointOfSaleObj pos)
            {
                // Only points of sale with at least one glbTexture are listed. Any other item type
                // is rejected.
                e.Accepted = pos.glbTextures != null && pos.glbTextures.Count > 0;
                return;
            }

            e.Accepted = false;
        }

        private void JellyButton_EditPOSTexture_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The KeyValuePair is a struct, but its Value is a reference to the
                // point-of-sale's list, so the edits below change that list in place.
                if (sender is JellyButton jBttn && jBttn.DataContext is KeyValuePair<BitmapSource, List<Tuple<double, double>>> transparencyTexture)
                {
                    TransparencyTextureEdit tte = new TransparencyTextureEdit(transparencyTexture.Key, transparencyTexture.Value) { Owner = this };
                    if (tte.ShowDialog() == true && tte.postAction != null && tte.postAction == "Save")
                    {
                        transparencyTexture.Value.Clear();
                        foreach (TransparencyTextureEdit.ObservablePoint op in tte.Points)
                        {
                            // Y is flipped to 1 - Y, the same way as product textures.
                            transparencyTexture.Value.Add(new Tuple<double, double>(op.X, (1 - op.Y)));
                        }

                        if (jBttn.Parent is Grid g)
                        {
                            TextBlock tb = g.Children.OfType<TextBlock>().FirstOrDefault();
                            if (tb != null)
                            {
                                // The sibling TextBlock shows only when no points remain after the
                                // save.
                                tb.Visibility = (transparencyTexture.Value.Count > 0 ? Visibility.Collapsed : Visibility.Visible);
                            }
                        }
                    }
                }
            }
            catch (Exception err)
            {
                MainWindow.SharedApp.ProcessError(err);
            }
        }

        private void JellyButton_HidePOSTexture_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is JellyButton jBttn && jBttn.DataContext is KeyValuePair<BitmapSource, List<Tuple<double, double>>> transparencyTexture)
                {
                    // Clearing the points leaves the bitmap with an empty list, and the sibling
                    // TextBlock is shown to match.
                    transparencyTexture.Value.Clear();

                    if (jBttn.Parent is Grid g)
                    {
                        TextBlock tb = g.Children.OfType<TextBlock>().FirstOrDefault();
                        if (tb != null && tb.Visibility != Visibility.Visible)
                        {
                            tb.Visibility = Visibility.Visible;
                        }
                    }
                }
            }
            catch (Exception err)
            {
                MainWindow.SharedApp.ProcessError(err);
            }
        }

        private void JellyButton_AddDataMeasure_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Doc != null)
                {
                    if (Doc.Measures.Count > 0 && Doc.Outlets.Count > 0)
                    {
                        // A new row uses the selected outlet, or the first outlet when none is
                        // selected, with the first measure and time "2L". Nothing is added when
                        // the document has no measures or no outlets.
                        string outletName = (ExportPlanogram.SelectedOutletIndex > -1 ? ExportPlanogram.SelectedOutlet : Doc.Outlets[0]);
                        ExportData.Add(new StringStringStringObj(outletName, Doc.Measures.First().Code, "2L"));
                    }
                }
            }
            catch (Exception err)
            {
                MainWindow.SharedApp.ProcessError(err);
            }
        }

        private void Button_MoveDataExport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is System.Windows.Controls.Button button && button.DataContext is StringStringStringObj sss && ExportData.Contains(sss) && button.Tag is string direction)
                {
                    // The button's Tag names the action. The row's index is taken before any
                    // removal, so inserts are relative to its old position.
                    int i = ExportData.IndexOf(sss);
                    switch (direction)
                    {
                        case "Delete":
                            {
                                ExportData.Remove(sss);
                                break;
                            }
                        case "Up":
                            {
                                // Example: a row at index 2 moved up is removed and reinserted at
                                // 1. At index 0 it stays put, as the last row does for "Down".
                                if (i > 0)
                                {
                                    ExportData.Remove(sss);
                                    ExportData.Insert(i - 1, sss);
                                }
                                break;
                            }
                        case "Down":
                            {
                                if (i < ExportData.Count - 1)
                                {
                                    ExportData.Remove(sss);
                                    ExportData.Insert(i + 1, sss);
                                }
                                break;
                            }
                    }
                }
            }
            catch (Exception err)
            {
                MainWindow.SharedApp.ProcessError(err);
            }
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            try
            {
                // Raised after the first render so bindings re-read the visibility, since the
                // planogram may have been assigned before the window appeared.
                this.CallPropertyChanged("TrayCaseOtherToUnit");
                if (upload)
                {
                    // In upload mode, material index 1 is preselected each time content is
                    // rendered.
                    this.ComboBox_Material.SelectedIndex = 1;
                }
            }
            catch (Exception err)
            {
                MainWindow.SharedApp.ProcessError(err);
            }
        }
    }
}
