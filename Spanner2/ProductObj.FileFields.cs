/*
 * Manages a product's bitmaps and the caches built from them. It also loads legacy field
 * name/value pairs, builds comma-separated PSA export records from measure values, and draws
 * barcodes. Images hold bitmaps under a key made of the merchandising style and side. LoadImage
 * stores a bitmap under that key, removes every rotation whose key starts with it, and tells each
 * position. MakeGrayScale builds the highlight's small and gray images from the same Images entry,
 * and ClearImages empties all of these caches at once. Both PSA record builders read their numbers
 * through PSAMeasureDouble, so they share one rule for finding a measure.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Spanner2
{
    public partial class ProductObj : INotifyPropertyChanged
    {
        /// <summary>
        /// Make the gray-scale highlight image for a merchandising style and side.
        /// </summary>
        /// <param name="merchStyleSide"></param>
        public void MakeGrayScale(string merchStyleSide)
        {
            // Any exception is written to a log rather than passed on, so a failed gray-scale
            // build leaves the caches as they were when it failed.
            try
            {
                // A null or empty key clears the gray images for every style and side, not just
                // one.
                if (string.IsNullOrEmpty(merchStyleSide))
                    highlight.grayImages.Clear();
                else
                {
                    if (Images.ContainsKey(merchStyleSide))
                    {
                        BitmapSource bitmapSource = Images[merchStyleSide];
                        if (bitmapSource != default)
                        {
                            // The small image is rebuilt from the current bitmap each time, so a
                            // newly loaded bitmap replaces any older small image under the same
                            // key.
                            if (highlight.smallImages.ContainsKey(merchStyleSide))
                                highlight.smallImages[merchStyleSide] = ImageManipulation.HighlightSizeImage(bitmapSource);
                            else
                                highlight.smallImages.Add(merchStyleSide, ImageManipulation.HighlightSizeImage(bitmapSource));
                            // The gray image comes from the small image, not the full bitmap, so
                            // this step must run after the small image has been stored.
                            highlight.SetGrayImage(merchStyleSide, ImageManipulation.GrayScale(highlight.smallImages[merchStyleSide]));
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // Logging sits in its own try with an empty catch, so a failed write, such as a
                // missing Spanner folder, cannot throw out of the handler.
                try
                {
                    var vrsn = new List<int> {
                        System.Reflection.Assembly.GetEntryAssembly().GetName().Version.Major,
                        System.Reflection.Assembly.GetEntryAssembly().GetName().Version.Minor,
                        System.Reflection.Assembly.GetEntryAssembly().GetName().Version.Build,
                        System.Reflection.Assembly.GetEntryAssembly().GetName().Version.Revision };
                    var ls = new List<string>() { string.Join(".", vrsn.Select(vn => vn.ToString())) };
                    if (string.IsNullOrEmpty(exc.Message) == false)
                        ls.Add(exc.Message);
                    if (string.IsNullOrEmpty(exc.StackTrace) == false)
                        ls.Add(exc.StackTrace);
                    // WriteAllText replaces the file, so this log only ever holds the most recent
                    // failure.
                    File.WriteAllText(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Spanner\\MakeGrayScale.log", string.Join("\r\n", ls));
                }
                catch { }
            }
        }

        /// <summary>
        /// Removes cached rotations by key prefix, or all of them when the key is null or empty.
        /// </summary>
        public void ClearImageRotations(string merchStyleSide)
        {
            // An empty prefix would match every key anyway; clearing directly avoids the loop.
            if (string.IsNullOrEmpty(merchStyleSide))
                ImageRotations.Clear();
            else
                for (var i = ImageRotations.Count - 1; i >= 0; i--)
                {
                    // The loop runs from the end, so removing the current entry does not move
                    // entries that have not been visited yet.
                    var kvp = ImageRotations.ElementAt(i);
                    // This is a prefix match, so "Unit1" also removes "Unit12" and any other key
                    // that begins with "Unit1".
                    if (kvp.Key.StartsWith(merchStyleSide))
                        ImageRotations.Remove(kvp.Key);
                }
        }
        /// <summary>
        /// Empty out the images.
        /// </summary>
        public void ClearImages()
        {
            // Bitmaps, rotations and mock images are cleared first; the highlight caches below are
            // only checked for null because highlight objects may be absent.
            Images.Clear();
            ImageRotations.Clear();
            ClearMockImages();
            if (highlight != null)
            {
                highlight.grayImages.Clear();
                highlight.colouredGrayImages.Clear();
                highlight.sideBrushes.Clear();
            }
            // Each position keeps its own highlight caches and image references, so all of them
            // are reset here too, or they would keep showing the removed bitmaps.
            foreach (var p in Positions)
            {
                if (p.highlight != null)
                {
                    p.highlight.grayImages.Clear();
                    p.highlight.colouredGrayImages.Clear();
                    p.highlight.sideBrushes.Clear();
                }
                // Only the non-null drawings are visited; their fill images are dropped.
                foreach (FrontOnDrawingObj d in p.NonNullDrawings)
                    d.FillImageSource = null;
                // threeDFaces is a collection of collections; SelectMany flattens it so that every
                // face's image is cleared.
                foreach (ThreeDFaceObj t in p.threeDFaces.SelectMany(fn => fn))
                    t.FaceImageSource = null;
            }
        }

        /// <summary>
        /// Load the image for a merchandising style and side, from a file if it is not already loaded.
        /// </summary>
        /// <param name="productImageFileMatch"></param>
        public void LoadImage(ProductImageFileMatchObj productImageFileMatch)
        {
            // The key joins style and side, for example "Unit" and 1 give "Unit1", the same form
            // that MakeGrayScale and ClearImageRotations use.
            var key = productImageFileMatch.merchStyle + productImageFileMatch.side;
            // Counts load failures; positions are told about the new image only if this stays
            // zero.
            var fault = 0;
            // With no bitmap supplied, the image is read from filePath; otherwise the supplied
            // bitmap is stored as it is.
            if (productImageFileMatch.productImage == null)
                try
                {
                    BitmapImage bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    // IgnoreImageCache makes WPF read the file again instead of reusing a cached
                    // copy, so a changed file on disk is picked up.
                    bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                    // OnLoad decodes the whole file during EndInit, so the file is not held open
                    // afterwards and a bad file throws here, inside the try.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.UriSource = new Uri(productImageFileMatch.filePath);
                    bitmap.EndInit();

                    // Replaces any existing bitmap for this key rather than failing on a duplicate
                    // key.
                    if (Images.ContainsKey(key) == true)
                        Images[key] = bitmap;
                    else
                        Images.Add(key, bitmap);

                    // Only the "Unit" style on side 1 counts as the main image, so only that case
                    // raises MainImage.
                    if (productImageFileMatch.merchStyle == "Unit" && productImageFileMatch.side == 1)
                        NotifyPropertyChanged("MainImage");
                }
                catch (Exception ex)
                {
                    // Each failure gets its own log file named with a random five-letter suffix.
                    // The file holds the product's ID, UPC, name and path, then the message.
                    File.WriteAllText(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Spanner\\Image Error-" + SpannerFunctions.RandomUpperString(5) + ".log", ID + "\r\n" + UPC + "\r\n" + Name + "\r\n" + productImageFileMatch.filePath + "\r\nProduct.LoadImage\r\n" + ex.Message);
                    fault++;
                }
            else
            {
                if (Images.ContainsKey(key) == true)
                    Images[key] = productImageFileMatch.productImage;
                else
                    Images.Add(key, productImageFileMatch.productImage);

                // On this path the change is raised on the product held by the match object, which
                // may not be this instance.
                if (productImageFileMatch.merchStyle == "Unit" && productImageFileMatch.side == 1)
                    productImageFileMatch.product.CallPropertyChanged("MainImage");
            }
            // Rotations for the key are cleared even when loading failed, so stale rotations of
            // the old image are not kept.
            ClearImageRotations(key);
            if (fault == 0)
                foreach (var p in Positions)
                    p.ProductImageUpdated(key);
        }

        #region Setting Spanner 1.0 fields

        /// <summary>
        /// Sets one field from a legacy name/value pair. Unknown names, and the ignored names
        /// maxCaps, trayRise and defaultCapOrientation, change nothing; a value that fails to parse
        /// leaves its field unchanged.
        /// </summary>
        public void UpdateSpanner1Value(string fieldName, string fieldValue)
        {
            switch (fieldName)
            {
                case "prodID":
                    iD = fieldValue;
                    break;
                case "UPC":
                    upc = fieldValue;
                    break;
                case "width":
                    // Linear sizes are stored at 100 times the parsed whole number, for example
                    // "25" becomes 2500; the tray, case and hole sizes below follow the same rule.
                    if (Int64.TryParse(fieldValue, out Int64 width) == true)
                        this.width = width * 100;
                    break;
                case "height":
                    if (Int64.TryParse(fieldValue, out Int64 height) == true)
                        this.height = height * 100;
                    break;
                case "depth":
                    if (Int64.TryParse(fieldValue, out Int64 depth) == true)
                        this.depth = depth * 100;
                    break;
                case "productSize":
                    // The size is divided by 100, for example "150" becomes 1.5.
                    if (int.TryParse(fieldValue, out int size) == true)
                        producSize = (double)size / 100.0;
                    break;
                case "unitOfMeasure":
                    unitOfMeasurement = fieldValue;
                    // Scaling only applies if productSize was set before unitOfMeasure. Each call
                    // divides again: 1.5 with "kg" becomes 0.0015, and with "lb" it becomes
                    // 0.09375.
                    if (producSize != 0)
                        switch (fieldValue.ToLower())
                        {
                            case "kg":
                            case "litre":
                            case "ltr":
                            case "l":
                                producSize = producSize / 1000.0;
                                break;
                            case "lb":
                                producSize = producSize / 16.0;
                                break;
                        }
                    break;
                case "colour":
                    colour = fieldValue;
                    break;
                case "defaultMerchStyle":
                    // Only "0", "1" and "2" are mapped; any other value leaves the default style
                    // as it was.
                    switch (fieldValue)
                    {
                        case "0":
                            defaultMerchandisingStyle = "Unit";
                            break;
                        case "1":
                            defaultMerchandisingStyle = "Tray";
                            break;
                        case "2":
                            defaultMerchandisingStyle = "Case";
                            break;
                    }
                    break;
                case "name":
                    name = fieldValue;
                    break;
                case "bmpOverRide":
                    imageOverride = fieldValue;
                    break;
                case "holeFromTop":
                    if (Int64.TryParse(fieldValue, out Int64 hFromTop) == true)
                        holeFromTop = hFromTop * 100;
                    break;

                case "maxCaps":
                    break;
                case "noInCase":
                    if (int.TryParse(fieldValue, out int noInCase) == true)
                        caseCount = noInCase;
                    break;
                case "caseWidth":
                    if (Int64.TryParse(fieldValue, out Int64 caseWidth) == true)
                        this.caseWidth = caseWidth * 100;
                    break;
                case "caseHeight":
                    if (Int64.TryParse(fieldValue, out Int64 caseHeight) == true)
                        this.caseHeight = caseHeight * 100;
                    break;
                case "caseDepth":
                    if (Int64.TryParse(fieldValue, out Int64 caseDepth) == true)
                        this.caseDepth = caseDepth * 100;
                    break;
                case "caseWide":
                    // Case layout counts are ignored once maxCaseStack is 1, so their effect
                    // depends on whether caseStack "false" has already arrived; the tray counts
                    // follow the same rule with maxTrayStack.
                    if (int.TryParse(fieldValue, out int cWide) == true)
                        if (this.maxCaseStack != 1)
                            caseWide = cWide;
                    break;
                case "caseDeep":
                    if (int.TryParse(fieldValue, out int cDeep) == true)
                        if (this.maxCaseStack != 1)
                            caseDeep = cDeep;
                    break;
                case "caseHigh":
                    if (int.TryParse(fieldValue, out int cHigh) == true)
                        if (this.maxCaseStack != 1)
                            caseHigh = cHigh;
                    break;

                case "noInTray":
                    if (int.TryParse(fieldValue, out int noInTray) == true)
                        trayCount = noInTray;
                    break;
                case "trayRise":
                    break;
                case "trayWidth":
                    if (Int64.TryParse(fieldValue, out Int64 trayWidth) == true)
                        this.trayWidth = trayWidth * 100;
                    break;
                case "trayHeight":
                    if (Int64.TryParse(fieldValue, out Int64 trayHeight) == true)
                        this.trayHeight = trayHeight * 100;
                    break;
                case "trayDepth":
                    if (Int64.TryParse(fieldValue, out Int64 trayDepth) == true)
                        this.trayDepth = trayDepth * 100;
                    break;
                case "trayWide":
                    if (int.TryParse(fieldValue, out int tWide) == true)
                        if (this.maxTrayStack != 1)
                            trayWide = tWide;
                    break;
                case "trayDeep":
                    if (int.TryParse(fieldValue, out int tDeep) == true)
                        if (this.maxTrayStack != 1)
                            trayDeep = tDeep;
                    break;
                case "trayHigh":
                    if (int.TryParse(fieldValue, out int tHigh) == true)
                        if (this.maxTrayStack != 1)
                            trayHigh = tHigh;
                    break;

                case "defaultCapOrientation":
                    break;

                // A "false" value pins maxStack to 1; "true" changes nothing.
                case "stackable":
                    if (bool.TryParse(fieldValue, out bool stackable) == true)
                        if (stackable == false)
                            this.maxStack = 1;
                    break;
                case "caseStack":
                    if (bool.TryParse(fieldValue, out bool caseStack) == true)
                        if (caseStack == false)
                            this.maxCaseStack = 1;
                    break;
                // Once maxStack is 1, whether set by stackable or by an earlier value of 1, later
                // maxStack values are ignored; the case and tray limits below work the same way.
                case "maxStack":
                    if (int.TryParse(fieldValue, out int maxStack) == true)
                        if (this.maxStack != 1)
                            this.maxStack = maxStack;
                    break;

                case "trayStack":
                    if (bool.TryParse(fieldValue, out bool trayStack) == true)
                        if (trayStack == false)
                            this.maxTrayStack = 1;
                    break;
                case "maxCaseStack":
                    if (int.TryParse(fieldValue, out int maxCaseStack) == true)
                        if (this.maxCaseStack != 1)
                            this.maxCaseStack = maxCaseStack;
                    break;

                case "maxTrayStack":
                    if (int.TryParse(fieldValue, out int maxTrayStack) == true)
                        if (this.maxTrayStack != 1)
                            this.maxTrayStack = maxTrayStack;
                    break;

                // Only "Box" and "Transparency" are mapped to a shape; other values leave shapeID
                // unchanged.
                case "mimic3D":
                    switch (fieldValue)
                    {
                        case "Box":
                            shapeID = "Box-Solid";
                            break;
                        case "Transparency":
                            shapeID = "Box";
                            break;
                    }
                    break;
                case "borderColour":
                    borderColour = fieldValue;
                    break;

                // Matches are added to any already present, not replacing them, and repeated
                // values are not removed.
                case "matches":
                    if (string.IsNullOrEmpty(fieldValue) == false)
                    {
                        if (Matches == null)
                            Matches = new ObservableCollection<string>();
                        // The value is split on "º" and empty parts are dropped, so "AººB" adds
                        // "A" and "B".
                        fieldValue.Split("º", StringSplitOptions.None).Where(fn => !string.IsNullOrEmpty(fn)).ToList().ForEach(fn => Matches.Add(fn));
                    }
                    break;
            }
        }
        #endregion

        /// <summary>
        /// Builds one comma-joined "Performance" record of 41 fields, reading measures for the
        /// given outlet rather than the default one.
        /// </summary>
        public string PSAPerformanceString(int priceIndex, int costIndex, int taxIndex, int moveIndex, int shareIndex, bool costAsUnits, List<double> taxCodes, int outletIndex)
        {
            // Every field starts empty, so measures that are missing or not finite leave their
            // field blank while the field count stays at 41.
            var psaStrings = Enumerable.Repeat(string.Empty, 41).ToList();
            psaStrings[0] = "Performance";
            // Commas inside UPC and ID are escaped as "\," so they do not split fields when the
            // record is joined with commas.
            psaStrings[1] = UPC.Replace(",", "\\,");
            psaStrings[2] = ID.Replace(",", "\\,");
            psaStrings[4] = PSAMeasureString(priceIndex, outletIndex);
            var cost = PSAMeasureDouble(costIndex, outletIndex);
            // In units mode the cost is multiplied by the case count, for example 1.5 with 12 per
            // case gives "18"; if the case count is not positive, the plain cost is used.
            if (double.IsNaN(cost) == false && double.IsFinite(cost) == true)
                if (costAsUnits == true && CaseCount > 0)
                    psaStrings[5] = (cost * CaseCount).ToString(CultureInfo.InvariantCulture);
                else
                    psaStrings[5] = cost.ToString(CultureInfo.InvariantCulture);
            var tax = PSAMeasureDouble(taxIndex, outletIndex);
            if (double.IsNaN(tax) == false && double.IsFinite(tax) == true)
            {
                // The tax value must exactly equal one of the codes. The field holds its 1-based
                // position, so with codes [0, 5, 20] a tax of 20 gives "3" and an unmatched tax
                // leaves the field blank.
                int t = taxCodes.IndexOf(tax);
                if (t > -1)
                    psaStrings[6] = (t + 1).ToString();
            }
            psaStrings[7] = PSAMeasureString(moveIndex, outletIndex);
            psaStrings[8] = PSAMeasureString(shareIndex, outletIndex);
            return string.Join(",", psaStrings);
        }
        /// <summary>
        /// Builds the comma-joined "Product" record for the default outlet, using the same cost and
        /// tax rules as PSAPerformanceString but at different field positions.
        /// </summary>
        public string PSAProductString(
            int priceIndex,
            int costIndex,
            int taxIndex,
            int moveIndex,
            int shareIndex,
            bool costAsUnits,
            List<double> taxCodes,
            List<Tuple<int, int>> mapIndices)
        {
            // A width, height or depth that is zero or less is written as "1", not as an empty
            // field.
            var psaStrings = new List<string>() {
                "Product",
                UPC.Replace(",", "\\,"),
                ID.Replace(",", "\\,"),
                Name.Replace(",", "\\,").Trim(),
                string.Empty,
                width > 0 ? SpannerFunctions.PSADimension(width):"1",
                height > 0 ?SpannerFunctions.PSADimension(height):"1",
                depth > 0 ?SpannerFunctions.PSADimension(depth):"1",
                SpannerFunctions.PSAColour(Colour),
                string.Empty,
                producSize.ToString(CultureInfo.InvariantCulture),
                UnitOfMeasurement};
            // The first twelve fields plus 256 empty ones give 268 fields, enough room for every
            // fixed index used below.
            psaStrings.AddRange(Enumerable.Repeat(string.Empty, 256));

            psaStrings[33] = PSAMeasureString(priceIndex);
            var cost = PSAMeasureDouble(costIndex);
            if (double.IsNaN(cost) == false && double.IsFinite(cost) == true)
                if (costAsUnits == true && CaseCount > 0)
                    psaStrings[34] = (cost * CaseCount).ToString(CultureInfo.InvariantCulture);
                else
                    psaStrings[34] = cost.ToString(CultureInfo.InvariantCulture);
            var tax = PSAMeasureDouble(taxIndex);
            if (double.IsNaN(tax) == false && double.IsFinite(tax) == true)
            {
                int t = taxCodes.IndexOf(tax);
                if (t > -1)
                    psaStrings[35] = (t + 1).ToString();
            }
            psaStrings[36] = PSAMeasureString(moveIndex);
            psaStrings[37] = PSAMeasureString(shareIndex);

            if (trayWidth > 0) psaStrings[46] = SpannerFunctions.PSADimension(trayWidth);
            if (trayHeight > 0) psaStrings[47] = SpannerFunctions.PSADimension(trayHeight);
            if (trayDepth > 0) psaStrings[48] = SpannerFunctions.PSADimension(trayDepth);
            if (trayWide > 0) psaStrings[49] = trayWide.ToString();
            if (trayHigh > 0) psaStrings[50] = trayHigh.ToString();
            if (trayDeep > 0) psaStrings[51] = trayDeep.ToString();
            if (trayCount > 0) psaStrings[52] = trayCount.ToString();
            if (caseWidth > 0) psaStrings[54] = SpannerFunctions.PSADimension(caseWidth);
            if (caseHeight > 0) psaStrings[55] = SpannerFunctions.PSADimension(caseHeight);
            if (caseDepth > 0) psaStrings[56] = SpannerFunctions.PSADimension(caseDepth);
            if (caseWide > 0) psaStrings[57] = caseWide.ToString();
            if (caseHigh > 0) psaStrings[58] = caseHigh.ToString();
            if (caseDeep > 0) psaStrings[59] = caseDeep.ToString();
            if (caseCount > 0) psaStrings[60] = caseCount.ToString();
            // This writes "0" to fields 70 to 72 before they are filled from otherWidth,
            // otherHeight and otherDepth below, so those fields leave as "0" only when unset.
            new List<int>() { 62, 63, 64, 70, 71, 72, 78, 79, 80 }.ForEach(zf => psaStrings[zf] = "0");

            if (otherWidth > 0) psaStrings[70] = SpannerFunctions.PSADimension(otherWidth);
            if (otherHeight > 0) psaStrings[71] = SpannerFunctions.PSADimension(otherHeight);
            if (otherDepth > 0) psaStrings[72] = SpannerFunctions.PSADimension(otherDepth);

            // These fixed defaults are set before field 96 and the mapped fields, so later steps
            // can overwrite them.
            new List<int>() { 86, 87, 88, 89, 93, 94, 95, 97, 98, 102, 103, 104, 105, 106, 107, 111, 112 }.ForEach(oi => psaStrings[oi] = "-1");
            new List<int>() { 224, 225, 226, 227, 228, 229 }.ForEach(fn => psaStrings[fn] = "1");

            if (maxStack > 0) psaStrings[96] = maxStack.ToString();
            // Field 100 is "2" when maxStack is 1 and "3" otherwise, including when maxStack is
            // zero.
            psaStrings[100] = maxStack == 1 ? "2" : "3";

            // Each pair copies Classifications[Item2], trimmed, into field Item1; it runs last, so
            // it overwrites any value already in that field.
            mapIndices.ForEach(tpl => psaStrings[tpl.Item1] = Classifications[tpl.Item2].Trim());
            return string.Join(",", psaStrings);
        }

        private string PSAMeasureString(int indx)
        {
            var sl = PSAMeasureDouble(indx);
            if (double.IsNaN(sl) == true || double.IsFinite(sl) == false)
                return string.Empty;
            return sl.ToString(CultureInfo.InvariantCulture);
        }
        private string PSAMeasureString(int indx, int outletIndex)
        {
            var sl = PSAMeasureDouble(indx, outletIndex);
            if (double.IsNaN(sl) == true || double.IsFinite(sl) == false)
                return string.Empty;
            return sl.ToString(CultureInfo.InvariantCulture);
        }
        private double PSAMeasureDouble(int indx) { return PSAMeasureDouble(indx, doc.DefaultSelectedOutletIndex); }
        /// <summary>
        /// A positive index reads Sales for the outlet, and a negative index reads Calculations;
        /// everything else, including zero, gives NaN.
        /// </summary>
        private double PSAMeasureDouble(int indx, int outletIndex)
        {
            // Each outlet takes a block of 4 × Measures.Count values, and indx is 1-based within
            // it. With 5 measures, outlet 2 and indx 3, the index is 40 + 3 − 1 = 42, which needs
            // Sales.Length to be at least 43.
            if (indx > 0 && outletIndex > -1
                && Sales.Length >= 4 * doc.Measures.Count * outletIndex + indx)
                return Sales[4 * doc.Measures.Count * outletIndex + indx - 1];
            else if (indx < 0 && Calculations.Count >= -indx && Calculations[-indx - 1] is double)
                return (double)Calculations[-indx - 1];
            return double.NaN;
        }

        /// <summary>
        /// Draws a barcode bitmap barHeight pixels tall, with each bar from EAN13ToBarcodeBin made
        /// barWidth pixels wide; it returns null when there are no bars.
        /// </summary>
        public BitmapSource BarcodeImage(int barHeight, int barWidth, string txt)
        {
            var bars = EAN13ToBarcodeBin(txt);
            if (bars.Count>0)
            {
                int W = bars.Count * barWidth;
                // This works out to 4 × W bytes; for example 95 bars at width 2 give W = 190 and a
                // stride of 760.
                int stride = (W * 32 + 31) / 32 * 4;
                // Bgra32 takes bytes in blue, green, red, alpha order, so both colours are fully
                // opaque.
                var white = new List<byte>() { 255, 255, 255, 255 };
                var black = new List<byte>() { 0, 0, 0, 255 };
                var white2 = Enumerable.Range(0, barWidth).SelectMany(i => white).ToList();
                var black2 = Enumerable.Range(0,barWidth).SelectMany(i=>black).ToList();

                // A row has bars × barWidth × 4 bytes, which equals the stride, and every pixel
                // row is a copy of this one.
                var bitmapRow = bars.SelectMany(b => b ? black2 : white2).ToList();
                while (bitmapRow.Count < stride) bitmapRow.Add(255);
                byte[] bitmapData =  Enumerable.Range(0,barHeight).SelectMany(i=> bitmapRow).ToArray();
                return BitmapSource.Create(
                    W,
                    barHeight,
                    96,
                    96,
                    System.Windows.Media.PixelFormats.Bgra32,
                    null,
                    bitmapData,
                    stride);
            }
            return null;
        }
        /// <summary>
        /// Builds a vector barcode in which each dark bar is a filled rectangle one unit wide and
        /// barHeight tall; it returns null when there are no bars.
        /// </summary>
        public System.Windows.Shapes.Path BarcodePath(int barHeight, string txt)
        {
            var bars = EAN13ToBarcodeBin(txt);
            if(bars.Count>0)
            {
                var pg = new PathGeometry();
                // Light bars add no figure, so they show as gaps between the rectangles.
                for (var i = 0; i < bars.Count; i++)
                    if (bars[i])
                    {
                        var pf = new PathFigure() { StartPoint = new System.Windows.Point(i, 0) };
                        pf.Segments.Add(new LineSegment() { Point = new System.Windows.Point(i, barHeight) });
                        pf.Segments.Add(new LineSegment() { Point = new System.Windows.Point(i + 1, barHeight) });
                        pf.Segments.Add(new LineSegment() { Point = new System.Windows.Point(i + 1, 0) });
                        pg.Figures.Add(pf);
                    }
                // The figures are not marked closed, but a filled path still fills the area inside
                // each one.
                return new System.Windows.Shapes.Path() { Data = pg,Fill=System.Windows.Media.Brushes.Black };
            }
            return null;
        }

    }
}
