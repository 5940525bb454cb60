/*
 * Converts a document to and from PSA text records. Writing collects the distinct products placed
 * on the chosen planograms and emits a Project record, their Product records, then for each
 * planogram its Planogram record, a Segment per bay, and each fixture followed by its positions.
 * Reading goes line by line and remembers the last planogram and fixture read, so later Segment,
 * Fixture and Position records attach to them. Positions find or create their product through
 * PositionProduct. Once the whole file is read, FinishReadPlanogram sizes and draws each
 * planogram. ReadAnyDocumentFile chooses the PSA, PLNX or Spanner reader by file extension.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Spanner2
{
    // PSA files: comma-separated records, one a line, whose first field names the record
    // (Project, Product, Planogram, Segment, Fixture, Position). Commas inside a value are
    // written as "\,". Sizes are in centimetres (or inches when the application is not
    // decimal), as SpannerFunctions.PSADimension writes them. Positions follow the fixture they
    // stand on. Product, Fixture and Position records take the fields that ProductObj.PSAData,
    // ProductObj.PSAProductString, FittingObj.PSAString and PositionObj.PSAString use.
    public partial class DocumentObj
    {
        /// <summary>
        /// Splits a PSA record into its fields, turning "\," back into a comma.
        /// </summary>
        public static List<string> PSAFields(string line)
        {
            List<string> fields = new List<string>();
            StringBuilder current = new StringBuilder();
            for (int i = 0; i < line.Length; i++)
            {
                // A backslash directly before a comma is an escaped comma: the comma is kept and
                // both characters are consumed. Any other backslash is kept as it is, so "a\,b,c"
                // gives "a,b" and "c".
                if (line[i] == '\\' && i + 1 < line.Length && line[i + 1] == ',') { current.Append(','); i++; }
                else if (line[i] == ',') { fields.Add(current.ToString()); current.Clear(); }
                else { current.Append(line[i]); }
            }
            // The last field has no comma after it, so it is added here. A line that ends in a
            // comma gives an empty last field, and an empty line gives one empty field.
            fields.Add(current.ToString());
            return fields;
        }

        /// <summary>
        /// Null becomes empty and each comma gets a backslash, so "A, B" is written as "A\, B",
        /// which PSAFields reads back as "A, B".
        /// </summary>
        private static string PSAText(string value) => (value ?? string.Empty).Replace(",", "\\,");

        /// <summary>
        /// Writes planograms, with the products they hold, as one PSA file.
        /// </summary>
        public void WritePSA(string fileName, List<PlanogramObj> planograms)
        {
            // Measures by their PSA codes, counted from 1 as ProductObj's PSA strings read them;
            // 0 where the document has no such measure.
            int MeasureIndex(params string[] codes)
            {
                // The first measure in Measures order whose code is in the list wins. For cost,
                // that is whichever of UNITCOST and CASECOST comes first in Measures, not first in
                // the arguments.
                MeasureObj m = Measures.FirstOrDefault(ms => codes.Contains(ms.Code));
                // Converts to a 1-based position, so the third measure gives 3.
                return m == null ? 0 : Measures.IndexOf(m) + 1;
            }
            int price = MeasureIndex("PRICE"), cost = MeasureIndex("UNITCOST", "CASECOST"), tax = MeasureIndex("TAXRATE"), move = MeasureIndex("MOV"), share = MeasureIndex("SHARE");
            // This is true whenever a UNITCOST measure exists, even when cost points at a CASECOST
            // measure that comes earlier.
            bool costAsUnits = MeasureIndex("UNITCOST") > 0;
            // The distinct finite tax values across every product in the document, placed or not,
            // in ascending order. Products whose Sales are missing or too short give NaN and drop
            // out, so rates 20, 5 and 20 give [5, 20].
            List<double> taxCodes = tax > 0 ? Products.Select(pr => pr.Sales != null && pr.Sales.Length >= tax ? pr.Sales[tax - 1] : double.NaN).Where(double.IsFinite).Distinct().OrderBy(d => d).ToList() : new List<double>();
            Dictionary<string, int> classFields = SpannerFunctions.PSAClassNameToIndices();
            // Pairs each classification heading that the PSA map knows with its PSA field index
            // and its own index among the headings; unknown headings are left out.
            List<Tuple<int, int>> mapIndices = ClassificationHeadings.Select((h, i) => new Tuple<string, int>(h, i))
                .Where(t => classFields.ContainsKey(t.Item1)).Select(t => new Tuple<int, int>(classFields[t.Item1], t.Item2)).ToList();

            List<string> lines = new List<string>();
            // Field 4 is "1" for decimal units and "0" otherwise; ReadPSAFile reads it back to
            // choose its unit multiplier.
            lines.Add(string.Join(",", "Project", PSAText(Name), string.Empty, string.Empty, MainWindow.SharedApp.IsDecimal ? "1" : "0"));
            // Only products that have a position on the given planograms are written, each once;
            // positions without a product are skipped.
            List<ProductObj> products = planograms.SelectMany(pln => pln.Fittings).SelectMany(ft => ft.Positions).Select(psn => psn.Product).Where(pr => pr != null).Distinct().ToList();
            foreach (ProductObj product in products)
            {
                lines.Add(product.PSAProductString(price, cost, tax, move, share, costAsUnits, taxCodes, mapIndices));
            }
            foreach (PlanogramObj planogram in planograms)
            {
                // With bays, the width is the right edge of the last bay in the list, and the
                // height and depth are the largest among the bays. Without bays, the planogram's
                // own width and height are used, with the deepest fitting as the depth (0 when
                // there are no fittings).
                long width = planogram.Bays.Count > 0 ? planogram.Bays.Last().X2 : planogram.Width64;
                long height = planogram.Bays.Count > 0 ? planogram.Bays.Max(b => b.Height) : planogram.Height64;
                long depth = planogram.Bays.Count > 0 ? planogram.Bays.Max(b => b.Depth) : planogram.Fittings.Select(ft => ft.Depth).DefaultIfEmpty(0).Max();
                lines.Add(string.Join(",", "Planogram", PSAText(planogram.Name), string.Empty, string.Empty,
                    SpannerFunctions.PSADimension(width), SpannerFunctions.PSADimension(height), SpannerFunctions.PSADimension(depth),
                    PSAText(planogram.Category), PSAText(planogram.Status)));
                foreach (BayObj bay in planogram.Bays)
                {
                    // The field order is index, an empty field, x, width, y, height, a 0, depth,
                    // base height, notch offset and notch separation. ReadPSAFile reads fields 3,
                    // 4, 6, 8, 9, 10 and 11 from these positions.
                    lines.Add(string.Join(",", "Segment", bay.BayIndex.ToString(CultureInfo.InvariantCulture), string.Empty,
                        SpannerFunctions.PSADimension(bay.X), SpannerFunctions.PSADimension(bay.Width),
                        SpannerFunctions.PSADimension(bay.Y), SpannerFunctions.PSADimension(bay.Height),
                        SpannerFunctions.PSADimension(0), SpannerFunctions.PSADimension(bay.Depth),
                        SpannerFunctions.PSADimension(bay.BaseHeight), SpannerFunctions.PSADimension(bay.NotchOffset), SpannerFunctions.PSADimension(bay.NotchSeparation)));
                }
                foreach (FittingObj fitting in planogram.Fittings)
                {
                    lines.Add(fitting.PSAString());
                    // Each fixture's positions come right after its record, because the reader
                    // attaches a Position to the last Fixture it read.
                    foreach (PositionObj position in fitting.Positions)
                    {
                        lines.Add(position.PSAString());
                    }
                }
            }
            // Encoding.UTF8 makes File.WriteAllLines start the file with a byte order mark.
            File.WriteAllLines(fileName, lines, Encoding.UTF8);
        }

        /// <summary>
        /// Reads a Spanner file, or a PSA (.psa, .psd) or PLNX (.plnx) file, by its extension.
        /// </summary>
        public static DocumentObj ReadAnyDocumentFile(AppObj app, string file)
        {
            // The match ignores case. Any other extension, or none, goes to ReadDocumentFile.
            string extension = Path.GetExtension(file).ToLowerInvariant();
            return extension == ".psa" || extension == ".psd" ? ReadPSAFile(app, file)
                : extension == ".plnx" ? ReadPLNXFile(app, file) : ReadDocumentFile(app, file);
        }

        /// <summary>
        /// Sizes and draws a planogram read from a PSA or PLNX file; one without segments gets
        /// one bay across its fittings.
        /// </summary>
        private static void FinishReadPlanogram(PlanogramObj pln)
        {
            // Planograms that had Segment records keep their bays; only those with fittings but no
            // bays get one.
            if (pln.Bays.Count == 0 && pln.Fittings.Count > 0)
            {
                BayObj bay = new BayObj(pln);
                bay.Set_x(pln.Fittings.Min(ft => ft.X));
                // The bay spans from the leftmost fitting's X to the rightmost fitting's X2, and
                // is at least 1000 wide. Fittings covering 0 to 12000 and 12000 to 24000 give a
                // width of 24000.
                bay.Set_width(Math.Max(1000, pln.Fittings.Max(ft => ft.X2) - bay.X));
                // The bay keeps its starting height unless the top of the highest fitting (Y +
                // Height) is above it.
                bay.Set_height(Math.Max(bay.Height, pln.Fittings.Max(ft => ft.Y + ft.Height)));
                pln.Bays.Add(bay);
            }
            pln.ReSize();
            // Bays are drawn before fittings, and each fitting's drawings are set up before its
            // positions are updated.
            foreach (BayObj bay in pln.Bays) { bay.InitialiseDrawings(); }
            foreach (FittingObj ft in pln.Fittings)
            {
                ft.InitialiseDrawings();
                foreach (PositionObj psn in ft.Positions) { psn.UpdateDrawings(); }
            }
        }

        /// <summary>
        /// The product a read position holds, by ID and else by UPC; a new product when the file
        /// lists none.
        /// </summary>
        private ProductObj PositionProduct(string id, string upc)
        {
            // A match on ID comes first, then a match on UPC. An empty id or upc never matches, so
            // a blank field can't pick up a product that has a blank ID.
            ProductObj product = Products.FirstOrDefault(pr => id.Length > 0 && pr.ID == id) ?? Products.FirstOrDefault(pr => upc.Length > 0 && pr.UPC == upc);
            if (product == null)
            {
                // The new product takes the ID, or the UPC when the ID is empty, and joins the
                // document's products.
                product = new ProductObj(this) { ID = id.Length > 0 ? id : upc, UPC = upc };
                Products.Add(product);
            }
            return product;
        }

        private static string FittingTypeFromPSA(string code)
        {
            // Codes 1, 6, 7 and 8 have their own fitting types; any other code, and a missing
            // field, gives a shelf.
            switch (code)
            {
                case "1": return "Chest";
                case "6": return "Bar";
                case "7": return "Pegboard";
                case "8": return "Pegboard Multi";
                default: return "Shelf";
            }
        }

        /// <summary>
        /// Reads a PSA file into a new document: its products, and each planogram with its
        /// segments as bays, its fixtures as fittings and its positions.
        /// </summary>
        public static DocumentObj ReadPSAFile(AppObj app, string file)
        {
            // The document is named after the file name without its extension.
            DocumentObj doc = new DocumentObj(app, Path.GetFileNameWithoutExtension(file));
            // The five headings ProductObj.PSAData fills, under the names WritePSA maps back to their fields.
            foreach (string heading in new[] { "psa-Category", "psa-Sub-Category", "psa-Manufacturer", "psa-Supplier", "psa-Brand" }) { doc.ClassificationHeadings.Add(heading); }
            // Sizes are stored as 10000 units per centimetre, or 25400 per inch when the app is
            // not decimal. A Project record can switch this for the records that follow it.
            double multiplier = app.IsDecimal ? 10000d : 25400d;
            PlanogramObj planogram = null;
            FittingObj fitting = null;
            bool wasSuppressed = app.suppress;
            // The flag is set for the whole read and restored in the finally block, even when
            // reading throws.
            app.suppress = true;
            try
            {
                foreach (string line in File.ReadLines(file))
                {
                    // Removes a stray carriage return so that it doesn't end up in the last field.
                    List<string> f = PSAFields(line.TrimEnd('\r'));
                    if (f.Count == 0) { continue; }
                    // Reads the field with the invariant culture, so "2.5" means the same in any
                    // locale, and scales it to units. A missing or unparsable field gives 0. In
                    // inches, "2.54" gives 64516.
                    long Dim(int i) => f.Count > i && double.TryParse(f[i], NumberStyles.Any, CultureInfo.InvariantCulture, out double v) ? Convert.ToInt64(v * multiplier) : 0;
                    int Int(int i) => f.Count > i && int.TryParse(f[i], NumberStyles.Any, CultureInfo.InvariantCulture, out int v) ? v : 0;
                    // Record types that are not listed here are ignored.
                    switch (f[0].Trim())
                    {
                        case "Project":
                            // Only "0" or "1" changes the units; records read before the Project
                            // record use the app's setting.
                            if (f.Count > 4 && (f[4] == "0" || f[4] == "1")) { multiplier = f[4] == "1" ? 10000d : 25400d; }
                            break;
                        case "Product":
                            {
                                ProductObj product = new ProductObj(doc);
                                product.PSAData(f, multiplier);
                                product.CalculateHasDimensions();
                                doc.Products.Add(product);
                                break;
                            }
                        case "Planogram":
                            // Clearing the fixture means Position records between this Planogram
                            // record and its first Fixture are dropped, rather than attached to
                            // the previous planogram.
                            planogram = new PlanogramObj(doc);
                            if (f.Count > 1 && f[1].Length > 0) { planogram.Name = f[1]; }
                            if (f.Count > 7) { planogram.Category = f[7]; }
                            if (f.Count > 8) { planogram.Status = f[8]; }
                            doc.Planograms.Add(planogram);
                            fitting = null;
                            break;
                        case "Segment":
                            // Segment and Fixture records that come before any Planogram record
                            // are ignored.
                            if (planogram != null)
                            {
                                BayObj bay = new BayObj(planogram);
                                bay.Set_x(Dim(3));
                                // Width and height are raised to at least 1000 units. The base
                                // height is capped at the bay height.
                                bay.Set_width(Math.Max(1000, Dim(4)));
                                bay.Set_height(Math.Max(1000, Dim(6)));
                                bay.Set_depth(Dim(8));
                                if (f.Count > 9) { bay.BaseHeight = Math.Min(bay.Height, Dim(9)); }
                                // The notch offset and separation are only set when the separation
                                // is positive.
                                if (f.Count > 11 && Dim(11) > 0) { bay.NotchOffset = Dim(10); bay.NotchSeparation = Dim(11); }
                                planogram.Bays.Add(bay);
                            }
                            break;
                        case "Fixture":
                            if (planogram != null)
                            {
                                fitting = new FittingObj(planogram);
                                string type = FittingTypeFromPSA(f.Count > 1 ? f[1] : "0");
                                fitting.Set_x(Dim(4));
                                fitting.Set_width(Math.Max(1000, Dim(5)));
                                fitting.Set_y(Dim(6));
                                // A chest uses field 7 as its floor height, and its height is
                                // field 20 plus field 7.
                                if (type == "Chest") { fitting.floorHeight = Dim(7); fitting.Set_height(Math.Max(1000, Dim(20) + Dim(7))); }
                                else { fitting.Set_height(Math.Max(1000, Dim(7))); }
                                fitting.Set_depth(Math.Max(1000, Dim(9)));
                                // The angle is multiplied by 100 and negated, so 15 becomes an
                                // AngleDown of -1500.
                                if (f.Count > 10 && double.TryParse(f[10], NumberStyles.Any, CultureInfo.InvariantCulture, out double angle)) { fitting.AngleDown = -Convert.ToInt32(angle * 100); }
                                // Field 13 holds red in its lowest byte, then green, then blue, so
                                // 255 gives "#FFFF0000".
                                if (f.Count > 13 && int.TryParse(f[13], out int bgr)) { fitting.Colour = string.Format("#FF{0:X2}{1:X2}{2:X2}", bgr & 255, (bgr >> 8) & 255, (bgr >> 16) & 255); }
                                // Field 23 is the maximum merchandising depth, except on a shelf,
                                // where it becomes the maximum height and the depth is set to 0.
                                fitting.maxMerchDepth = Dim(23);
                                if (type == "Shelf") { fitting.maxMerchHeight = Dim(23); fitting.maxMerchDepth = 0; }
                                if (type.StartsWith("Pegboard"))
                                {
                                    // Pegboard Multi doubles the vertical hole separation and also
                                    // reads a second horizontal separation and offset from fields
                                    // 40 and 41.
                                    fitting.xHoleSeparation = Dim(15); fitting.yHoleSeparation = Dim(16) * (type == "Pegboard Multi" ? 2 : 1);
                                    fitting.xHoleOffset = Dim(17); fitting.yHoleOffset = Dim(18);
                                    if (type == "Pegboard Multi") { fitting.x2HoleSeparation = Dim(40); fitting.x2HoleOffset = Dim(41); }
                                }
                                // A chest uses field 19 for both side walls and field 21 for the
                                // front and back walls.
                                if (type == "Chest") { fitting.leftWall = Dim(19); fitting.rightWall = Dim(19); fitting.frontWall = Dim(21); fitting.backWall = Dim(21); }
                                // Field 53 chooses the flow: 1 is Manual and 4 is Spread Even. Any
                                // other value gives a direction, which is right to left only when
                                // field 56 is "1".
                                switch (Int(53))
                                {
                                    case 1: fitting.flow = "Manual"; break;
                                    case 4: fitting.flow = "Spread Even"; break;
                                    default: fitting.flow = f.Count > 56 && f[56] == "1" ? "Right to Left" : "Left to Right"; break;
                                }
                                // The type is set once the sizes are in, so a pegboard draws its holes at its size.
                                fitting.FittingType = type;
                                // The fitting is added as the current fitting, so the Position
                                // records that follow land on it.
                                planogram.Fittings.Add(fitting);
                            }
                            break;
                        case "Position":
                            // Position records that come before any Fixture in the current
                            // planogram are ignored.
                            if (fitting != null)
                            {
                                // Field 1 is the UPC and field 2 is the product ID.
                                string upc = f.Count > 1 ? f[1] : string.Empty;
                                string id = f.Count > 2 ? f[2] : string.Empty;
                                ProductObj product = doc.PositionProduct(id, upc);
                                PositionObj position = new PositionObj(fitting, product);
                                position.Set_x(Dim(4));
                                position.Set_width(Dim(5));
                                position.Set_y(Dim(6));
                                position.Set_height(Dim(7));
                                position.Set_z(Dim(8));
                                position.Set_depth(Dim(9));
                                // Field 13 gives the merchandising style: 1 is Tray, 2 is Case, 4
                                // is Other, and anything else is Unit.
                                string style = Int(13) == 1 ? "Tray" : Int(13) == 2 ? "Case" : Int(13) == 4 ? "Other" : "Unit";
                                position.SetMerchStyle(style, false, "MerchStyle");
                                position.Orientation = position.OreintationFromPSA(Int(29));
                                // Facing counts in fields 14 to 16 are raised to at least 1.
                                position.SetFacingsFromPSA(Math.Max(1, Int(14)), Math.Max(1, Int(15)), Math.Max(1, Int(16)),
                                    Int(17), position.OreintationFromPSA(Int(20)), f.Count > 19 && f[19] == "1",
                                    Int(21), position.OreintationFromPSA(Int(24)), Int(61));
                                fitting.Positions.Add(position);
                                // The position is linked from both sides: it goes into the
                                // fitting's list and the product's list.
                                product.Positions.Add(position);
                            }
                            break;
                    }
                }
                // This runs after the whole file is read, so a planogram only gets a made-up bay
                // when no Segment record followed it anywhere in the file.
                foreach (PlanogramObj pln in doc.Planograms) { FinishReadPlanogram(pln); }
            }
            finally
            {
                app.suppress = wasSuppressed;
            }
            return doc;
        }
    }
}
