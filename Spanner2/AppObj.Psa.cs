/*
 * Removes the selection marks of a planogram's selected objects from the 3-D view, and reads a
 * PLNX file into a new DocumentObj. ReadPLNXFile makes two passes over the XML: it first builds
 * every Product, then each Planogram with its bays, fixtures and the positions under each fixture.
 * It links each position to a product through the document. Sizes are scaled to thousandths of a
 * millimetre. The app's suppress flag is held on while planograms are built and restored
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Spanner2
{
    // The 3-D selection marks of a planogram. OpenDocument reads .psa/.psd and .plnx files
    // through DocumentObj.ReadAnyDocumentFile.
    public partial class AppObj
    {
        /// <summary>
        /// Takes the selection marks of all of a planogram's selected objects out of the 3-D view.
        /// </summary>
        public void Remove3DSelectors(PlanogramObj planogram)
        {
            // A null planogram is ignored rather than raising.
            if (planogram == null) { return; }
            // Loops over a copy, so any change the per-object overload makes to SelectedObjects
            // can't break the enumeration.
            foreach (PhysicalObj obj in planogram.SelectedObjects.ToList())
            {
                Remove3DSelectors(obj);
            }
        }
    }

    // PLNX files: XML with Product elements and Planogram elements holding Bay (or Segment),
    // Fixture and Position elements. Values are read from attributes or child elements of the
    // same name, whatever their case; sizes are in millimetres unless the root gives
    // Units="cm", Units="m" or Units="in" (or those words spelled out).
    public partial class DocumentObj
    {
        /// <summary>
        /// Tries each name in order and returns the first match, looking at the attributes before
        /// the child elements. A child element that has elements of its own is skipped. Gives an
        /// empty string when no name matches.
        /// </summary>
        private static string XValue(XElement e, params string[] names)
        {
            foreach (string name in names)
            {
                XAttribute a = e.Attributes().FirstOrDefault(at => string.Equals(at.Name.LocalName, name, StringComparison.OrdinalIgnoreCase));
                if (a != null) { return a.Value; }
                XElement c = e.Elements().FirstOrDefault(el => string.Equals(el.Name.LocalName, name, StringComparison.OrdinalIgnoreCase));
                if (c != null && !c.HasElements) { return c.Value; }
            }
            return string.Empty;
        }
        private static IEnumerable<XElement> XChildren(XElement e, params string[] names)
        {
            // Uses Descendants, so matching elements are found at any depth, not only as direct
            // children.
            return e.Descendants().Where(d => names.Any(n => string.Equals(d.Name.LocalName, n, StringComparison.OrdinalIgnoreCase)));
        }

        public static DocumentObj ReadPLNXFile(AppObj app, string file)
        {
            // Load throws on a missing or malformed file; nothing here catches it.
            XDocument xml = XDocument.Load(file);
            XElement root = xml.Root;
            DocumentObj doc = new DocumentObj(app, Path.GetFileNameWithoutExtension(file));
            string units = XValue(root, "Units", "Unit", "Measure").ToLowerInvariant();
            // Turns one file unit into thousandths of a millimetre. "mm", "millimetre" or no Units
            // all give 1000. For example, Units="cm" with Width="2.5" gives 2.5 × 10000 = 25000.
            double multiplier = units.StartsWith("in") ? 25400d : units.StartsWith("c") ? 10000d : units == "m" || units.StartsWith("met") ? 1000000d : 1000d;
            // Gives 0 when the value is missing or doesn't parse. Convert.ToInt64 rounds to the
            // nearest whole unit.
            long Dim(XElement e, params string[] names) => double.TryParse(XValue(e, names), NumberStyles.Any, CultureInfo.InvariantCulture, out double v) ? Convert.ToInt64(v * multiplier) : 0;
            int Int(XElement e, params string[] names) => int.TryParse(XValue(e, names), NumberStyles.Any, CultureInfo.InvariantCulture, out int v) ? v : 0;

            foreach (XElement p in XChildren(root, "Product"))
            {
                ProductObj product = new ProductObj(doc)
                {
                    ID = XValue(p, "ID", "Id", "Code"),
                    UPC = XValue(p, "UPC", "GTIN", "EAN", "Barcode"),
                    Name = XValue(p, "Name", "Description")
                };
                product.Width = Dim(p, "Width");
                product.Height = Dim(p, "Height");
                product.Depth = Dim(p, "Depth");
                product.CalculateHasDimensions();
                doc.Products.Add(product);
            }
            bool wasSuppressed = app.suppress;
            // Holds off re-merchandising while many objects are added. The finally block puts back
            // the earlier value, even when reading throws.
            app.suppress = true;
            try
            {
                foreach (XElement pl in XChildren(root, "Planogram"))
                {
                    PlanogramObj planogram = new PlanogramObj(doc);
                    string name = XValue(pl, "Name");
                    // Without a name in the file, the planogram keeps the name its constructor
                    // gave it.
                    if (name.Length > 0) { planogram.Name = name; }
                    doc.Planograms.Add(planogram);
                    foreach (XElement b in XChildren(pl, "Bay", "Segment"))
                    {
                        BayObj bay = new BayObj(planogram);
                        bay.Set_x(Dim(b, "X"));
                        // Width and height are raised to at least 1000 (1 mm); depth may stay 0.
                        bay.Set_width(Math.Max(1000, Dim(b, "Width")));
                        bay.Set_height(Math.Max(1000, Dim(b, "Height")));
                        bay.Set_depth(Dim(b, "Depth"));
                        planogram.Bays.Add(bay);
                    }
                    foreach (XElement fx in XChildren(pl, "Fixture", "Fitting", "Shelf"))
                    {
                        FittingObj fitting = new FittingObj(planogram);
                        string type = XValue(fx, "Type", "FixtureType");
                        fitting.Set_x(Dim(fx, "X"));
                        fitting.Set_y(Dim(fx, "Y"));
                        fitting.Set_width(Math.Max(1000, Dim(fx, "Width")));
                        fitting.Set_height(Math.Max(1000, Dim(fx, "Height")));
                        fitting.Set_depth(Math.Max(1000, Dim(fx, "Depth")));
                        // A Shelf element, or one with no type, becomes a Shelf. Other types are
                        // matched to the list whatever their case and take the list's spelling, so
                        // "bar" becomes "Bar". Unknown types fall back to Shelf.
                        fitting.FittingType = type.Length == 0 || fx.Name.LocalName.Equals("Shelf", StringComparison.OrdinalIgnoreCase) ? "Shelf"
                            : new[] { "Shelf", "Bar", "Pegboard", "Pegboard Multi", "Chest", "Pallet", "Table", "Curved Shelf" }.FirstOrDefault(t => string.Equals(t, type, StringComparison.OrdinalIgnoreCase)) ?? "Shelf";
                        planogram.Fittings.Add(fitting);
                        foreach (XElement ps in XChildren(fx, "Position"))
                        {
                            string id = XValue(ps, "ProductID", "ProductId", "ID", "Code");
                            string upc = XValue(ps, "UPC", "GTIN", "EAN", "Barcode");
                            ProductObj product = doc.PositionProduct(id, upc);
                            PositionObj position = new PositionObj(fitting, product);
                            position.Set_x(Dim(ps, "X"));
                            position.Set_y(Dim(ps, "Y"));
                            position.Set_z(Dim(ps, "Z"));
                            position.Set_width(Dim(ps, "Width"));
                            position.Set_height(Dim(ps, "Height"));
                            position.Set_depth(Dim(ps, "Depth"));
                            // Each facing count is at least 1, even when it is missing or 0 in the
                            // file.
                            position.SetFacingsFromPSA(Math.Max(1, Int(ps, "HFacings", "Wide", "FacingsWide")), Math.Max(1, Int(ps, "VFacings", "High", "FacingsHigh")),
                                Math.Max(1, Int(ps, "DFacings", "Deep", "FacingsDeep")), 0, 20, false, 0, 12, 0);
                            fitting.Positions.Add(position);
                            // The position goes into both the fitting's list and the product's
                            // list, so each side can reach the other.
                            product.Positions.Add(position);
                        }
                    }
                    // Runs once per planogram after its bays and fittings are added, still inside
                    // the suppressed block.
                    FinishReadPlanogram(planogram);
                }
            }
            finally
            {
                app.suppress = wasSuppressed;
            }
            return doc;
        }
    }
}
