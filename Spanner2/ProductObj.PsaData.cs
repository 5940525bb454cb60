/*
 * Builds product records and derives the values several tools show for one product. The
 * constructor sizes the per-product lists to match the owning document. PSAData then fills fields
 * from one positional list of text fields, scaling physical sizes by a multiplier, deriving
 * missing tray and case values and adding document classification headings when new ones appear.
 * Movement and PasteMovement walk the document's movementProtocol in order to read or overwrite
 * one sales value, and Planogram_Movement sums Movement across given planograms. The remaining
 * properties turn document-level range-tools and graph settings into grid star sizes, a dot colour
 * and a row index for this product.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using Spanner2.Properties;

namespace Spanner2
{
    public partial class ProductObj:INotifyPropertyChanged
    {
        /// <summary>
        /// Creates a product tied to productDocument. Substitutes and Classifications get one entry
        /// per document substitute and per classification heading, so they line up by index with
        /// the document's lists. Shapes, colours and every tray, case and other count start at
        /// fixed defaults.
        /// </summary>
        public ProductObj(DocumentObj productDocument)
        {
            Doc = productDocument;
            Positions = new ObservableCollection<PositionObj>();
            Images = new Dictionary<string, BitmapSource>();
            ImageRotations = new Dictionary<string, BitmapSource>();
            Classifications = new ObservableCollection<string>();
            Groupings = new ObservableCollection<string>();
            Substitutes = new ObservableCollection<SubstitutionObj>();
            // One empty SubstitutionObj per document substitute and one empty string per heading
            // keep the lists index-aligned; PSAData writes into these existing classification
            // slots by index.
            foreach (string substitute in productDocument.Substitutes)
            {
                Substitutes.Add(new SubstitutionObj());
            }
            foreach (string classification in productDocument.ClassificationHeadings)
            {
                Classifications.Add(string.Empty);
            }
            Matches = new ObservableCollection<string>();
            NavigatorSalesData = new ObservableCollection<Tuple<double, string, double>>();
            InitialiseSales();
            ShapeID = "Box";
            TrayShapeID = "Box";
            CaseShapeID = "Box";
            OtherShapeID = "Box";
            colour = "SlateGray";
            borderColour = "Black";
            defaultMerchandisingStyle = "Unit";
            BorderThickness = 5000;
            // Counts start at 1, so when PSAData finds no packaging fields, each count and each
            // derived product of facings stays 1 rather than 0.
            trayHigh = 1;
            trayWide = 1;
            trayDeep = 1;
            trayCount = 1;
            caseHigh = 1;
            caseWide = 1;
            caseDeep = 1;
            caseCount = 1;
            otherHigh = 1;
            otherWide = 1;
            otherDeep = 1;
            otherCount = 1;
            dbl = 0;
            vars = new List<object>();
            highlight = new HighlightValueObj(this);
        }

        /// <summary>
        /// Fills the product from one record of text fields, where a field's position decides its
        /// meaning. Every read checks psaData.Count first, so a short record leaves later fields at
        /// their current values. Sizes are multiplied by physicalMultiplier and converted with
        /// Convert.ToInt64, which rounds midpoints to even; for example 3.25 with a multiplier of
        /// 10000 gives 32500. Decimals are parsed with the invariant culture, while the integer
        /// fields use the current culture.
        /// </summary>
        public void PSAData(List<String> psaData, double physicalMultiplier)
        {
            if (psaData.Count > 1) UPC = psaData[1];
            if (psaData.Count > 2)
            {
                // An ID already used by a document product gets the first free numeric suffix: if
                // "A" and "A 1" both exist, this product becomes "A 2". Only doc.Products is
                // searched.
                if (doc.Products.Any(pr => pr.ID == psaData[2]))
                {
                    int incr = 1;
                    while (doc.Products.Any(pr => pr.ID == psaData[2] + " " + incr))
                    {
                        incr++;
                    }
                    ID = psaData[2] + " " + incr;
                }
                else ID = psaData[2];
            }
            if (psaData.Count > 3) Name = psaData[3];
            // Fields 12, 13, 14, 232 and 233 fill classification slots 2, 0, 3, 4 and 1, so slots
            // 0 to 4 must already exist and the document needs at least five headings before this
            // runs.
            if (psaData.Count > 12) Classifications[2] = psaData[12];
            if (psaData.Count > 13) Classifications[0] = psaData[13];
            if (psaData.Count > 14) Classifications[3] = psaData[14];
            if (psaData.Count > 232) Classifications[4] = psaData[232];
            if (psaData.Count > 233) Classifications[1] = psaData[233];

            if (psaData.Count > 45) ImageOverride = psaData[45]; // for full image path after CNV import in the case of an ID conflict
            // Fields 114 to 163 hold up to 50 extra classification values. Indexes past the end of
            // the record read as empty, so the list always has 50 entries and empty ones are
            // skipped below.
            var classificationsData = Enumerable.Range(114, 50).Select(i => psaData.Count > i ? psaData[i] : string.Empty).ToList();
            for (int i = 0; i < 50; i++) // planogram has a max of 50 headings
            {
                if (!string.IsNullOrEmpty(classificationsData[i])) // if not empty
                {
                    // Extra value i goes to slot 5 + i, which may not exist yet when the record
                    // has more extra values than the document has headings.
                    if (Classifications.Count <= 5 + i)
                    {
                        while (doc.ClassificationHeadings.Count <= 5 + i)
                        {
                            // Each new heading is named with SpannerLanguage.Description followed
                            // by its position counted from the first extra slot: the heading added
                            // at index 5 is numbered 1 and the one at index 6 is numbered 2.
                            doc.ClassificationHeadings.Add(SpannerLanguage.Description + " " + (doc.ClassificationHeadings.Count - 4));
                            foreach (ProductObj pr in doc.Products.Append(this)) pr.Classifications.Add(string.Empty); // keeping ObservableCollections the same length
                        }
                    }
                    Classifications[5 + i] = classificationsData[i];
                }
            }

            // Field 8 holds a colour as an integer whose three bytes are reversed into an opaque
            // #AARRGGBB string, with the lowest byte becoming the first component. For example 255
            // formats as 0000FF and becomes #FFFF0000. A value that fails to parse or falls
            // outside 0 to 0xFFFFFF keeps the current colour.
            if (psaData.Count > 8)
            {
                if (int.TryParse(psaData[8], out int argb))
                {
                    if (argb > -1 && argb < 0x1000000)
                    {
                        string hexArgb = argb.ToString("X6");
                        colour = "#FF" + hexArgb.Substring(4, 2) + hexArgb.Substring(2, 2) + hexArgb.Substring(0, 2);
                    }
                }
            }
            if (psaData.Count > 11) unitOfMeasurement = psaData[11];

            // Field 10 is stored as parsed, without physicalMultiplier, unlike the unit, tray and
            // case sizes that follow.
            if (psaData.Count > 10 && double.TryParse(psaData[10], NumberStyles.Any, CultureInfo.InvariantCulture, out double outDbl)) producSize = outDbl;
            if (psaData.Count > 5 && double.TryParse(psaData[5], NumberStyles.Any, CultureInfo.InvariantCulture, out outDbl)) width = Convert.ToInt64(outDbl * physicalMultiplier);
            if (psaData.Count > 6 && double.TryParse(psaData[6], NumberStyles.Any, CultureInfo.InvariantCulture, out outDbl)) height = Convert.ToInt64(outDbl * physicalMultiplier);
            if (psaData.Count > 7 && double.TryParse(psaData[7], NumberStyles.Any, CultureInfo.InvariantCulture, out outDbl)) depth = Convert.ToInt64(outDbl * physicalMultiplier);

            if (psaData.Count > 46 && double.TryParse(psaData[46], NumberStyles.Any, CultureInfo.InvariantCulture, out outDbl)) trayWidth = Convert.ToInt64(outDbl * physicalMultiplier);
            if (psaData.Count > 47 && double.TryParse(psaData[47], NumberStyles.Any, CultureInfo.InvariantCulture, out outDbl)) trayHeight = Convert.ToInt64(outDbl * physicalMultiplier);
            if (psaData.Count > 48 && double.TryParse(psaData[48], NumberStyles.Any, CultureInfo.InvariantCulture, out outDbl)) trayDepth = Convert.ToInt64(outDbl * physicalMultiplier);

            if (psaData.Count > 54 && double.TryParse(psaData[54], NumberStyles.Any, CultureInfo.InvariantCulture, out outDbl)) caseWidth = Convert.ToInt64(outDbl * physicalMultiplier);
            if (psaData.Count > 55 && double.TryParse(psaData[55], NumberStyles.Any, CultureInfo.InvariantCulture, out outDbl)) caseHeight = Convert.ToInt64(outDbl * physicalMultiplier);
            if (psaData.Count > 56 && double.TryParse(psaData[56], NumberStyles.Any, CultureInfo.InvariantCulture, out outDbl)) caseDepth = Convert.ToInt64(outDbl * physicalMultiplier);

            // Facing counts are clamped to zero or more, so a negative field becomes 0.
            if (psaData.Count > 49 && int.TryParse(psaData[49], out int outInt)) trayWide = Math.Max(0, outInt);
            if (psaData.Count > 50 && int.TryParse(psaData[50], out outInt)) trayHigh = Math.Max(0, outInt);
            if (psaData.Count > 51 && int.TryParse(psaData[51], out outInt)) trayDeep = Math.Max(0, outInt);
            // A unit count of zero or less falls back to the product of the three facing counts: 2
            // wide, 3 high and 1 deep gives 6. A facing count clamped to 0 makes that product 0.
            if (psaData.Count > 52 && int.TryParse(psaData[52], out outInt)) trayCount = outInt;
            if (trayCount <= 0) trayCount = trayWide * trayDeep * trayHigh;

            if (psaData.Count > 57 && int.TryParse(psaData[57], out outInt)) caseWide = Math.Max(0, outInt);
            if (psaData.Count > 58 && int.TryParse(psaData[58], out outInt)) caseHigh = Math.Max(0, outInt);
            if (psaData.Count > 59 && int.TryParse(psaData[59], out outInt)) caseDeep = Math.Max(0, outInt);
            if (psaData.Count > 60 && int.TryParse(psaData[60], out outInt)) caseCount = outInt;
            // Same rule as trays: a case count that is not positive becomes caseWide * caseDeep *
            // caseHigh.
            if (caseCount <= 0) caseCount = caseWide * caseDeep * caseHigh;

            // Unit sizes are clamped before the tray and case fallbacks below, so those fallbacks
            // never multiply a negative size.
            if (height < 0) height = 0;
            if (width < 0) width = 0;
            if (depth < 0) depth = 0;

            // A negative tray size is rebuilt from the unit size times the facings in that
            // direction; with height 20000 and trayHigh 3, trayHeight becomes 60000. A size of
            // zero is kept as given.
            if (trayHeight < 0) trayHeight = height * trayHigh;
            if (trayWidth < 0) trayWidth = width * trayWide;
            if (trayDepth < 0) trayDepth = depth * trayDeep;

            if (caseHeight < 0) caseHeight = height * caseHigh;
            if (caseWidth < 0) caseWidth = width * caseWide;
            if (caseDepth < 0) caseDepth = depth * caseDeep;

            // The display, alternate and loose groups are read only from records with more than 80
            // fields, which covers every index used here. Each group is added only when all three
            // of its fields are non-empty and not "0"; the dictionary is created by the first
            // group that qualifies and stays null when none does. A field that passes that test
            // but fails to parse is left out of the dictionary.
            if (psaData.Count > 80)
            {
                if (psaData[70].Length > 0 && psaData[70] != "0" && psaData[71].Length > 0 && psaData[71] != "0" && psaData[72].Length > 0 && psaData[72] != "0")
                {
                    if (displayAlternateLoose == null) displayAlternateLoose = new Dictionary<string, long>();
                    if (double.TryParse(psaData[70], NumberStyles.Any, CultureInfo.InvariantCulture, out outDbl)) displayAlternateLoose.Add("Alternate-Width", Convert.ToInt64(outDbl * physicalMultiplier));
                    if (double.TryParse(psaData[71], NumberStyles.Any, CultureInfo.InvariantCulture, out outDbl)) displayAlternateLoose.Add("Alternate-Height", Convert.ToInt64(outDbl * physicalMultiplier));
                    if (double.TryParse(psaData[72], NumberStyles.Any, CultureInfo.InvariantCulture, out outDbl)) displayAlternateLoose.Add("Alternate-Depth", Convert.ToInt64(outDbl * physicalMultiplier));
                }
                if (psaData[62].Length > 0 && psaData[62] != "0" && psaData[63].Length > 0 && psaData[63] != "0" && psaData[64].Length > 0 && psaData[64] != "0")
                {
                    if (displayAlternateLoose == null) displayAlternateLoose = new Dictionary<string, long>();
                    if (double.TryParse(psaData[62], NumberStyles.Any, CultureInfo.InvariantCulture, out outDbl)) displayAlternateLoose.Add("Display-Width", Convert.ToInt64(outDbl * physicalMultiplier));
                    if (double.TryParse(psaData[63], NumberStyles.Any, CultureInfo.InvariantCulture, out outDbl)) displayAlternateLoose.Add("Display-Height", Convert.ToInt64(outDbl * physicalMultiplier));
                    if (double.TryParse(psaData[64], NumberStyles.Any, CultureInfo.InvariantCulture, out outDbl)) displayAlternateLoose.Add("Display-Depth", Convert.ToInt64(outDbl * physicalMultiplier));
                }
                if (psaData[78].Length > 0 && psaData[78] != "0" && psaData[79].Length > 0 && psaData[79] != "0" && psaData[80].Length > 0 && psaData[80] != "0")
                {
                    if (displayAlternateLoose == null) displayAlternateLoose = new Dictionary<string, long>();
                    if (double.TryParse(psaData[78], NumberStyles.Any, CultureInfo.InvariantCulture, out outDbl)) displayAlternateLoose.Add("Loose-Width", Convert.ToInt64(outDbl * physicalMultiplier));
                    if (double.TryParse(psaData[79], NumberStyles.Any, CultureInfo.InvariantCulture, out outDbl)) displayAlternateLoose.Add("Loose-Height", Convert.ToInt64(outDbl * physicalMultiplier));
                    if (double.TryParse(psaData[80], NumberStyles.Any, CultureInfo.InvariantCulture, out outDbl)) displayAlternateLoose.Add("Loose-Depth", Convert.ToInt64(outDbl * physicalMultiplier));
                }
            }
            // Fields 33 to 37 fill Sales slots 10 to 15.
            if (psaData.Count > 33 && double.TryParse(psaData[33], NumberStyles.Any, CultureInfo.InvariantCulture, out outDbl)) Sales[10] = outDbl;
            if (psaData.Count > 34 && double.TryParse(psaData[34], NumberStyles.Any, CultureInfo.InvariantCulture, out outDbl))
            {
                Sales[11] = outDbl;
                // Slot 12 divides field 34 by caseCount, so 24 with a case count of 12 gives 2.
                // caseCount is final by this point because its fallback ran above; when it is not
                // positive, slot 12 is left as it was.
                if (caseCount > 0) Sales[12] = outDbl / caseCount;
            }
            if (psaData.Count > 35 && int.TryParse(psaData[35], out outInt))
            {
                // Field 35 is a 1-based index into the PSATax setting, whose entries are
                // percentages: index 2 selecting "20" stores 0.2. Zero stores a zero rate, while
                // negative, too-large or unparseable values leave slot 13 unchanged.
                if (outInt == 0)
                {
                    Sales[13] = 0;
                }
                else if (outInt > 0 && outInt <= Settings.Default.PSATax.Count)
                {
                    double rate;
                    if (double.TryParse(Settings.Default.PSATax[outInt - 1], NumberStyles.Any, CultureInfo.InvariantCulture, out rate)) Sales[13] = rate / 100;
                }
            }

            if (psaData.Count > 36 && double.TryParse(psaData[36], NumberStyles.Any, CultureInfo.InvariantCulture, out outDbl)) Sales[14] = outDbl;
            if (psaData.Count > 37 && double.TryParse(psaData[37], NumberStyles.Any, CultureInfo.InvariantCulture, out outDbl)) Sales[15] = outDbl;
            if (psaData.Count > 97 && int.TryParse(psaData[97], out int oi)) maxStack = Math.Max(0, oi);
        }

        /// <summary>
        /// Returns the first finite, positive sales value found by walking movementProtocol in
        /// order. It returns NaN when there is none, when the protocol is null or when no planogram
        /// is selected. Item2 names the scope, "Outlet" or "Channel"; the selected planogram's
        /// index for that scope is used when it is not negative, otherwise the document default.
        /// Item3 is passed 1-based minus one, Item4 gives 0 for "YA" and 1 otherwise, and
        /// Item1.index passes through. Entries with another Item2 or with no usable index are
        /// skipped.
        /// </summary>
        public double Movement
        {
            get
            {
                double result = double.NaN;
                if (Doc.movementProtocol != null && doc.SelectedPlanogram != null)
                {
                    for (int i = 0; i < Doc.movementProtocol.Count; i++)
                    {
                        if (Doc.movementProtocol[i].Item2 == "Outlet" && doc.SelectedPlanogram.SelectedOutletIndex > -1)
                        {
                            double dbl = GetSalesValue(doc.SelectedPlanogram.SelectedOutletIndex, Doc.movementProtocol[i].Item3 - 1, Doc.movementProtocol[i].Item4 == "YA" ? 0 : 1, Doc.movementProtocol[i].Item1.index);
                            if (double.IsFinite(dbl) && dbl > 0)
                            {
                                result = dbl;
                                break;
                            }
                        }
                        else if (Doc.movementProtocol[i].Item2 == "Outlet" && Doc.DefaultSelectedOutletIndex > -1)
                        {
                            double dbl = GetSalesValue(Doc.DefaultSelectedOutletIndex, Doc.movementProtocol[i].Item3 - 1, Doc.movementProtocol[i].Item4 == "YA" ? 0 : 1, Doc.movementProtocol[i].Item1.index);
                            if (double.IsFinite(dbl) && dbl > 0)
                            {
                                result = dbl;
                                break;
                            }
                        }
                        else if (Doc.movementProtocol[i].Item2 == "Channel" && doc.SelectedPlanogram.SelectedChannelIndex > -1)
                        {
                            double dbl = GetSalesValue(doc.SelectedPlanogram.SelectedChannelIndex, Doc.movementProtocol[i].Item3 - 1, Doc.movementProtocol[i].Item4 == "YA" ? 0 : 1, Doc.movementProtocol[i].Item1.index);
                            if (double.IsFinite(dbl) && dbl > 0)
                            {
                                result = dbl;
                                break;
                            }
                        }
                        else if (Doc.movementProtocol[i].Item2 == "Channel" && Doc.DefaultSelectedChannelIndex > -1)
                        {
                            double dbl = GetSalesValue(Doc.DefaultSelectedChannelIndex, Doc.movementProtocol[i].Item3 - 1, Doc.movementProtocol[i].Item4 == "YA" ? 0 : 1, Doc.movementProtocol[i].Item1.index);
                            if (double.IsFinite(dbl) && dbl > 0)
                            {
                                result = dbl;
                                break;
                            }
                        }
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Writes the clipboard number over the sales value pointed to by the first
        /// movementProtocol entry that has a usable index, as an edit passed to doc.AddAndDo. Only
        /// text that parses in the current culture to a finite, positive number is accepted. Unlike
        /// Movement, that first entry is used even when its current value is zero or NaN, so a
        /// paste can fill a gap that Movement would skip past.
        /// </summary>
        public void PasteMovement()
        {
            if (Clipboard.ContainsText())
            {
                double value;
                if (double.TryParse(Clipboard.GetText(), out value) && double.IsFinite(value) && value > 0)
                {
                    var oldValues = new List<Tuple<string, string, object, object>>();
                    var dbls = new List<Tuple<PositionObj, int>>();
                    // Each entry records the old and new value, the four arguments that were
                    // passed to GetSalesValue with the Item1 index moved to the front, and this
                    // product.
                    var movementEdits = new List<(double doubleOld, double doubleNew, int xItem1Index, int xOutletIndex, int xItem3Index, int xItem4Index, ProductObj product)>();
                    if (Doc.movementProtocol != null)
                    {
                        for (int i = 0; i < Doc.movementProtocol.Count; i++)
                        {
                            // Unlike the Movement getter, a missing SelectedPlanogram falls
                            // back to the document default index here.
                            if (Doc.movementProtocol[i].Item2 == "Outlet" && doc.SelectedPlanogram != null && doc.SelectedPlanogram.SelectedOutletIndex > -1)
                            {
                                double dbl = GetSalesValue(doc.SelectedPlanogram.SelectedOutletIndex, Doc.movementProtocol[i].Item3 - 1, Doc.movementProtocol[i].Item4 == "YA" ? 0 : 1, Doc.movementProtocol[i].Item1.index);
                                movementEdits.Add((dbl, value, Doc.movementProtocol[i].Item1.index, doc.SelectedPlanogram.SelectedOutletIndex, Doc.movementProtocol[i].Item3 - 1, Doc.movementProtocol[i].Item4 == "YA" ? 0 : 1, this));
                                break;
                            }
                            else if (Doc.movementProtocol[i].Item2 == "Outlet" && Doc.DefaultSelectedOutletIndex > -1)
                            {
                                double dbl = GetSalesValue(Doc.DefaultSelectedOutletIndex, Doc.movementProtocol[i].Item3 - 1, Doc.movementProtocol[i].Item4 == "YA" ? 0 : 1, Doc.movementProtocol[i].Item1.index);
                                movementEdits.Add((dbl, value, Doc.movementProtocol[i].Item1.index, Doc.DefaultSelectedOutletIndex, Doc.movementProtocol[i].Item3 - 1, Doc.movementProtocol[i].Item4 == "YA" ? 0 : 1, this));
                                break;
                            }
                            else if (Doc.movementProtocol[i].Item2 == "Channel" && doc.SelectedPlanogram != null && doc.SelectedPlanogram.SelectedChannelIndex > -1)
                            {
                                double dbl = GetSalesValue(doc.SelectedPlanogram.SelectedChannelIndex, Doc.movementProtocol[i].Item3 - 1, Doc.movementProtocol[i].Item4 == "YA" ? 0 : 1, Doc.movementProtocol[i].Item1.index);
                                movementEdits.Add((dbl, value, Doc.movementProtocol[i].Item1.index, doc.SelectedPlanogram.SelectedChannelIndex, Doc.movementProtocol[i].Item3 - 1, Doc.movementProtocol[i].Item4 == "YA" ? 0 : 1, this));
                                break;
                            }
                            else if (Doc.movementProtocol[i].Item2 == "Channel" && Doc.DefaultSelectedChannelIndex > -1)
                            {
                                double dbl = GetSalesValue(Doc.DefaultSelectedChannelIndex, Doc.movementProtocol[i].Item3 - 1, Doc.movementProtocol[i].Item4 == "YA" ? 0 : 1, Doc.movementProtocol[i].Item1.index);
                                movementEdits.Add((dbl, value, Doc.movementProtocol[i].Item1.index, Doc.DefaultSelectedChannelIndex, Doc.movementProtocol[i].Item3 - 1, Doc.movementProtocol[i].Item4 == "YA" ? 0 : 1, this));
                                break;
                            }
                        }
                    }
                    // Nothing is submitted when no entry had a usable index, so an empty edit
                    // never reaches the document.
                    if (movementEdits.Count > 0) doc.AddAndDo(new DoingObj(doc) { doingAction = "Edit Product", targetObject = this, referenceObject1 = oldValues, referenceObject2 = movementEdits, referenceObject4 = dbls });
                }
            }
        }

        /// <summary>
        /// Sums Movement over this product's positions, taking one position per planogram in the
        /// given set and leaving out positions whose fitting sets ExcludeProductReport. With two
        /// positions on plan A and one on plan B, only the first A position in Positions order
        /// counts, plus the B position. Duplicate planograms in the input collapse in the GroupBy,
        /// and NaN or infinite movements are dropped, so null input or no matches give 0.
        /// </summary>
        public double Planogram_Movement(IEnumerable<PlanogramObj> planograms) // planograms is the currently displayed planograms - ProductObj doesn't keep track
        {
            if (planograms == null) return 0;
            return Positions.Where(psn => psn.Fitting.ExcludeProductReport == false) // do not include ExcludeProductReport Products 
                .Join(planograms, psn => psn.Planogram, pln => pln, (psn, pln) => psn)
                .GroupBy(psn => psn.Planogram).Select(g => g.FirstOrDefault())
                .Where(psn => psn != null).Select(psn => psn.Movement).Where(dbl => double.IsFinite(dbl)).Sum();
        }

        // LiveCharts2 definitions

        public string RangeToolsRightColumn
        {
            // Returns a star-size string for the space to the right of this product's X value, so
            // a larger X leaves a narrower right column. Within a valid range the weight is 1000
            // times the share of the range still to the right: a range of 0 to 10 with X of 2.5
            // gives "750*". An unusable range or X gives "1*", X at or below the minimum gives
            // "1000*", and X at or above the maximum gives "0".
            get
            {
                double dblX = RangeToolsXValue;
                if (!double.IsFinite(doc.rangeToolsXMin) || !double.IsFinite(doc.rangeToolsXMax) || doc.rangeToolsXMin >= doc.rangeToolsXMax || !double.IsFinite(dblX)) return "1*";
                if (dblX <= doc.rangeToolsXMin) return "1000*";
                if (dblX >= doc.rangeToolsXMax) return "0";
                return ((int)Math.Max(0, Math.Round(1000 - 1000 * (dblX - doc.rangeToolsXMin) / (doc.rangeToolsXMax - doc.rangeToolsXMin)))).ToString() + "*";
            }
        }

        public string RangeToolsBottomRow
        {
            // Returns a star-size string for the space below this product's Y value, growing with
            // Y: in a range of 0 to 200, Y of 50 gives 1000 * 50 / 200, or "250*". Unusable input
            // or Y at or below the minimum gives "0", and Y at or above the maximum gives "1000*".
            get
            {
                double dblY = RangeToolsYValue;
                if (!double.IsFinite(doc.rangeToolsYMin) || !double.IsFinite(doc.rangeToolsYMax) || doc.rangeToolsYMin >= doc.rangeToolsYMax || !double.IsFinite(dblY)) return "0";
                if (dblY <= doc.rangeToolsYMin) return "0";
                if (dblY >= doc.rangeToolsYMax) return "1000*";
                return ((int)Math.Max(0, Math.Round(1000 * (dblY - doc.rangeToolsYMin) / (doc.rangeToolsYMax - doc.rangeToolsYMin)))).ToString() + "*";
            }
        }

        public string RangeToolsTopRow
        {
            // Complements RangeToolsBottomRow over the same Y, so the two weights add up to about
            // 1000: Y of 50 in 0 to 200 gives "750*" here. Unusable input gives "1*" rather than
            // the bottom row's "0", which keeps a non-zero weight on the top row.
            get
            {
                double dblY = RangeToolsYValue;
                if (!double.IsFinite(doc.rangeToolsYMin) || !double.IsFinite(doc.rangeToolsYMax) || doc.rangeToolsYMin >= doc.rangeToolsYMax || !double.IsFinite(dblY)) return "1*";
                if (dblY <= doc.rangeToolsYMin) return "1000*";
                if (dblY >= doc.rangeToolsYMax) return "0";
                return ((int)Math.Max(0, Math.Round(1000 - 1000 * (dblY - doc.rangeToolsYMin) / (doc.rangeToolsYMax - doc.rangeToolsYMin)))).ToString() + "*";
            }
        }

        public double RangeToolsYValue
        {
            get
            {
                // Source 0 reads the Sales slot chosen by rangeToolsYSalesIndex and returns 0 for
                // an index outside the array. Every other source value is passed on to
                // RangeToolsPlanPositionValue with the document's plan-position source.
                if (doc.RangeToolsYSource == 0)
                {
                    if (doc.rangeToolsYSalesIndex > -1 && doc.rangeToolsYSalesIndex < Sales.Length) return Sales[doc.rangeToolsYSalesIndex];
                    else return 0;
                }
                else // == 1
                {
                    return RangeToolsPlanPositionValue(doc.RangeToolsYPlanPositionSource);
                }
            }
        }

        /// <summary>
        /// Lists the main and compare plans that hold at least one of this product's positions,
        /// each once, because Union and Intersect drop duplicates.
        /// </summary>
        public IEnumerable<PlanogramObj> RangeToolsPlanograms => doc.RangeToolsMainPlans.Union(doc.RangeToolsComparePlans).Intersect(Positions.Select(psn => psn.Planogram));

        public string RangeToolsDotColour
        {
            get
            {
                // Below planogram scope 3, a non-zero scatter product scope gives "Blue".
                // Otherwise scope 0 is green when the product has any position and red when it has
                // none, and other scopes are green only when a main plan holds it. From scope 3
                // up, the distinct planograms holding the product are counted in the main and
                // compare sets: more in main gives "Green", fewer gives "Red", an equal non-zero
                // count gives "Orange" and zero in both gives "Silver". For example, 2 main and 1
                // compare gives "Green".
                if (doc.App.RangeToolsPlanogramScopeIndex < 3)
                {
                    if (doc.App.RangeToolsScatterProductScopeIndex == 0)
                    {
                        if (doc.App.RangeToolsPlanogramScopeIndex == 0)
                        {
                            if (Positions.Count != 0) return "Green";
                            else return "Red";
                        }
                        else
                        {
                            if (doc.RangeToolsMainPlans.Join(Positions, p => p, psn => psn.Planogram, (p, psn) => 1).Any()) return "Green";
                            else return "Red";
                        }
                    }
                    else return "Blue";
                }
                else
                {
                    int mainCount = doc.RangeToolsMainPlans.Join(Positions.Select(psn => psn.Planogram).Distinct(), p1 => p1, p2 => p2, (p1, p2) => 1).Count();
                    int compareCount = doc.RangeToolsComparePlans.Join(Positions.Select(psn => psn.Planogram).Distinct(), p1 => p1, p2 => p2, (p1, p2) => 1).Count();
                    if (mainCount == compareCount) return mainCount <= 0 ? "Silver" : "Orange";
                    else if (mainCount <= compareCount) return "Red";
                    else return "Green";
                }
            }
        }

        public int GraphRowViewIndex
        {
            // Looks up this product's classification value at the document's RowViewIndex in the
            // selected graph's rowViewIndex map. It returns -1 when no graph is selected, when
            // RowViewIndex is negative or when the value is not in the map. The map is built on
            // first use by MakeRowViewIndex, and RowViewIndex must fall within Classifications.
            get
            {
                if (doc.App.SelectedGraph == null) return -1;
                if (doc.RowViewIndex < 0) return -1;
                if (doc.App.SelectedGraph.rowViewIndex == null) doc.App.SelectedGraph.MakeRowViewIndex();
                int index;
                if (doc.App.SelectedGraph.rowViewIndex != null && doc.App.SelectedGraph.rowViewIndex.TryGetValue(Classifications[doc.RowViewIndex], out index)) return index;
                else return -1;
            }
        }

        /// <summary>
        /// Starts at DateTime.MinValue, earlier than any real timestamp.
        /// </summary>
        public DateTime matchesExportTime = DateTime.MinValue;
    }
}
