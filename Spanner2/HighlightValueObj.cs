/*
 * Holds the highlight state of one planogram product or position: its current colour, a frozen
 * brush, a label colour and caches of grayscale, tinted, rotated and side-brush images built from
 * that colour. ApplyHighlight reads the document's highlight settings and decides whether the
 * colour is worked out on the product and pushed to every position, or worked out on each position
 * on its own. Each Apply method sets Colour, which throws away the tinted caches, and then redraws
 * the position's front-on drawings and face brushes. Gray source images are shared: positions read
 * and fill their product's highlight caches, so a product image is grayscaled once for all its
 * positions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Spanner2
{
    public class HighlightValueObj
    {
        private string labelColour;
        /// <summary>
        /// An explicitly set value wins; until one is set, the label colour is derived from the
        /// wrapped object's own colour string, falling back to Black. Setting Colour also sets
        /// this, so after the first highlight the derived path is no longer used.
        /// </summary>
        public string LabelColour
        {
            get
            {
                if (labelColour == null)
                {
                    if (objectOf is ProductObj)
                        return ((ProductObj)objectOf).Colour.LabelColour();
                    if (objectOf is PositionObj)
                        return ((PositionObj)objectOf).Product.Colour.LabelColour();
                    if (objectOf is FittingObj)
                        return ((FittingObj)objectOf).Colour.LabelColour();
                    return "Black";
                }
                else
                    return labelColour;
            }

            set
            {
                labelColour = value;
            }
        }
        private string colourString;

        /// <summary>
        /// While no highlight colour has been set, or the document highlight type is "None", the
        /// getter returns the product's own colour string (a position uses its product's), or "Red"
        /// for anything else.
        /// </summary>
        public string ColourString
        {
            get
            {
                if (colourString == null || DocumentHighlight.Type == "None")
                {
                    if (objectOf is ProductObj)
                        return ((ProductObj)objectOf).Colour;
                    if (objectOf is PositionObj)
                        return ((PositionObj)objectOf).Product.Colour;
                    return "Red";
                }
                else
                    return colourString;
            }
            // Parsing goes through ColorConverter, so named colours and hex strings are both
            // accepted; a value that fails to parse gives a fixed gray rather than an exception.
            set
            {
                try
                {
                    Colour = (Color)System.Windows.Media.ColorConverter.ConvertFromString(value);
                }
                catch
                {
                    Colour = new Color() { A = 255, R = 112, G = 128, B = 144 };
                }
            }
        }
        private Color colour;

        public Color Colour
        {
            get { return colour; }
            // Every colour change rebuilds the brush and empties the tinted image and side-brush
            // caches, because those were made with the old colour. colourString becomes the
            // colour's hex text, which is what UpdateFrontOnDrawings copies to the drawings.
            set
            {
                colour = value;
                colourString = colour.ToString();
                solidColourBrush = new SolidColorBrush(colour);
                // Freezing makes the brush unmodifiable, so it can be shared by every drawing that
                // uses it.
                solidColourBrush.Freeze();
                colouredGrayImages.Clear();
                sideBrushes.Clear();
                LabelColour = value.LabelColour();
            }
        }

        /// <summary>
        /// Works only for a wrapped product or position; any other wrapped type makes the cast
        /// throw.
        /// </summary>
        public ProductObj Product
        {
            get
            {
                if (objectOf is ProductObj)
                    return objectOf as ProductObj;
                return ((PositionObj)objectOf).Product;
            }
        }
        /// <summary>
        /// Null for anything other than a product or position, which makes DocumentHighlight null
        /// as well.
        /// </summary>
        private DocumentObj Doc
        {
            get
            {
                if (objectOf is PositionObj)
                    return ((PositionObj)objectOf).Product.Doc;
                if (objectOf is ProductObj)
                    return ((ProductObj)objectOf).Doc;
                return null;
            }
        }
        public HighlightSettingsObj DocumentHighlight
        {
            get
            {
                if (Doc == null)
                    return null;
                return Doc.Highlight;
            }
        }
        public SolidColorBrush solidColourBrush;
        /// <summary>
        /// Downscaled copies of "mock" images, kept so that their grayscale versions are built from
        /// the smaller image.
        /// </summary>
        public Dictionary<string, BitmapSource> smallImages;
        public Dictionary<string, GrayImageObj> grayImages;
        /// <summary>
        /// Tinted images keyed by image key, or image key plus orientation digit; valid only for
        /// the current colour.
        /// </summary>
        public Dictionary<string, BitmapSource> colouredGrayImages;
        /// <summary>
        /// Side brushes keyed by merchandising style plus side index, made with the current colour.
        /// </summary>
        public Dictionary<string, ImageBrush> sideBrushes;
        /// <summary>
        /// Expected to be a ProductObj or a PositionObj; LabelColour also handles a FittingObj.
        /// </summary>
        private object objectOf;
        /// <summary>
        /// Reads DocumentHighlight.Type, so the wrapped object must already reach its document.
        /// When a highlight is active, the new object is coloured immediately.
        /// </summary>
        public HighlightValueObj(object obj)
        {
            objectOf = obj;
            smallImages = new Dictionary<string, BitmapSource>();
            grayImages = new Dictionary<string, GrayImageObj>();
            colouredGrayImages = new Dictionary<string, BitmapSource>();
            sideBrushes = new Dictionary<string, ImageBrush>();
            if (DocumentHighlight.Type != "None")
                ApplyHighlight();
        }

        /// <summary>
        /// Keys are copied to a list first because removing entries while enumerating the
        /// dictionary would throw. All tinted images are cleared since any of them may have been
        /// made from a removed mock image.
        /// </summary>
        public void RemoveMocks()
        {
            smallImages
                .Where(si => si.Key.StartsWith("mock"))
                .Select(si => si.Key).ToList().ForEach(mk => { smallImages.Remove(mk); });
            grayImages
                .Where(gi => gi.Key.StartsWith("mock"))
                .Select(gi => gi.Key).ToList().ForEach(mk => { grayImages.Remove(mk); });
            colouredGrayImages.Clear();
        }

        /// <summary>
        /// Product-group types are worked out once on the product, which then pushes its colour to
        /// all its positions. For other types a product hands the work to its positions: all of
        /// them, or with "Planogram" scope only those on the document's selected planogram. A
        /// position under a product-group type defers to its product, so its siblings are
        /// recoloured too.
        /// </summary>
        public void ApplyHighlight()
        {
            if (objectOf is ProductObj && DocumentHighlight.TypeGroup == "Product")
                ApplyHighlightType();
            else
            {
                if (objectOf is ProductObj && DocumentHighlight.Scope != "Planogram")
                {
                    foreach (PositionObj po in Product.Positions)
                        po.highlight.ApplyHighlightType();
                }
                else
                {
                    if (objectOf is ProductObj && DocumentHighlight.Scope == "Planogram")
                    {
                        foreach (PositionObj po in Product.Positions.Where(po => po.Planogram == po.Planogram.Doc.SelectedPlanogram))
                            po.highlight.ApplyHighlightType();
                    }
                    else
                    {
                        if (objectOf is PositionObj && DocumentHighlight.TypeGroup == "Product")
                            Product.highlight.ApplyHighlightType();
                        else
                        {
                            if (objectOf is PositionObj)
                                ApplyHighlightType();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Types with no case, including "None", do nothing and leave the current colour and
        /// drawings as they are.
        /// </summary>
        public void ApplyHighlightType()
        {
            switch (DocumentHighlight.Type)
            {
                case "Calculated Measure":
                    {
                        ApplyCalculatedMeasureHighlight();

                    }
                    break;
                case "Classification":
                    {
                        ApplyClassificationHighlight();

                    }
                    break;
                case "ProductFilter":
                    {
                        ApplyProductFilterHighlight();
                    }
                    break;
                case "Sales":
                    {
                        ApplySalesHighlight();
                    }
                    break;
                case "Merchandising Style":
                    {
                        ApplyMerchandisingStyleHighlight();
                    }
                    break;
                case "Days Cover":
                    {
                        ApplyDaysCoverHighlight();
                    }
                    break;
                case "Inventory Model":
                    {
                        ApplyInventoryModelHighlight();
                    }
                    break;
                case "Clashes":
                    {
                        ApplyClashesHighlight();
                    }
                    break;
                case "NumericProperty":
                    {
                        ApplyNumericPropertHighlight();
                    }
                    break;
                case "Substitution":
                    {
                        Colour = SubstitutionHighlight.ColourOf(DocumentHighlight, Product);
                        ApplyProductHighlight();
                    }
                    break;
                case "Demand Segment":
                    {
                        Colour = DemandSegmentHighlight.ColourOf(DocumentHighlight, Product);
                        ApplyProductHighlight();
                    }
                    break;
            }
        }
        /// <summary>
        /// The measure's index selects the value from the object's Calculations list; a list that
        /// is too short leaves the value null and nothing is recoloured.
        /// </summary>
        public void ApplyCalculatedMeasureHighlight()
        {
            if (DocumentHighlight.Tag is CalculatedMeasureObj)
            {
                Object calcValue = null;
                CalculatedMeasureObj calcMeasure = (CalculatedMeasureObj)DocumentHighlight.Tag;
                if (objectOf is PositionObj)
                {
                    PositionObj po = objectOf as PositionObj;
                    if (po.Calculations.Count > calcMeasure.index)
                        calcValue = po.Calculations[calcMeasure.index];
                }
                else
                {
                    ProductObj p = objectOf as ProductObj;
                    if (p.Calculations.Count > calcMeasure.index)
                        calcValue = p.Calculations[calcMeasure.index];
                }
                if(calcValue != null)
                {
                    // A double from a "...Double" measure is placed on the value colour scale. A
                    // string from a "...String" measure is looked up in CalcColours, with Silver
                    // for unlisted values. Any other pairing leaves the colour and drawings
                    // untouched.
                    if(calcValue is double && calcMeasure.Type.EndsWith("Double"))
                    {
                        Colour = DocumentHighlight.ValueColour((double)calcValue);
                        ApplyPositionOrProductHighlight();
                    }
                    else
                    {
                        if(calcValue is string && calcMeasure.Type.EndsWith("String"))
                        {
                            if (DocumentHighlight.CalcColours.ContainsKey((string)calcValue))
                                Colour = DocumentHighlight.CalcColours[(string)calcValue];
                            else
                                Colour = Colors.Silver;
                            ApplyPositionOrProductHighlight();
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Only positions are coloured here; a wrapped product is left as it is.
        /// </summary>
        public void ApplyNumericPropertHighlight()
        {
            PositionObj po = objectOf as PositionObj;
            if (po != null && DocumentHighlight.Property != null)
            {
                object value = null;
                // classificationIndex picks the object the property is read from: 0 the position,
                // 1 its product, 2 its fitting, 3 the fitting's bay (skipped when there is none),
                // 4 its planogram.
                switch(DocumentHighlight.classificationIndex)
                {
                    case 0:
                        {
                            value = DocumentHighlight.Property.GetValue(po);
                        }
                        break;
                    case 1:
                        {
                            value = DocumentHighlight.Property.GetValue(po.Product);
                        }
                        break;
                    case 2:
                        {
                            value = DocumentHighlight.Property.GetValue(po.Fitting);
                        }
                        break;
                    case 3:
                        {
                            if(po.Fitting.Bay() != null)
                                value = DocumentHighlight.Property.GetValue(po.Fitting.Bay());
                        }
                        break;
                    case 4:
                        {
                            value = DocumentHighlight.Property.GetValue(po.Planogram);
                        }
                        break;
                }
                if (value != null)
                {
                    // Int32 and Double are taken as they are, and long goes through the
                    // application's measurement conversion. Any other type stays NaN and ends up
                    // Silver, as do infinities. For example, an Int32 of 12 becomes 12.0 and is
                    // passed to ValueColour.
                    double d = Double.NaN;
                    if (value is Int32)
                        d = Convert.ToDouble((Int32)value);
                    else
                    {
                        if (value is Double)
                            d = (double)value;
                        else
                        {
                            if (value is long)
                                d = Doc.App.SpannerMeasurementToDouble((long)value);
                        }
                    }
                    if (Double.IsFinite(d))
                        Colour = DocumentHighlight.ValueColour(d);
                    else
                        Colour = Colors.Silver;
                }
                else
                    Colour = Colors.Silver;
                ApplyPositionHighlight();
            }
        }
        public void ApplyDaysCoverHighlight()
        {
            if (objectOf is PositionObj)
            {
                double daysCover = ((PositionObj)objectOf).DaysCover;
                if (Double.IsNaN(daysCover) || !Double.IsFinite(daysCover))
                    Colour = Colors.Silver;
                else
                    Colour = DocumentHighlight.ValueColour(daysCover);
                ApplyPositionHighlight();
            }
        }
        /// <summary>
        /// The clash index is turned into text to match the CalcColours keys. When the key is
        /// missing, the document highlight is rebuilt and this method itself sets no colour before
        /// redrawing.
        /// </summary>
        public void ApplyClashesHighlight()
        {
            if (objectOf is PositionObj)
            {
                string clash = ((PositionObj)objectOf).clashIndex.ToString();
                if (DocumentHighlight.CalcColours.ContainsKey(clash))
                    Colour = DocumentHighlight.CalcColours[clash];
                else
                    DocumentHighlight.ApplyHighlight(Doc);
                ApplyPositionHighlight();
            }
        }
        /// <summary>
        /// Follows the same pattern as clashes, keyed by the inventory model index as text.
        /// </summary>
        public void ApplyInventoryModelHighlight()
        {
            if (objectOf is PositionObj)
            {
                string inventoryModel = ((PositionObj)objectOf).InventoryModelIndex.ToString();
                if (DocumentHighlight.CalcColours.ContainsKey(inventoryModel))
                    Colour = DocumentHighlight.CalcColours[inventoryModel];
                else
                    DocumentHighlight.ApplyHighlight(Doc);
                ApplyPositionHighlight();
            }
        }
        /// <summary>
        /// Only a position gets a colour here. ApplyPositionHighlight does nothing for a product.
        /// </summary>
        public void ApplyMerchandisingStyleHighlight()
        {
            if (objectOf is PositionObj)
                Colour = DocumentHighlight.CalcColours[((PositionObj)objectOf).MerchStyle];
            ApplyPositionHighlight();
        }

        /// <summary>
        /// SalesIndex selects which entry of the product's Sales is placed on the value scale. The
        /// result is then pushed to every position.
        /// </summary>
        public void ApplySalesHighlight()
        {
            Colour = DocumentHighlight.ValueColour(Product.Sales[DocumentHighlight.SalesIndex]);
            ApplyProductHighlight();
        }

        /// <summary>
        /// A product passes when there are no filters. Otherwise it must pass every filter. A
        /// filter with no selections passes anything. An InOut filter needs the product's
        /// classification to be among the selections, and any other filter needs it not to be. For
        /// example, with one InOut filter selecting "Chilled", a product classified "Ambient" goes
        /// to "Out".
        /// </summary>
        public void ApplyProductFilterHighlight()
        {
            bool contained = Doc.ProductFilter.Count == 0;
            if (!contained)
                contained = Doc.ProductFilter.All(fltr => fltr.Selections.Count == 0 ||
                    (fltr.InOut ? fltr.Selections.Contains(Product.Classifications[fltr.ClassificationIndex]) :
                        !fltr.Selections.Contains(Product.Classifications[fltr.ClassificationIndex])));
            if (contained)
            {
                // "In" and "Out" entries in CalcColours override the default green and red.
                if (DocumentHighlight.CalcColours.ContainsKey("In"))
                    Colour = DocumentHighlight.CalcColours["In"];
                else
                    Colour = Colors.Green;
            }
            else
            {
                if (DocumentHighlight.CalcColours.ContainsKey("Out"))
                    Colour = DocumentHighlight.CalcColours["Out"];
                else
                    Colour = Colors.Red;
            }
            ApplyProductHighlight();
        }

        /// <summary>
        /// Casts to ProductObj, so this runs only for product-level highlights; the product's value
        /// for the chosen classification selects the colour, with Silver for unlisted values.
        /// </summary>
        public void ApplyClassificationHighlight()
        {
            if (DocumentHighlight.CalcColours.ContainsKey(((ProductObj)objectOf).Classifications[DocumentHighlight.classificationIndex]))
                Colour = DocumentHighlight.CalcColours[((ProductObj)objectOf).Classifications[DocumentHighlight.classificationIndex]];
            else
                Colour = Colors.Silver;
            ApplyProductHighlight();
        }
        /// <summary>
        /// A product resets each of its positions to the product colour, drops its own tinted
        /// images and side brushes, and blanks the legend title.
        /// </summary>
        public void ClearHighlight()
        {
            if (objectOf is PositionObj)
                ((PositionObj)objectOf).highlight.ClearPositionHighlight();
            else
            {
                if (objectOf is ProductObj)
                {
                    foreach (PositionObj po in ((ProductObj)objectOf).Positions)
                        po.highlight.ClearPositionHighlight();
                    colourString = string.Empty;
                    colouredGrayImages.Clear();
                    sideBrushes.Clear();
                    DocumentHighlight.LegendTitle = string.Empty;
                }
            }
        }
        public void ApplyPositionOrProductHighlight()
        {
            if (objectOf is PositionObj)
                ApplyPositionHighlight();
            else
                ApplyProductHighlight();
        }
        /// <summary>
        /// UpdateFrontOnDrawings runs before UpdateFaceBrushes, so the drawings already carry the
        /// new colour string when the face brushes are rebuilt.
        /// </summary>
        public void ApplyPositionHighlight()
        {
            PositionObj po = objectOf as PositionObj;
            if (po != null)
            {
                UpdateFrontOnDrawings();
                po.UpdateFaceBrushes();
            }
        }
        /// <summary>
        /// Each position's Colour setter clears that position's own caches before it is redrawn.
        /// This product's tinted images are also dropped.
        /// </summary>
        public void ApplyProductHighlight()
        {
            if(objectOf is ProductObj)
            {
                colouredGrayImages.Clear();
                foreach(PositionObj po in ((ProductObj)objectOf).Positions)
                {
                    po.highlight.Colour = colour;
                    po.highlight.ApplyPositionHighlight();
                }
            }
        }
        /// <summary>
        /// Going through ColourString parses the product's colour string, so an unparseable one
        /// ends up as the fixed gray fallback.
        /// </summary>
        public void ClearPositionHighlight()
        {
            PositionObj po = objectOf as PositionObj;
            if (po != null)
            {
                ColourString = po.Product.Colour;
                colouredGrayImages.Clear();
                UpdateFrontOnDrawings();
                po.UpdateFaceBrushes();
            }
        }

        /// <summary>
        /// Casts to PositionObj, so it must be called only on a position's highlight. Drawings with
        /// facingType -1 also get a LabelColour change notification, and every drawing rebuilds its
        /// image.
        /// </summary>
        public void UpdateFrontOnDrawings()
        {
            if (((PositionObj)objectOf).frontOnDrawings != null)
            {
                foreach (FrontOnDrawingObj drw in ((PositionObj)objectOf).frontOnDrawings)
                {
                    if (drw.Colour != ((PositionObj)objectOf).highlight.colourString)
                        drw.Colour = ((PositionObj)objectOf).highlight.colourString;
                    if (drw.facingType == -1)
                        drw.CallPropertyChanged("LabelColour");
                    drw.UpdatePositionImage(true);
                }
            }
        }
        /// <summary>
        /// Cache keys append the orientation digit, so "front" at orientation 2 is stored as
        /// "front2". Orientations 1 to 3 rotate the tinted image by 90, 180 and 270 degrees and are
        /// cached. Any other value returns the unrotated image, which the one-argument overload
        /// caches under the plain key.
        /// </summary>
        public BitmapSource ColouredGrayImage(string imageKey, int orientationIndex)
        {
            if (colouredGrayImages.ContainsKey(imageKey + orientationIndex.ToString()))
                return colouredGrayImages[imageKey + orientationIndex.ToString()];
            BitmapSource bs = ColouredGrayImage(imageKey);
            switch (orientationIndex)
            {
                case 1:
                    bs = ImageManipulation.Rotate90(bs);
                    break;
                case 2:
                    bs = ImageManipulation.Rotate180(bs);
                    break;
                case 3:
                    bs = ImageManipulation.Rotate270(bs);
                    break;
            }
            if (orientationIndex > 0 && orientationIndex < 4)
                colouredGrayImages.Add(imageKey + orientationIndex.ToString(), bs);
            return bs;
        }

        /// <summary>
        /// The gray image is tinted with the current colour and cached until Colour changes. When
        /// no gray image can be found, null is returned and nothing is cached.
        /// </summary>
        public BitmapSource ColouredGrayImage(string imageKey)
        {
            if (colouredGrayImages.ContainsKey(imageKey))
                return colouredGrayImages[imageKey];
            GrayImageObj gr = GrayImage(imageKey);
            if (gr == null)
                return null;
            BitmapSource bs = ImageManipulation.ColourGray(gr, colour);
            colouredGrayImages.Add(imageKey, bs);
            return bs;
        }

        /// <summary>
        /// With no highlight, a position uses its own side brushes keyed by the style's first
        /// letter plus the side index, so "Tray" side 2 is "T2". Otherwise brushes are cached under
        /// the full style plus index ("Tray2") and made in the current colour. A product uses its
        /// first position to make them and returns null when it has none.
        /// </summary>
        public ImageBrush SideBrush(string merchStyle, int sideIndex)
        {
            string brushKey = merchStyle + sideIndex.ToString();
            if (DocumentHighlight.Type == "None" && objectOf is PositionObj)
            {
                if (((PositionObj)objectOf).SideBrushes.ContainsKey(merchStyle.Substring(0, 1) + sideIndex.ToString()))
                    return ((PositionObj)objectOf).SideBrushes[merchStyle.Substring(0, 1) + sideIndex.ToString()];
                else
                    return ((PositionObj)objectOf).SideBrush(merchStyle, sideIndex);
            }
            else
            {
                if (sideBrushes.ContainsKey(brushKey))
                    return sideBrushes[brushKey];
                else
                {
                    if (objectOf is ProductObj)
                    {
                        ProductObj prod = objectOf as ProductObj;
                        if (prod.Positions.Count > 0)
                        {
                            ImageBrush ib =
                                prod.Positions.First().SideBrush(merchStyle, sideIndex, colour);

                            sideBrushes.Add(brushKey, ib);
                            return ib;
                        }
                        else
                            return null;
                    }
                    else
                    {
                        if (objectOf is PositionObj)
                        {
                            ImageBrush ib = (objectOf as PositionObj).SideBrush(merchStyle, sideIndex, colour);
                            sideBrushes.Add(brushKey, ib);
                            return ib;
                        }
                        return null;
                    }
                }
            }
        }
        /// <summary>
        /// The lookup order is this object's cache, then for a position its product's cache, and
        /// then a build from the product's images. A position writes what it builds into the
        /// product's highlight caches, so all positions of a product share one grayscale copy.
        /// </summary>
        public GrayImageObj GrayImage(string imageKey)
        {
            if (grayImages.ContainsKey(imageKey))
                return grayImages[imageKey];
            if (objectOf is PositionObj && ((PositionObj)objectOf).Product.highlight.grayImages.ContainsKey(imageKey))
                return ((PositionObj)objectOf).Product.highlight.grayImages[imageKey];
            else if (objectOf is ProductObj)
            {
                if (((ProductObj)objectOf).Images.ContainsKey(imageKey))
                {
                    grayImages.Add(imageKey, ImageManipulation.GrayScale(((ProductObj)objectOf).Images[imageKey]));
                    return grayImages[imageKey];
                }
                else
                {
                    // When only a "mock" image exists, it is first shrunk with HighlightSizeImage
                    // into smallImages and the small copy is grayscaled. Both entries are stored
                    // under the "mock" key, which RemoveMocks later deletes.
                    if (((ProductObj)objectOf).Images.ContainsKey("mock" + imageKey))
                    {
                        if (grayImages.ContainsKey("mock" + imageKey))
                            return grayImages["mock" + imageKey];
                        else
                        {
                            if (!smallImages.ContainsKey("mock" + imageKey))
                                smallImages.Add("mock" + imageKey,
                                    ImageManipulation.HighlightSizeImage(((ProductObj)objectOf).Images["mock" + imageKey]));
                            grayImages.Add("mock" + imageKey,
                                ImageManipulation.GrayScale(smallImages["mock" + imageKey]));
                            return grayImages["mock" + imageKey];
                        }
                    }
                    else
                        return null;
                }
            }
            else if (objectOf is PositionObj)
            {
                // Reaching this point means the product cache lacked imageKey, so the Add here
                // cannot collide with an existing entry.
                if (((PositionObj)objectOf).Product.Images.ContainsKey(imageKey))
                {
                    ((PositionObj)objectOf).Product.highlight.grayImages.Add(imageKey,
                         ImageManipulation.GrayScale(((PositionObj)objectOf).Product.Images[imageKey]));
                    return ((PositionObj)objectOf).Product.highlight.grayImages[imageKey];
                }
                else
                {
                    if (((PositionObj)objectOf).Product.Images.ContainsKey("mock" + imageKey))
                    {
                        if (grayImages.ContainsKey("mock" + imageKey))
                            return grayImages["mock" + imageKey];
                        else
                        {
                            if (((PositionObj)objectOf).Product.highlight.grayImages.ContainsKey("mock" + imageKey))
                                return ((PositionObj)objectOf).Product.highlight.grayImages["mock" + imageKey];
                            else
                            {
                                if (!((PositionObj)objectOf).Product.highlight.smallImages.ContainsKey("mock" + imageKey))
                                    ((PositionObj)objectOf).Product.highlight.smallImages.Add("mock" + imageKey,
                                        ImageManipulation.HighlightSizeImage(((PositionObj)objectOf).Product.Images["mock" + imageKey]));
                                ((PositionObj)objectOf).Product.highlight.grayImages.Add("mock" + imageKey,
                                    ImageManipulation.GrayScale(((PositionObj)objectOf).Product.highlight.smallImages["mock" + imageKey]));
                                return ((PositionObj)objectOf).Product.highlight.grayImages["mock" + imageKey];
                            }
                        }
                    }
                    else
                        return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Inserts or replaces the gray image for the key; the tinted versions already cached are
        /// left as they are.
        /// </summary>
        public void SetGrayImage(string imageKey, GrayImageObj grayImage)
        {
            if (grayImages.ContainsKey(imageKey))
                grayImages[imageKey] = grayImage;
            else
                grayImages.Add(imageKey, grayImage);
        }
    }
    /// <summary>
    /// Stores a grayscale image as per-pixel multipliers and alphas with its pixel height and
    /// width. It is produced by ImageManipulation.GrayScale and tinted by
    /// ImageManipulation.ColourGray.
    /// </summary>
    public class GrayImageObj
    {
        public double[] multipliers;
        public byte[] alphas;
        public int height;
        public int width;
    }
}
