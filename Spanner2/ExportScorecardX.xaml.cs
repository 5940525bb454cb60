/*
 * Drives a window that exports chosen planograms to a zipped scorecard file and lets the user map
 * up to ten document classification headings into that export, optionally through named templates
 * kept in application settings. The constructor lists every planogram unchecked, loads the
 * templates and picks default headings. The ten ClassificationIndex properties are read and
 * written by name through reflection, so applying templates, setting defaults and saving templates
 * all go through the same slots. On the green tick, ExportLines builds pipe-delimited text and,
 * through DrawingLine, fills drawingImages as a side effect; the click handler then groups those
 * images, encodes them and writes text, image map and images into one zip. Literal pipes inside
 * fields are escaped as <pipe>.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace Spanner2
{
    public partial class ExportScorecardX : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Position of the chosen template in ExportSettings; -1 means none is selected, which also
        /// makes CheckExportTemplate do nothing.
        /// </summary>
        private int exportTemplateIndex;

        /// <summary>
        /// Backing fields for the ten heading slots, each an index into Doc.ClassificationHeadings
        /// or -1 for an empty slot. The matching properties are found by the string
        /// "ClassificationIndex" plus a digit, so renaming them silently breaks every reflection
        /// loop in this class.
        /// </summary>
        private int classificationIndex0;
        private int classificationIndex1;
        private  int classificationIndex2;
        private int classificationIndex3;
        private int classificationIndex4;
        private int classificationIndex5;
        private int classificationIndex6;
        private int classificationIndex7;
        private int classificationIndex8;
        private int classificationIndex9;

        /// <summary>
        /// One entry per drawing that has a fill image: the drawing's random line ID, an image key
        /// (empty for non-position drawings) and the bitmap to write. Recreated on each ExportLines
        /// call and consumed by GreenTick_Click.
        /// </summary>
        private List<Tuple<string, string, BitmapSource>>? drawingImages;

        /// <summary>
        /// True while ExportTemplateIndex copies a template into the slots, so the slot setters do
        /// not treat a half-applied template as a mismatch and reset the selection.
        /// </summary>
        private bool suspend;

        public ExportScorecardX(DocumentObj exportDoc)
        {
            InitializeComponent();

            try
            {
                // Doc must be set before SetExportSettings and SetDefaultSelections, which both
                // read its headings; exportTemplateIndex is -1 first so the slot setters fired by
                // SetDefaultSelections return early in CheckExportTemplate.
                Doc = exportDoc;
                exportTemplateIndex = -1;
                suspend = false;

                BoolStrings = new ObservableCollection<BoolStringObj>();
                // One unchecked entry per planogram; ExportLines matches these back to planograms
                // by name.
                exportDoc.Planograms.Select(pln => new BoolStringObj(false, pln.Name)).ToList().ForEach(bs => { BoolStrings.Add(bs); });

                SetExportSettings();
                SetDefaultSelections();

                // Binding is attached last, after the collections and slots are filled.
                DataContext = this;
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the name of the calling property when no name is passed.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public DocumentObj Doc { get; set; }

        /// <summary>
        /// Returns WPF visibility names as strings, so the export button shows only while at least
        /// one planogram is checked. Nothing raises this property automatically when a check
        /// changes, so the handlers below raise it by name.
        /// </summary>
        public string GreenTickVisibility
        {
            get
            {
                if (BoolStrings == null || !BoolStrings.Any(bs => bs.Check)) { return "Collapsed"; }
                else { return "Visible"; }
            }
        }
        public ObservableCollection<BoolStringObj> BoolStrings { get; set; }

        public ObservableCollection<ObservableCollection<string>> ExportSettings { get; set; }

        public int ExportTemplateIndex
        {
            get { return exportTemplateIndex; }
            // Any value is stored, including -1, but a template is applied only when the index is
            // in range. For slot i the template's entry i+1 is used, because entry 0 is the name;
            // a heading name not in the document gives -1 from IndexOf. Setting -1 just clears the
            // selection and leaves the slots as they are.
            set
            {
                exportTemplateIndex = value;
                if (value >= 0 && value < ExportSettings.Count)
                {
                    ObservableCollection<string> obs = ExportSettings[value];
                    suspend = true;
                    for (int i = 0; i < 10; i++)
                    {
                        PropertyInfo? info = typeof(ExportScorecardX).GetProperty("ClassificationIndex" + i.ToString());
                        if (info != null)
                        {
                            // Templates from SetExportSettings and from the save handler always
                            // have 11 entries, so the -1 branch only covers shorter lists.
                            if (obs.Count > i+1) { info.SetValue(this, Doc.ClassificationHeadings.IndexOf(obs[i+1])); }
                            else { info.SetValue(this, -1); }
                        }
                    }
                    suspend = false;
                }
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Each slot setter notifies the binding, then drops the active template if the ten slots
        /// no longer match it.
        /// </summary>
        public int ClassificationIndex0
        {
            get { return classificationIndex0; }
            set { classificationIndex0 = value; NotifyPropertyChanged(); CheckExportTemplate(); }
        }
        public int ClassificationIndex1
        {
            get { return classificationIndex1; }
            set { classificationIndex1 = value; NotifyPropertyChanged(); CheckExportTemplate(); }
        }
        public int ClassificationIndex2
        {
            get { return classificationIndex2; }
            set { classificationIndex2 = value; NotifyPropertyChanged(); CheckExportTemplate(); }
        }
        public int ClassificationIndex3
        {
            get { return classificationIndex3; }
            set { classificationIndex3 = value; NotifyPropertyChanged(); CheckExportTemplate(); }
        }
        public int ClassificationIndex4
        {
            get { return classificationIndex4; }
            set { classificationIndex4 = value; NotifyPropertyChanged(); CheckExportTemplate(); }
        }
        public int ClassificationIndex5
        {
            get { return classificationIndex5; }
            set { classificationIndex5 = value; NotifyPropertyChanged(); CheckExportTemplate(); }
        }
        public int ClassificationIndex6
        {
            get { return classificationIndex6; }
            set { classificationIndex6 = value; NotifyPropertyChanged(); CheckExportTemplate(); }
        }
        public int ClassificationIndex7
        {
            get { return classificationIndex7; }
            set { classificationIndex7 = value; NotifyPropertyChanged(); CheckExportTemplate(); }
        }
        public int ClassificationIndex8
        {
            get { return classificationIndex8; }
            set { classificationIndex8 = value; NotifyPropertyChanged(); CheckExportTemplate(); }
        }
        public int ClassificationIndex9
        {
            get { return classificationIndex9; }
            set { classificationIndex9 = value; NotifyPropertyChanged(); CheckExportTemplate(); }
        }

        /// <summary>
        /// Parses each stored template string: split on "|", turn "&lt;pipe&gt;" back into "|",
        /// then pad or trim to exactly 11 entries, a name plus ten heading names. Example:
        /// "Core|Brand|Size" becomes Core, Brand, Size and eight empty strings.
        /// </summary>
        private void SetExportSettings()
        {
            ExportSettings = new ObservableCollection<ObservableCollection<string>>();
            foreach (string str in Properties.Settings.Default.ScorecardExport)
            {
                ObservableCollection<string> obs = new ObservableCollection<string>();
                str.Split("|").Select(s => s.Replace("<pipe>", "|")).ToList().ForEach(s => { obs.Add(s); });
                while (obs.Count < 11) { obs.Add(string.Empty); }
                while (obs.Count > 11) { obs.RemoveAt(obs.Count - 1); }

                // Headings the current document lacks are blanked, so they map to -1 when the
                // template is applied.
                for (int i = 1; i < 11; i++)
                {
                    if (!Doc.ClassificationHeadings.Contains(obs[i])) { obs[i] = string.Empty; }
                }

                // Unnamed templates are skipped, and only the first of several with exactly the
                // same name is kept.
                if (obs[0].Length > 0 && !ExportSettings.Any(es => string.Equals(es[0], obs[0])))
                {
                    ExportSettings.Add(obs);
                }
            }
        }

        /// <summary>
        /// Scores each heading by how many products have a value for it, in tenths: floor(10 ×
        /// filled / product count). Example with 200 products: 150 filled scores 7 and 40 filled
        /// scores 2. The sort is ascending by score with ties in heading order, and the first ten
        /// headings fill slots 0 to 9 in that order.
        /// </summary>
        private void SetDefaultSelections()
        {
            List<Tuple<int, int>> tpls = new List<Tuple<int, int>>();
            double denom = Convert.ToDouble(Doc.Products.Count);
            for (int i = 0; i < Doc.ClassificationHeadings.Count; i++)
            {
                tpls.Add(new Tuple<int, int>(i, Convert.ToInt32( Math.Floor(10d * Doc.Products.Where(pr => !string.IsNullOrEmpty(pr.Classifications[i])).Count() / denom))));
            }
            tpls = tpls.OrderBy(tpl => tpl.Item2).ThenBy(tpl => tpl.Item1).ToList();

            for (int i = 0;i < 10; ++i)
            {
                PropertyInfo? info = typeof(ExportScorecardX).GetProperty("ClassificationIndex" + i.ToString());
                if (info != null)
                {
                    // With fewer than ten headings the leftover slots are set to -1.
                    if (i >= tpls.Count) { info.SetValue(this, -1); }
                    else { info.SetValue(this, tpls[i].Item1); }
                }
            }
        }

        private void RedCross_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Close();
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Value of the file's Measurement header; a null or empty system becomes an empty field.
        /// </summary>
        private string Mm()
        {
            if (!string.IsNullOrEmpty(Doc.App.measurementSystem)) { return Doc.App.measurementSystem; }
            return string.Empty;
        }

        /// <summary>
        /// Converts a stored long measurement to a double through the app and formats it with
        /// invariant culture, so decimals use a dot whatever the user's locale.
        /// </summary>
        private string SpD(long val)
        {
            return Doc.App.SpannerMeasurementToDouble(val).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns null when nothing exportable is checked, otherwise the text body: Measurement,
        /// Classifications (count then escaped headings), Products (count then one line each),
        /// Planograms (count then names), then for each planogram a bounds line and its Bays,
        /// Points of Sale and Fittings sections. Every section header carries the number of records
        /// that follow, and each object record is followed by its own Drawings count and drawing
        /// lines, so a reader can walk the file by counts.
        /// </summary>
        private List<string>? ExportLines()
        {
            // Group join by name: a planogram is kept when any checkbox with its name is checked,
            // so planograms that share a name are kept or dropped together.
            List<PlanogramObj> exportPlanograms =
                    (from pln in Doc.Planograms
                     join bs in BoolStrings on pln.Name equals bs.Desc into bsGroup
                     select new { pln, bs = bsGroup.ToList() })
                .Where(fn => fn.bs.Count > 0 && fn.bs.Any(bs => bs.Check))
                .Select(fn => fn.pln)
                .ToList();

            // Planograms with no fittings, or only empty fittings, are dropped; the ToList copy
            // lets Remove run without changing the sequence being enumerated.
            exportPlanograms.Where(pln => pln.Fittings.Count == 0 || pln.Fittings.All(ft => ft.Positions.Count == 0)).ToList().ForEach(pln => { exportPlanograms.Remove(pln); });
            if (exportPlanograms.Count < 1) { return null; }

            // Must be reset before the first DrawingLine call, which appends to it.
            drawingImages = new List<Tuple<string, string, BitmapSource>>();

            // Only products actually placed in the exported planograms are listed, each once even
            // if it sits in several positions.
            List<ProductObj> products = exportPlanograms.SelectMany(pln => pln.Fittings).SelectMany(ft => ft.Positions).Select(psn => psn.Product).Distinct().ToList();
            // Slots are read once, so every product line has the same ten classification columns.
            List<int> selectedClassificationIndices = SelectedClassificationIndices();

            List<string> lines = new List<string>();
            lines.Add("Measurement" + "|" + Mm());
            lines.Add("Classifications" + "|" + Doc.ClassificationHeadings.Count.ToString() + "|" + string.Join("|", Doc.ClassificationHeadings.Select(s => s.Replace("|", "<pipe>"))));
            lines.Add("Products" + "|" + products.Count);
            lines.AddRange(products.Select(pr => ProductLine(pr, selectedClassificationIndices, exportPlanograms)));
            lines.Add("Planograms" + "|" + exportPlanograms.Count + "|" + string.Join("|", exportPlanograms.Select(pln => pln.Name.Replace("|", "<pipe>"))));

            // Progress is 0.2 here, and each planogram then adds 0.2 divided by the planogram
            // count, reaching 0.4 after the loop. Updates go through the dispatcher at Render
            // priority so the bar can repaint while the export keeps this thread busy.
            ProgressBar_Export.Dispatcher.Invoke(() => { ProgressBar_Export.Value = 0.2; }, System.Windows.Threading.DispatcherPriority.Render);
            foreach (PlanogramObj pln in exportPlanograms)
            {
                // Called before FrontOnDrawings and the NonNullDrawings lists are read below.
                pln.PlanogramPhysicalObjects();

                // Bounds line: left, right, top and bottom over all front-on drawings, where right
                // and bottom add width and height to each origin. Example: drawings at X 0 with
                // width 100 and at X 100 with width 50 give left 0 and right 150.
                lines.Add("Planogram" + "|" + pln.Name.Replace("|", "<pipe>") + "|"
                + pln.FrontOnDrawings.Min(fod => fod.X).ToString(CultureInfo.InvariantCulture) + "|" + pln.FrontOnDrawings.Max(fod => fod.X + fod.Width).ToString(CultureInfo.InvariantCulture) + "|"
                + pln.FrontOnDrawings.Min(fod => fod.Y).ToString(CultureInfo.InvariantCulture) + "|" + pln.FrontOnDrawings.Max(fod => fod.Y + fod.Height).ToString(CultureInfo.InvariantCulture));

                lines.Add("Bays" + "|" + pln.Bays.Count);
                foreach (BayObj bay in pln.Bays)
                {
                    lines.Add(BayLine(bay));
                    lines.Add("Drawings" + "|" + bay.NonNullDrawings.Count());
                    foreach (FrontOnDrawingObj fod in bay.NonNullDrawings)
                    {
                        lines.Add(DrawingLine(fod));
                    }
                }

                lines.Add("Points of Sale" + "|" + pln.PointsOfSale.Count);
                foreach (PointOfSaleObj ps in pln.PointsOfSale)
                {
                    lines.Add(PointOfSaleLine(ps));
                    lines.Add("Drawings" + "|" + ps.NonNullDrawings.Count());
                    foreach (FrontOnDrawingObj fod in ps.NonNullDrawings)
                    {
                        lines.Add(DrawingLine(fod));
                    }
                }

                lines.Add("Fittings" + "|" + pln.Fittings.Count);
                foreach (FittingObj fitting in pln.Fittings)
                {
                    lines.Add(FittingLine(fitting));
                    lines.Add("Drawings" + "|" + fitting.NonNullDrawings.Count());
                    foreach (FrontOnDrawingObj fod in fitting.NonNullDrawings)
                    {
                        lines.Add(DrawingLine(fod));
                    }
                    lines.Add("Positions" + "|" + fitting.Positions.Count);
                    foreach (PositionObj position in fitting.Positions)
                    {
                        lines.Add(PositionLine(position));
                        lines.Add("Drawings" + "|" + position.NonNullDrawings.Count());
                        foreach (FrontOnDrawingObj fod in position.NonNullDrawings)
                        {
                            lines.Add(DrawingLine(fod));
                        }
                    }
                }

                ProgressBar_Export.Dispatcher.Invoke(() => {ProgressBar_Export.Value += 0.2d / exportPlanograms.Count; }, System.Windows.Threading.DispatcherPriority.Render);
            }
            return lines;
        }

        /// <summary>
        /// Writes one drawing record and, when the drawing has a fill image, queues that image in
        /// drawingImages under the same random ten-character ID, which is how ImageInfo.Txt later
        /// links drawings to image files.
        /// </summary>
        private string DrawingLine(FrontOnDrawingObj fod)
        {
            string rns = SpannerFunctions.RandAlphNumString(10);
            if (fod.FillImageSource != null)
            {
                if (fod.ObjectOf.typeIndex == PhysicalObj.TypeIndexPosition)
                {
                    PositionObj psn = (PositionObj)fod.ObjectOf;
                    ProductObj pr = psn.Product;
                    // Default key for position images: hex of GetRepeatableHashCode over product
                    // ID, UPC, name, image override, merch style and drawing side.
                    string key = (ToolkitFunctions.GetRepeatableHashCode(pr.ID + "." + pr.UPC + "." + pr.Name + "." + pr.ImageOverride + "." + psn.MerchStyle + "." + fod.side.ToString())).ToString("X");
                    // When the fill is one of the product's own images, a BitmapImage loaded from
                    // a URI is keyed by hashing only its file name. A highlight small image stored
                    // under the same dictionary key replaces the full image in the queue.
                    if (pr.Images.Any(dic => dic.Value == fod.FillImageSource))
                    {
                        KeyValuePair<string, BitmapSource> kvp = pr.Images.First(dic => dic.Value == fod.FillImageSource);
                        if (fod.FillImageSource is BitmapImage bi && bi.UriSource != null && !string.IsNullOrEmpty(bi.UriSource.OriginalString))
                        {
                            key = (ToolkitFunctions.GetRepeatableHashCode(Path.GetFileName(bi.UriSource.OriginalString))).ToString("X");
                        }
                        if (pr.highlight != null && pr.highlight.smallImages.ContainsKey(kvp.Key)) { drawingImages.Add(new Tuple<string, string, BitmapSource>(rns, key, pr.highlight.smallImages[kvp.Key])); }
                        else { drawingImages.Add(new Tuple<string, string, BitmapSource>(rns, key, fod.FillImageSource)); }
                    }
                    else
                    {
                        drawingImages.Add(new Tuple<string, string, BitmapSource>(rns, key, fod.FillImageSource));
                    }
                }
                else
                {
                    // Non-position images get an empty key; GreenTick_Click gives such groups a
                    // random six-character name.
                    drawingImages.Add(new Tuple<string, string, BitmapSource>(rns, string.Empty, fod.FillImageSource));
                }
            }
            
            // Fields are line ID, type name, object ID, X, Y, Z, height, width, border thickness,
            // fill colour and border colour, written as they are without the SpD conversion used
            // for object records.
            List<string> lns = new List<string>() { rns, PhysicalObjectType(fod.ObjectOf), PhysicalObjectID(fod.ObjectOf), fod.X.ToString(CultureInfo.InvariantCulture), fod.Y.ToString(CultureInfo.InvariantCulture), fod.Z.ToString(), fod.Height.ToString(CultureInfo.InvariantCulture), fod.Width.ToString(CultureInfo.InvariantCulture),
            fod.BorderThickness.ToString(CultureInfo.InvariantCulture), fod.Colour, fod.BorderColour };
            return string.Join("|", lns);
        }

        private void CheckExportTemplate()
        {
            // Skipped while a template is being applied or when none is selected. Setting
            // ExportTemplateIndex to -1 only stores and notifies, so this cannot recurse.
            if (suspend || exportTemplateIndex < 0 || ExportSettings.Count == 0) { return; }
            if (!ClassificationIndices().SequenceEqual(SelectedExportTemplateIndices())) { ExportTemplateIndex = -1; }

        }

        /// <summary>
        /// Current slot values, always ten in slot order; a property that cannot be found reads as
        /// -1. Compared element by element with the template's indices.
        /// </summary>
        private List<int> ClassificationIndices()
        {
            List<int> indices = new List<int>();
            for (int i = 0;i < 10; i++)
            {
                PropertyInfo? info = typeof(ExportScorecardX).GetProperty("ClassificationIndex" + i.ToString());
                if (info == null) { indices.Add(-1); }
                else { indices.Add((int)info.GetValue(this)!); }
            }
            return indices;
        }

        /// <summary>
        /// Resolves the selected template's ten heading names to current heading indices, with
        /// empty or unknown names giving -1. Only called from CheckExportTemplate after it has
        /// checked that a template is selected.
        /// </summary>
        private List<int> SelectedExportTemplateIndices()
        {
            List<int> indices = new List<int>();
            for (int i = 0; i < 10; i++)
            {
                if (exportTemplateIndex < 0) { indices.Add(-1); }
                indices.Add(Doc.ClassificationHeadings.IndexOf(ExportSettings[exportTemplateIndex][i + 1]));
            }
            return indices;
        }

        /// <summary>
        /// Builds the IDs that tie records together: bays use BayIndex, fittings and points of sale
        /// their place in the planogram's list, and positions their place in the fitting's list
        /// followed by the fitting's own ID. Example: the third position on the second fitting
        /// gives P.2.F.1. Other types give an empty string.
        /// </summary>
        private string PhysicalObjectID(PhysicalObj obj)
        {
            switch (obj.typeIndex)
            {
                case PhysicalObj.TypeIndexBay: return "B." + ((BayObj)obj).BayIndex.ToString();
                case PhysicalObj.TypeIndexFitting: return "F." + ((FittingObj)obj).Planogram.Fittings.IndexOf((FittingObj)obj).ToString();
                case PhysicalObj.TypeIndexPosition: return "P." + (((PositionObj)obj).Fitting.Positions.IndexOf((PositionObj)obj)).ToString() + "." + PhysicalObjectID(((PositionObj)obj).Fitting);
                case 4: return "S." + ((PointOfSaleObj)obj).Planogram.PointsOfSale.IndexOf((PointOfSaleObj)obj).ToString();
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Type name written into drawing records, covering the same types as PhysicalObjectID.
        /// </summary>
        private string PhysicalObjectType(PhysicalObj obj)
        {
            switch (obj.typeIndex)
            {
                case PhysicalObj.TypeIndexBay: return "Bay";
                case PhysicalObj.TypeIndexFitting: return "Fitting";
                case PhysicalObj.TypeIndexPosition: return "Position";
                case 4: return "Point of Sale";
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Fitting, bay and point-of-sale records share a 13-field layout: a leading code, ID, X,
        /// Y, Z, height, width and depth (all through SpD), angle-down and angle-right
        /// descriptions, a count, one extra value and a text field. For fittings the count is its
        /// positions, followed by available space and fitting type.
        /// </summary>
        private string FittingLine(FittingObj fitting)
        {
            List<string> lns = new List<string>() {"2", PhysicalObjectID(fitting), SpD(fitting.X), SpD(fitting.Y), SpD(fitting.Z),
            SpD(fitting.Height), SpD(fitting.Width), SpD(fitting.Depth), fitting.AngleDownDesc, fitting.AngleRightDesc, fitting.Positions.Count.ToString(), SpD(fitting.AvailableSpace),
            fitting.FittingType };
            return string.Join("|", lns);
        }

        private string PointOfSaleLine(PointOfSaleObj ps)
        {
            // A point of sale has no count or extra value, so both are written as 0; its text is
            // the only field escaped.
            List<string> lns = new List<string>() {"4", PhysicalObjectID(ps), SpD(ps.X), SpD(ps.Y), SpD(ps.Z), SpD(ps.Height), SpD(ps.Width), SpD(ps.Depth), ps.AngleDownDesc,
            ps.AngleRightDesc, "0", "0", ps.Txt.Replace("|", "<pipe>") };
            return string.Join("|", lns);
        }

        private string BayLine(BayObj bay)
        {
            // The count is the number of the planogram's fittings whose Bay() returns this bay;
            // the extra value is base height and the text field is empty.
            List<string> lns = new List<string>() { "1", PhysicalObjectID(bay), SpD(bay.X), SpD(bay.Y), SpD(bay.Z), SpD(bay.Height), SpD(bay.Width), SpD(bay.Depth), bay.AngleDownDesc,
            bay.AngleRightDesc, bay.Planogram.Fittings.Select(ft => new { ft, bay = ft.Bay()}).Where(fn => fn.bay != null && fn.bay == bay).Count().ToString(), SpD(bay.BaseHeight), string.Empty };
            return string.Join("|", lns);
        }

        private string PositionLine(PositionObj position)
        {
            // Position record with 30 fields. Only X and Y go through SpD, and the other sizes,
            // facings and space values use their default ToString. When Movement is NaN, both
            // Movement and DaysCover are left empty. Only the product ID is escaped.
            List<string> lns = new List<string>() { PhysicalObjectID(position), position.Product.ID.Replace("|", "<pipe>"), SpD(position.X), SpD(position.Y),
            position.LinearFacings.ToString(), position.VerticalFacings.ToString(), position.RearFacings.ToString(), position.CapLinearFacings.ToString(), position.CapVerticalFacings.ToString(),
                position.CapRearFacings.ToString(), position.SideCapLinearFacings.ToString(), position.SideCapVerticalFacings.ToString(), position.SideCapRearFacings.ToString(), position.UnitsStock.ToString(),
                position.UnitLinearFacings.ToString(), position.UnitAreaFacings.ToString(), position.Height.ToString(), position.Width.ToString(), position.Depth.ToString(),
                position.UnitLinearSpace.ToString(), position.UnitAreaSpace.ToString(), double.IsNaN(position.Movement) ? "" : position.Movement.ToString(CultureInfo.InvariantCulture),
                double.IsNaN(position.Movement) ? "" : position.DaysCover.ToString(CultureInfo.InvariantCulture), position.InventoryModelIndex.ToString(), position.OrientationDescription, position.CapOrientationDescription,
                position.SideCapOrientationDescription, position.MerchStyle, position.CapMerchStyle, position.SideCapMerchStyle };
            return string.Join("|", lns);
        }

        /// <summary>
        /// Product record: ID, UPC, name, one column per slot (empty for a -1 slot), then listings,
        /// facings, linear space (converted like SpD) and area space, all counted over the exported
        /// planograms only. Every field is escaped, and with ten slots each line has 17 fields.
        /// </summary>
        private string ProductLine(ProductObj product, List<int> indices, List<PlanogramObj> exportPlanograms)
        {
            List<string> lns = new List<string>();
            lns.Add(product.ID);
            lns.Add(product.UPC);
            lns.Add(product.Name);
            lns.AddRange(indices.Select(i => i < 0 ? string.Empty : product.Classifications[i]));
            lns.Add(product.Planogram_Listings(exportPlanograms).ToString());
            lns.Add(product.Planogram_Facings(exportPlanograms).ToString());
            lns.Add(Doc.App.SpannerMeasurementToDouble(product.Planogram_LinearSpace(exportPlanograms)).ToString(CultureInfo.InvariantCulture));
            lns.Add(product.Planogram_AreaSpace(exportPlanograms).ToString(CultureInfo.InvariantCulture));
            return string.Join("|", lns.Select(s=>s.Replace("|", "<pipe>")));
        }

        /// <summary>
        /// Same reading as ClassificationIndices, but a value that is not an int also becomes -1;
        /// used for the product columns.
        /// </summary>
        private List<int> SelectedClassificationIndices()
        {
            List<int> indices = new List<int>();
            for (int i = 0; i < 10; i++)
            {
                PropertyInfo? info = typeof(ExportScorecardX).GetProperty("ClassificationIndex" + i.ToString());
                if (info != null)
                {
                    object? obj = info.GetValue(this);
                    if(obj!=null && obj is int)
                    {
                        int ind = (int)obj;
                        indices.Add(ind);
                    }
                    else { indices.Add(-1); }
                }
                else { indices.Add(-1); }
            }
            return indices;
        }

        /// <summary>
        /// Asks for a target file, builds the text, merges the queued images, then writes one zip.
        /// The window closes afterwards, also when the dialog is cancelled or nothing was
        /// exportable; on an exception the error goes to ProcessError and the window stays open
        /// with the bar reset.
        /// </summary>
        private void GreenTick_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SaveFileDialog saveFileDialog = new SaveFileDialog
                {
                    AddExtension = true,
                    DefaultExt = "scorecard-planograms",
                    Title = SpannerLanguage.Save + " " + SpannerLanguage.Scorecard + " " + SpannerLanguage.Planograms + " " + SpannerLanguage.File,
                    Filter = SpannerLanguage.Scorecard + " " + SpannerLanguage.Planograms + " " + SpannerLanguage.Files + " (.scorecard-planograms)|*.scorecard-planograms"
                };
                if (saveFileDialog.ShowDialog() == true)
                {
                    ProgressBar_Export.Dispatcher.Invoke(() => { ProgressBar_Export.Value = 0.1; }, System.Windows.Threading.DispatcherPriority.Render);
                    List<string>? data = ExportLines();
                    if (data == null) { MessageBox.Show(SpannerLanguage.Planogram + " " + SpannerLanguage.Details + " " + SpannerLanguage.Missing); }
                    else
                    {
                        double px = Convert.ToDouble(Properties.Settings.Default.HighlightImagesPixels);
                        // Images are grouped by bitmap reference, since BitmapSource equality is
                        // reference equality, so a bitmap shared by many drawings is written once.
                        // A group's file name is its first non-empty key, otherwise a random
                        // six-character string.
                        var groupedDrawings = (from tpl in drawingImages
                                     group tpl by tpl.Item3 into g
                                     select new {bms = new List<BitmapSource>() { g.Key }, key = (g.Any(tpl=>tpl.Item2.Length>0)?g.First(tpl=>tpl.Item2.Length>0).Item2:SpannerFunctions.RandAlphNumString(6)), drawings = g.Select(tpl=>tpl.Item1).ToList() }).ToList();

                        int count = 0;
                        double denom = Convert.ToDouble(groupedDrawings.Count);
                        foreach (var brkds in groupedDrawings)
                        {
                            // When an image's pixel area is more than 1.5 times the
                            // HighlightImagesPixels setting, the HighlightSizeImage result is
                            // inserted at the front, and index 0 is what gets encoded. Example:
                            // with a setting of 250000, a 1000 × 1000 image gives 4 and is
                            // replaced, while a 500 × 600 image gives 1.2 and is kept.
                            if (brkds.bms.Count > 0 && ((brkds.bms[0].PixelHeight * brkds.bms[0].PixelWidth) / px) > 1.5) { brkds.bms.Insert(0, ImageManipulation.HighlightSizeImage(brkds.bms[0])); }
                            count++;
                            // Adds 2/denom every tenth group, about 0.2 in total; the
                            // image-writing loop below adds about 0.35 the same way before the bar
                            // is set to 1.
                            if (count % 10 == 0) { ProgressBar_Export.Dispatcher.Invoke(() => { ProgressBar_Export.Value += 2.0 / denom; }, System.Windows.Threading.DispatcherPriority.Render); }
                        }

                        using (MemoryStream ms = new MemoryStream())
                        {
                            // leaveOpen is true so the memory stream outlives the archive, whose
                            // disposal finishes the zip; the file is written only after this block
                            // ends.
                            using (ZipArchive zas = new ZipArchive(ms, ZipArchiveMode.Create, true))
                            {
                                using (Stream stream = zas.CreateEntry(@"Spanner.Txt").Open())
                                {
                                    using (StreamWriter streamWriter = new StreamWriter(stream))
                                    {
                                        data.ForEach(fs => { streamWriter.WriteLine(fs); });
                                    }
                                }

                                // ImageInfo.Txt maps each queued drawing's line ID to its group's
                                // image name as "id|key".
                                using (Stream stream = zas.CreateEntry("ImageInfo.Txt").Open())
                                {
                                    using (StreamWriter streamWriter = new StreamWriter(stream))
                                    {
                                        foreach (var groupedDrawing in groupedDrawings)
                                        {
                                            groupedDrawing.drawings.ForEach(s => { streamWriter.WriteLine(s + "|" + groupedDrawing.key); });
                                        }
                                    }
                                }

                                count = 0;
                                foreach (var brkds in groupedDrawings)
                                {
                                    // Images whose transparency proportion is not finite get no
                                    // entry. Below 0.02 the image is stored as JPEG, otherwise as
                                    // PNG, so an entry is named key plus .jpg or .png; for example
                                    // 0.01 gives .jpg and 0.3 gives .png.
                                    double prop = ImageManipulation.TransparencyProportion(brkds.bms[0]);
                                    if (double.IsFinite(prop))
                                    {
                                        string ext = prop < 0.02 ? ".jpg" : ".png";
                                        ZipArchiveEntry entry = zas.CreateEntry(brkds.key + ext);
                                        using (MemoryStream mem = new MemoryStream())
                                        {
                                            if (prop < 0.02) { JpegBitmapEncoder jbe = new JpegBitmapEncoder(); jbe.Frames.Add(BitmapFrame.Create(brkds.bms[0])); jbe.Save(mem); }
                                            else { PngBitmapEncoder pbe = new PngBitmapEncoder(); pbe.Frames.Add(BitmapFrame.Create(brkds.bms[0])); pbe.Save(mem); }
                                            
                                            using (Stream stream = entry.Open()) { byte[] ba = mem.ToArray(); stream.Write(ba, 0, ba.Length); }
                                        }
                                        count++;
                                        if (count % 10 == 0) { ProgressBar_Export.Dispatcher.Invoke(() => {  ProgressBar_Export.Value += 3.5 / denom; }, System.Windows.Threading.DispatcherPriority.Render); }
                                    }
                                }
                            }
                            // FileMode.Create replaces any existing file with that name.
                            using (var fileStream = new FileStream(saveFileDialog.FileName, FileMode.Create))
                            {
                                ms.Seek(0, SeekOrigin.Begin);
                                ms.CopyTo(fileStream);
                            }
                            ProgressBar_Export.Dispatcher.Invoke(() => { ProgressBar_Export.Value = 1.0; }, System.Windows.Threading.DispatcherPriority.Render);
                        }
                    }
                }
                ProgressBar_Export.Value = 0;
                Close();
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
                ProgressBar_Export.Value = 0;
            }
        }

        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                // Re-evaluates whether any planogram is checked, so the export button shows or
                // hides.
                NotifyPropertyChanged("GreenTickVisibility");
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Saves the current ten slots as a new template. Existing names are trimmed and compared
        /// case-insensitively, stricter than the exact match used when loading. The template is
        /// name plus ten heading names, empty for a slot of -1 or out of range.
        /// </summary>
        private void JellyButton_SaveTemplate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string str = $"{SpannerLanguage.Input} {SpannerLanguage.Classification} {SpannerLanguage.Map} {SpannerLanguage.Template} {SpannerLanguage.Name}";
                InputStringDialog inputStringDialog = new InputStringDialog(SpannerLanguage.Save + " " + SpannerLanguage.Template, str, false);
                if (inputStringDialog.ShowDialog() == true)
                {
                    string newName = inputStringDialog.InputtedText;
                    if (!string.IsNullOrEmpty(newName))
                    {
                        if (ExportSettings.Any(obs => string.Equals(obs[0].Trim(), newName, StringComparison.OrdinalIgnoreCase))) { MessageBox.Show(SpannerLanguage.Template + " " + SpannerLanguage.Name + " " + SpannerLanguage.Already + " " + SpannerLanguage.Exists); }
                        else
                        {
                            ObservableCollection<string> obs = new ObservableCollection<string> { newName };
                            for (int i = 0; i < 10; ++i)
                            {
                                PropertyInfo? info = typeof(ExportScorecardX).GetProperty("ClassificationIndex" + i.ToString());
                                if (info != null)
                                {
                                    object? obj = info.GetValue(this);
                                    if (obj != null && obj is int)
                                    {
                                        int ind = (int)obj;
                                        string str2 = ind > -1 && ind < Doc.ClassificationHeadings.Count ? Doc.ClassificationHeadings[ind] : string.Empty;
                                        obs.Add(str2);
                                    }
                                    else { obs.Add(string.Empty); }
                                }
                                else { obs.Add(string.Empty); }
                            }
                            ExportSettings.Add(obs);
                            // Selecting the new template re-applies it; each name maps back to its
                            // slot's index unless a heading name occurs twice, when IndexOf
                            // returns the first.
                            ExportTemplateIndex = ExportSettings.Count-1;
                            // Appended in the same escaped pipe format that SetExportSettings
                            // parses.
                            Properties.Settings.Default.ScorecardExport.Add(string.Join("|", obs.Select(s => s.Replace("|", "<pipe>"))));
                            MessageBox.Show(newName + " " + SpannerLanguage.Saved);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        private void JellyButton_SelectAll_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // GreenTickVisibility is raised once after all boxes change.
                foreach (BoolStringObj x in BoolStrings) { x.Check = true; }
                NotifyPropertyChanged("GreenTickVisibility");
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        private void JellyButton_DeSelectAll_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Clearing every box hides the export button once GreenTickVisibility is raised.
                foreach (BoolStringObj x in BoolStrings) { x.Check = false; }
                NotifyPropertyChanged("GreenTickVisibility");
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
    }
}
