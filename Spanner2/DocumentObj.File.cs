using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Spanner2 {
    /// <summary>A .spanner file: the document as JSON (System.Text.Json). Planograms hold their bays, fittings (each with its
    /// positions) and points of sale; each of these, and each product, is kept as its public read-write values of plain types
    /// (text, numbers, flags, lists of text or numbers), by property name. Positions name their product by ID. Measures,
    /// calculated measures, classifications and the space model are kept as their settings strings; the faces' images as indexes
    /// into the image resources followed by FaceImages.</summary>
    public class DocumentFile {
        public int Version { get; set; } = 1;
        public string Name { get; set; }
        public string Comments { get; set; }
        public int Time1 { get; set; }
        public int Time2 { get; set; }
        public string Latest { get; set; }
        public string Previous { get; set; }
        public int DefaultSelectedOutletIndex { get; set; }
        public int DefaultSelectedChannelIndex { get; set; }
        public double CaseRule { get; set; }
        public double MinimumDaysCover { get; set; }
        public double DesiredDaysCover { get; set; }
        public double SubstitutionShare { get; set; }
        public string SubstitutionRangeScope { get; set; }
        public string SubstitutionGroupHeading { get; set; }
        public List<string> Outlets { get; set; } = new();
        public List<string> Channels { get; set; } = new();
        public List<string> ClassificationHeadings { get; set; } = new();
        public List<string> PlanogramClassificationHeadings { get; set; } = new();
        public List<string> Substitutes { get; set; } = new();
        public List<List<List<string>>> UnmatchedSubstitutes { get; set; } = new();
        public List<string> Measures { get; set; } = new();
        public List<string> CalculatedMeasures { get; set; } = new();
        public List<string> CalculatedClassifications { get; set; } = new();
        /// <summary>How movement is worked out: measure code, outlet, time index, time description.</summary>
        public List<List<string>> MovementProtocol { get; set; } = new();
        public string CoverageModel { get; set; }
        public string DemandModelName { get; set; }
        public string DemandModel { get; set; }
        public string SpaceModel { get; set; }
        public List<Dictionary<string, JsonElement>> Products { get; set; } = new();
        /// <summary>Each product's substitute data, one list per substitute data set: total, lost and percent lost demand in
        /// Base64, then each substitute's ID and transferred demand in Base64.</summary>
        public List<List<List<string>>> ProductSubstitutes { get; set; } = new();
        public List<PlanogramFile> Planograms { get; set; } = new();
        /// <summary>
        /// -1 means no planogram is selected.
        /// </summary>
        public int SelectedPlanogramIndex { get; set; } = -1;
        /// <summary>The shared image resources, as PNG in Base64.</summary>
        public List<string> ImageResources { get; set; } = new();
        /// <summary>The faces' images that aren't image resources, as PNG in Base64.</summary>
        public List<string> FaceImages { get; set; } = new();
        /// <summary>The animations: each one's settings string, then its images' keys and PNGs in Base64.</summary>
        public List<List<string>> Animations { get; set; } = new();

        public class PlanogramFile {
            public Dictionary<string, JsonElement> Values { get; set; } = new();
            public List<Dictionary<string, JsonElement>> Bays { get; set; } = new();
            public List<FittingFile> Fittings { get; set; } = new();
            public List<Dictionary<string, JsonElement>> PointsOfSale { get; set; } = new();
        }

        public class FittingFile {
            public Dictionary<string, JsonElement> Values { get; set; } = new();
            public List<PositionFile> Positions { get; set; } = new();
        }

        public class PositionFile {
            public string ProductID { get; set; }
            public Dictionary<string, JsonElement> Values { get; set; } = new();
        }

        /// <summary>
        /// Named float literals let NaN and Infinity doubles be written and read as strings.
        /// Without this option, serializing such a value throws.
        /// </summary>
        private static readonly JsonSerializerOptions options = new JsonSerializerOptions { WriteIndented = false, NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals };

        public static DocumentFile Read(string file) {
            using FileStream fs = File.OpenRead(file);
            // A file holding the JSON literal null gives an InvalidDataException naming the file.
            return JsonSerializer.Deserialize<DocumentFile>(fs, options) ?? throw new InvalidDataException(file);
        }

        public void Write(string file) {
            // Writes to a temporary file and then moves it over the target, so a write that fails
            // leaves the earlier file as it was.
            string temp = file + ".tmp";
            // The stream is closed before the move; an open handle would stop File.Move.
            using (FileStream fs = File.Create(temp)) JsonSerializer.Serialize(fs, this, options);
            File.Move(temp, file, true);
        }

        /// <summary>
        /// Nullable types are unwrapped first. A List or ObservableCollection counts only with
        /// string, primitive or nested plain List elements, so List&lt;List&lt;double&gt;&gt; is
        /// saved while List&lt;decimal&gt; is not.
        /// </summary>
        private static bool Plain(Type t) {
            t = Nullable.GetUnderlyingType(t) ?? t;
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(DateTime)) return true;
            if (t.IsArray) return Plain(t.GetElementType());
            if (t.IsGenericType && (t.GetGenericTypeDefinition() == typeof(List<>) || t.GetGenericTypeDefinition() == typeof(ObservableCollection<>))) {
                Type e = t.GetGenericArguments()[0];
                return e == typeof(string) || e.IsPrimitive || (e.IsGenericType && e.GetGenericTypeDefinition() == typeof(List<>) && Plain(e));
            }
            return false;
        }

        /// <summary>
        /// GetSetMethod() returns only a public setter, so a property with a private setter is left
        /// out even though CanWrite is true. Indexers are excluded.
        /// </summary>
        private static IEnumerable<PropertyInfo> Saved(Type t) => t.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0 && p.GetSetMethod() != null && Plain(p.PropertyType));

        /// <summary>The object's public read-write values of plain types, by name.</summary>
        public static Dictionary<string, JsonElement> ValuesOf(object obj, params string[] except) {
            Dictionary<string, JsonElement> d = new Dictionary<string, JsonElement>();
            foreach (PropertyInfo p in Saved(obj.GetType()).Where(p => !except.Contains(p.Name))) {
                try {
                    object v = p.GetValue(obj);
                    // Nulls are not written, so on reading the property keeps its constructor
                    // value.
                    if (v == null) continue;
                    d[p.Name] = JsonSerializer.SerializeToElement(v, p.PropertyType, options);
                }
                catch { } // a value that can't be read now is left out
            }
            return d;
        }

        /// <summary>Sets the object's values from the file, each on its own: one that no longer fits is skipped.</summary>
        public static void SetValues(object obj, Dictionary<string, JsonElement> values) {
            if (values == null) return;
            foreach (PropertyInfo p in Saved(obj.GetType())) {
                // A key missing from the file leaves the property at its constructor value.
                if (!values.TryGetValue(p.Name, out JsonElement e)) continue;
                try {
                    Type t = p.PropertyType;
                    // An ObservableCollection is refilled in place rather than replaced.
                    if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(ObservableCollection<>) && p.GetValue(obj) is IList existing) {
                        // A collection others may be watching is refilled rather than replaced.
                        IList read = (IList)JsonSerializer.Deserialize(e.GetRawText(), typeof(List<>).MakeGenericType(t.GetGenericArguments()[0]), options);
                        // Cleared only after the read succeeded, so a value that can't be read
                        // leaves the collection as it was.
                        existing.Clear();
                        foreach (object x in read) existing.Add(x);
                        continue;
                    }
                    // A value that fails to deserialize or set is skipped by the catch below; the
                    // property keeps its value.
                    p.SetValue(obj, JsonSerializer.Deserialize(e.GetRawText(), t, options));
                }
                catch { }
            }
        }
    }

    public partial class DocumentObj {

        /// <summary>Saves the document to its file (asking for one when it has none).</summary>
        public void WriteOutDocumentFile() {
            if (string.IsNullOrEmpty(filePath)) {
                Microsoft.Win32.SaveFileDialog sfd = new Microsoft.Win32.SaveFileDialog { Filter = "Spanner " + SpannerLanguage.Document + " " + SpannerLanguage.Files + "|*.spanner", DefaultExt = "spanner", AddExtension = true, FileName = Name };
                // Cancelling the dialog returns without saving.
                if (sfd.ShowDialog() != true) return;
                WriteOutDocumentFile(sfd.FileName);
                return;
            }
            WriteOutDocumentFile(filePath);
        }

        /// <summary>Saves the document to a .spanner file, which becomes its file, and puts it at the top of the recent files.</summary>
        public void WriteOutDocumentFile(string file) {
            try {
                if (string.IsNullOrEmpty(file)) return;
                // The extension is forced: "plan.txt" and "plan" both become "plan.spanner".
                if (!file.EndsWith(".spanner", StringComparison.OrdinalIgnoreCase)) file = Path.ChangeExtension(file, ".spanner");
                // The file is written first. If it throws, the path, name and changed flag stay as
                // they were.
                WriteDocumentTo(file);
                filePath = file;
                // Only an empty name, or one starting with the document word and a space, takes
                // the file's name.
                if (string.IsNullOrEmpty(name) || name.StartsWith(SpannerLanguage.Document + " ")) name = Path.GetFileNameWithoutExtension(file);
                IsChanged = false;
                NotifyPropertyChanged(nameof(Name));
                NotifyPropertyChanged(nameof(FilePath));
                NoteMatches();
                App?.AddToRecentFiles(Name, file);
            }
            catch (Exception ex) { App?.ProcessError(ex, file); }
        }

        /// <summary>Writes the document to a file without making it the document's file (the auto save).</summary>
        public void WriteDocumentTo(string file) => ToFile().Write(file);

        private DocumentFile ToFile() {
            DocumentFile df = new DocumentFile {
                Name = name, Comments = comments, Time1 = time1, Time2 = time2, Latest = latest, Previous = previous,
                DefaultSelectedOutletIndex = defaultSelectedOutletIndex, DefaultSelectedChannelIndex = defaultSelectedChannelIndex,
                CaseRule = caseRule, MinimumDaysCover = minimumDaysCover, DesiredDaysCover = desiredDaysCover, SubstitutionShare = substitutionShare,
                SubstitutionRangeScope = substitutionRangeScope.ToString(), SubstitutionGroupHeading = SubstitutionGroupHeading,
                Outlets = Outlets.ToList(), Channels = Channels.ToList(), ClassificationHeadings = ClassificationHeadings.ToList(),
                PlanogramClassificationHeadings = PlanogramClassificationHeadings.ToList(), Substitutes = Substitutes.ToList(), UnmatchedSubstitutes = unmatchedSubstitutes,
                Measures = Measures.Select(m => m.SettingsString()).ToList(),
                CalculatedMeasures = CalculatedMeasures.Select(m => m.SettingsString()).ToList(),
                CalculatedClassifications = CalculatedClassificationStrings(),
                MovementProtocol = movementProtocol.Select(mp => new List<string> { mp.Item1?.Code, mp.Item2, mp.Item3.ToString(CultureInfo.InvariantCulture), mp.Item4 }).ToList(),
                CoverageModel = CoverageModel?.SettingsString,
                DemandModelName = DemandModel?.Name, DemandModel = DemandModel?.SettingsString, SpaceModel = SpaceModel?.SettingsString(),
                Products = Products.Select(p => DocumentFile.ValuesOf(p)).ToList(),
                ProductSubstitutes = Products.Select(p => p.Substitutes.Select(s => new List<string> { s.TotalDemandB64, s.LostDemandB64, s.PercentLostDemandB64 }
                    .Concat(s.Substitutes.SelectMany(v => new[] { v.ID, v.TransferredDemandB64 })).ToList()).ToList()).ToList(),
                SelectedPlanogramIndex = selectedPlanogram == null ? -1 : Planograms.IndexOf(selectedPlanogram),
                Animations = AnimationsToFile()
            };
            // Starts as a copy of the resources, and the planograms append their other face images
            // after them. So the first ImageResources.Count entries are always resources.
            List<BitmapSource> images = ImageResources.ToList();
            foreach (PlanogramObj pln in Planograms) df.Planograms.Add(PlanogramToFile(pln, images));
            foreach (BitmapSource bms in images) {
                string png = null; // one that can't be encoded keeps its place, so the faces' indexes stay right
                try {
                    PngBitmapEncoder enc = new PngBitmapEncoder();
                    enc.Frames.Add(BitmapFrame.Create(bms));
                    using MemoryStream ms = new MemoryStream();
                    enc.Save(ms);
                    png = Convert.ToBase64String(ms.ToArray());
                }
                catch { }
                (df.ImageResources.Count < ImageResources.Count ? df.ImageResources : df.FaceImages).Add(png);
            }
            return df;
        }

        /// <summary>The values of a bay, fitting or point of sale, with its faces' images as indexes into 'images' (which gains
        /// each image not yet in it).</summary>
        private static Dictionary<string, JsonElement> ValuesWithImages(PhysicalObj obj, List<BitmapSource> images) {
            Dictionary<string, JsonElement> values = DocumentFile.ValuesOf(obj);
            Dictionary<int, int> faces = new Dictionary<int, int>();
            foreach (KeyValuePair<int, BitmapSource> face in obj.ImagesDictionary().Where(f => f.Value != null)) {
                // List.Contains uses DependencyObject's sealed reference Equals, so one bitmap
                // object shared by several faces is stored once.
                if (!images.Contains(face.Value)) images.Add(face.Value);
                faces[face.Key] = images.IndexOf(face.Value);
            }
            // The "Images" key is written only when some face has an image.
            if (faces.Count > 0) values["Images"] = JsonSerializer.SerializeToElement(faces);
            return values;
        }

        /// <summary>Gives a bay, fitting or point of sale the faces' images its values name by index into 'images'.</summary>
        private static void SetImages(PhysicalObj obj, Dictionary<string, JsonElement> values, List<BitmapSource> images) {
            if (values == null || !values.TryGetValue("Images", out JsonElement e)) return;
            // Indexes out of range, or pointing at an image that couldn't be decoded, are skipped,
            // and that face gets no image.
            foreach (KeyValuePair<int, int> face in e.Deserialize<Dictionary<int, int>>())
                if (face.Value >= 0 && face.Value < images.Count && images[face.Value] != null) obj.ImagesDictionary()[face.Key] = images[face.Value];
        }

        private static DocumentFile.PlanogramFile PlanogramToFile(PlanogramObj pln, List<BitmapSource> images) {
            DocumentFile.PlanogramFile pf = new DocumentFile.PlanogramFile { Values = DocumentFile.ValuesOf(pln) };
            pf.Bays = pln.Bays.Select(b => ValuesWithImages(b, images)).ToList();
            pf.PointsOfSale = pln.PointsOfSale.Select(s => ValuesWithImages(s, images)).ToList();
            foreach (FittingObj ft in pln.Fittings) {
                DocumentFile.FittingFile ff = new DocumentFile.FittingFile { Values = ValuesWithImages(ft, images) };
                // A position with no product gets a null ID, and on reading that position is
                // dropped.
                ff.Positions = ft.Positions.Select(ps => new DocumentFile.PositionFile { ProductID = ps.Product?.ID, Values = DocumentFile.ValuesOf(ps) }).ToList();
                pf.Fittings.Add(ff);
            }
            return pf;
        }

        /// <summary>A planogram of the document from its file form; positions take the product of their ID in 'byID'.</summary>
        private static PlanogramObj PlanogramFromFile(DocumentObj doc, DocumentFile.PlanogramFile pf, Dictionary<string, ProductObj> byID, List<BitmapSource> images) {
            PlanogramObj pln = new PlanogramObj(doc);
            DocumentFile.SetValues(pln, pf.Values);
            foreach (var values in pf.Bays) {
                BayObj bay = new BayObj(pln);
                DocumentFile.SetValues(bay, values);
                SetImages(bay, values, images);
                pln.Bays.Add(bay);
            }
            foreach (DocumentFile.FittingFile ff in pf.Fittings) {
                FittingObj ft = new FittingObj(pln);
                DocumentFile.SetValues(ft, ff.Values);
                SetImages(ft, ff.Values, images);
                pln.Fittings.Add(ft);
                foreach (DocumentFile.PositionFile psf in ff.Positions) {
                    // Positions whose product ID is missing or unknown are not rebuilt.
                    if (psf.ProductID == null || !byID.TryGetValue(psf.ProductID, out ProductObj pr)) continue;
                    PositionObj ps = new PositionObj(ft, pr);
                    DocumentFile.SetValues(ps, psf.Values);
                    ft.Positions.Add(ps);
                    // The product's own list of positions gets the position too, once only.
                    if (!pr.Positions.Contains(ps)) pr.Positions.Add(ps);
                }
            }
            foreach (var values in pf.PointsOfSale) {
                PointOfSaleObj pos = new PointOfSaleObj(pln);
                DocumentFile.SetValues(pos, values);
                SetImages(pos, values, images);
                pln.PointsOfSale.Add(pos);
            }
            return pln;
        }

        /// <summary>Makes a planogram's drawings and lays it out.</summary>
        private void DrawPlanogram(PlanogramObj pln) {
            try {
                // Resized before drawings are made, and redrawn after all of them. An error is
                // reported with the planogram's name and doesn't stop the caller.
                pln.ReSize();
                foreach (BayObj bay in pln.Bays) bay.InitialiseDrawings();
                foreach (FittingObj ft in pln.Fittings) {
                    ft.InitialiseDrawings();
                    foreach (PositionObj ps in ft.Positions) ps.UpdateDrawings();
                }
                foreach (PointOfSaleObj pos in pln.PointsOfSale) pos.InitialiseDrawings();
                pln.ReDraw();
            }
            catch (Exception ex) { App?.ProcessError(ex, pln.Name); }
        }

        /// <summary>A copy of a planogram with copies of its bays, fittings, positions and points of sale, for this document. Its
        /// positions use the source document's products; a paste into another document brings those along.</summary>
        public PlanogramObj ClonePlanogramObject(PlanogramObj source) {
            Dictionary<string, ProductObj> byID = new Dictionary<string, ProductObj>();
            // Only the first product with a given ID is used; products with no ID are skipped.
            foreach (ProductObj p in source.Doc.Products) if (p.ID != null) byID.TryAdd(p.ID, p);
            List<BitmapSource> images = new List<BitmapSource>();
            // The round trip through the file form gives new objects, but the faces keep the
            // source's bitmap objects.
            PlanogramObj clone = PlanogramFromFile(this, PlanogramToFile(source, images), byID, images);
            string name = source.Name;
            // The name is made unique within this document: "Shelf" becomes "Shelf (2)", then
            // "Shelf (3)" and so on.
            for (int n = 2; Planograms.Any(p => p.Name == name); n++) name = source.Name + " (" + n + ")";
            clone.Name = name;
            DrawPlanogram(clone);
            return clone;
        }

        /// <summary>Opens a .spanner file (or a .spnnr file, whose document saves to the .spanner file beside it). Null when it
        /// can't be read; the reason is reported.</summary>
        public static DocumentObj ReadDocumentFile(AppObj app, string file) {
            DocumentFile df;
            // A file that can't be read is reported, and null is returned.
            try { df = DocumentFile.Read(file); }
            catch (Exception ex) {
                app?.ProcessError(new InvalidDataException(SpannerLanguage.File + " " + SpannerLanguage.Error + ": " + Path.GetFileName(file), ex), file);
                return null;
            }
            bool spnnr = file.EndsWith(".spnnr", StringComparison.OrdinalIgnoreCase);
            DocumentObj doc = new DocumentObj(app, string.IsNullOrEmpty(df.Name) ? Path.GetFileNameWithoutExtension(file) : df.Name);
            // The app's suppress flag is set for the load and restored in the finally, even when
            // loading throws.
            bool suppress = app != null && app.suppress;
            if (app != null) app.suppress = true;
            try {
                doc.comments = df.Comments ?? string.Empty;
                // A time of 0 or less keeps the new document's own value.
                doc.time1 = df.Time1 > 0 ? df.Time1 : doc.time1;
                doc.time2 = df.Time2 > 0 ? df.Time2 : doc.time2;
                doc.latest = df.Latest ?? string.Empty;
                doc.previous = df.Previous ?? string.Empty;
                doc.defaultSelectedOutletIndex = df.DefaultSelectedOutletIndex;
                doc.defaultSelectedChannelIndex = df.DefaultSelectedChannelIndex;
                doc.caseRule = df.CaseRule;
                doc.minimumDaysCover = df.MinimumDaysCover;
                doc.desiredDaysCover = df.DesiredDaysCover;
                doc.substitutionShare = df.SubstitutionShare;
                // A scope that can't be parsed keeps the default.
                if (Enum.TryParse(df.SubstitutionRangeScope, out RangeScope scope)) doc.substitutionRangeScope = scope;
                doc.SubstitutionGroupHeading = df.SubstitutionGroupHeading ?? string.Empty;
                foreach (string s in df.Outlets) doc.Outlets.Add(s);
                foreach (string s in df.Channels) doc.Channels.Add(s);
                foreach (string s in df.ClassificationHeadings) doc.ClassificationHeadings.Add(s);
                foreach (string s in df.PlanogramClassificationHeadings) doc.PlanogramClassificationHeadings.Add(s);
                foreach (string s in df.Substitutes) doc.Substitutes.Add(s);
                doc.unmatchedSubstitutes = df.UnmatchedSubstitutes ?? new List<List<List<string>>>();
                int mi = 0;
                foreach (string s in df.Measures) doc.Measures.Add(new MeasureObj(s) { index = mi++ });
                mi = 0;
                foreach (string s in df.CalculatedMeasures) doc.CalculatedMeasures.Add(new CalculatedMeasureObj(s) { Doc = doc, index = mi++ });
                // Settings strings that give null are dropped.
                doc.CalculatedClassifications = df.CalculatedClassifications.Select(s => CalculatedClassification.FromSettingsString(s)).Where(c => c != null).ToList();
                foreach (List<string> mp in df.MovementProtocol) {
                    // A row whose measure code matches no measure is dropped. A time index that
                    // isn't a number becomes 1.
                    MeasureObj m = doc.Measures.FirstOrDefault(x => x.Code == mp.ElementAtOrDefault(0));
                    if (m != null) doc.movementProtocol.Add(new Tuple<MeasureObj, string, int, string>(m, mp.ElementAtOrDefault(1), int.TryParse(mp.ElementAtOrDefault(2), out int ti) ? ti : 1, mp.ElementAtOrDefault(3)));
                }
                if (!string.IsNullOrEmpty(df.CoverageModel)) doc.coverageModel = CoverageDemandModel.FromSettingsString(df.CoverageModel);
                if (!string.IsNullOrEmpty(df.DemandModel)) { doc.demandModel = new DemandModelObj(df.DemandModel); if (!string.IsNullOrEmpty(df.DemandModelName)) doc.demandModel.Name = df.DemandModelName; }
                if (!string.IsNullOrEmpty(df.SpaceModel)) doc.spaceModel = new SpaceModelObj(df.SpaceModel);

                Dictionary<string, ProductObj> byID = new Dictionary<string, ProductObj>();
                foreach (var values in df.Products) {
                    ProductObj pr = new ProductObj(doc);
                    DocumentFile.SetValues(pr, values);
                    while (pr.Classifications.Count < doc.ClassificationHeadings.Count) pr.Classifications.Add(string.Empty);
                    doc.Products.Add(pr);
                    // The first product with a given ID is the one substitutes and positions find.
                    if (pr.ID != null) byID.TryAdd(pr.ID, pr);
                }
                // Each product's substitute data, its substitutes taking the product of their ID.
                for (int i = 0; i < df.ProductSubstitutes.Count && i < doc.Products.Count; i++) {
                    for (int j = 0; j < df.ProductSubstitutes[i].Count && j < doc.Products[i].Substitutes.Count; j++) {
                        List<string> ss = df.ProductSubstitutes[i][j];
                        SubstitutionObj so = doc.Products[i].Substitutes[j];
                        so.TotalDemandB64 = ss[0]; so.LostDemandB64 = ss[1]; so.PercentLostDemandB64 = ss[2];
                        // ID and transferred demand come in pairs after the three demand values at
                        // 0 to 2.
                        for (int k = 3; k + 1 < ss.Count; k += 2)
                            so.Substitutes.Add(new SubstitutionObj.SubstitutionValueObj { ID = ss[k], TransferredDemandB64 = ss[k + 1], Product = byID.GetValueOrDefault(ss[k]) });
                    }
                }

                // The image resources, then the faces' other images: the faces name them by index.
                List<BitmapSource> images = new List<BitmapSource>();
                // This order must match ToFile, because the faces' indexes count resources first
                // and then face images.
                foreach (string b64 in df.ImageResources.Concat(df.FaceImages)) {
                    BitmapImage bmi = null;
                    try {
                        bmi = new BitmapImage();
                        bmi.BeginInit();
                        bmi.CacheOption = BitmapCacheOption.OnLoad;
                        bmi.StreamSource = new MemoryStream(Convert.FromBase64String(b64));
                        bmi.EndInit();
                        bmi.Freeze();
                        // images.Count is this image's index here, so only the first
                        // ImageResources.Count images become resources.
                        if (images.Count < df.ImageResources.Count) doc.ImageResources.Add(bmi);
                    }
                    catch { bmi = null; }
                    // An image that can't be decoded keeps a null in its place, so later indexes
                    // still line up.
                    images.Add(bmi);
                }
                // Planograms are built after the products and images, because positions and faces
                // look them up.
                foreach (DocumentFile.PlanogramFile pf in df.Planograms) doc.Planograms.Add(PlanogramFromFile(doc, pf, byID, images));
                // Animations come after the planograms, as AnimationsFromFile needs them loaded.
                doc.AnimationsFromFile(df.Animations);
            }
            finally { if (app != null) app.suppress = suppress; }

            // Drawings, merchandising and calculations are worked out once everything is in place.
            foreach (PlanogramObj pln in doc.Planograms) doc.DrawPlanogram(pln);
            // A calculation error is reported, and the document is still returned.
            try { doc.SetCalculations(); doc.Calculate(); } catch (Exception ex) { app?.ProcessError(ex, file); }
            // A .spnnr document gets the .spanner path beside it, so it is never saved over the
            // .spnnr.
            doc.filePath = spnnr ? Path.ChangeExtension(file, ".spanner") : file;
            // An index that is out of range, or -1, falls back to the first planogram, or null
            // when there are none.
            doc.selectedPlanogram = df.SelectedPlanogramIndex >= 0 && df.SelectedPlanogramIndex < doc.Planograms.Count ? doc.Planograms[df.SelectedPlanogramIndex] : doc.Planograms.FirstOrDefault();
            // Loading leaves no undo or redo history.
            doc.Undos.Clear();
            doc.Redos.Clear();
            doc.NoteMatches();
            // A .spnnr document starts as changed, since its .spanner file hasn't been written
            // yet.
            doc.IsChanged = spnnr;
            return doc;
        }
    }
}
