/*
 * Picks the picture or flat-colour brush shown on each face of a placed product and works out
 * stock-driven facing counts for this position. SideImage and SideImageAvailable walk the same
 * lookup order over product.Images. That order is a direct merch-style key, then the side's listed
 * image indices, then a cached "mock" image, and last a Unit image tiled by the tray, case or
 * other pack counts, which SideImage builds and stores under the mock key. UpdateFaceBrush chooses
 * between those images, highlight images and the SideBrushes cache filled by MakeSideBrushes and
 * UpdateSideBrush. RequiredStock feeds MinimumFacings, whose result MinimumFacingsDoing wraps in a
 * DoingObj that SetMinimumFacings hands to the document's AddAndDo.
 */
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.ConstrainedExecution;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Controls;
using DocumentFormat.OpenXml.EMMA;
using Spanner2.Properties;

namespace Spanner2
{
    public partial class PositionObj : PhysicalObj, INotifyPropertyChanged
    {
        // Value
        public BitmapSource SideImage(int sideIndex, int facingTypeIndex)
        {
            // Image keys are a merch style name followed by a side or image index, e.g. "Tray2".
            // SideImageAvailable repeats this same order of fallbacks, so the two methods have to
            // be changed together.
            string mStyle = FacingTypeMerchStyle(facingTypeIndex);
            // First choice is an image stored directly for this merch style and side.
            if (product.Images.ContainsKey(mStyle + sideIndex.ToString()))
            {
                return product.Images[mStyle + sideIndex.ToString()];
            }
            else if (MerchandisedShape(facingTypeIndex).sides.Any(sd => sd.sideIndex == sideIndex))
            {
                // The Any test above ensures a matching side exists, so First finds one here.
                SideObj side = MerchandisedShape(facingTypeIndex).sides.First(sd => sd.sideIndex == sideIndex);
                // Image indices of 0 or below are skipped. The first positive index that has a
                // stored image wins, even when it differs from sideIndex.
                if (side.imageIndices.Any(ii => ii > 0 && product.Images.ContainsKey(mStyle + ii.ToString())))
                {
                    int ii = side.imageIndices.First(ii => ii > 0 && product.Images.ContainsKey(mStyle + ii.ToString()));
                    return product.Images[mStyle + ii.ToString()];
                }
                else if (mStyle != "Unit")
                {
                    // For tray, case or other styles with no real image, a mock image built
                    // earlier is reused, so the tiling below runs once per style and side.
                    if (product.Images.ContainsKey("mock" + mStyle + sideIndex.ToString()))
                    {
                        return product.Images["mock" + mStyle + sideIndex.ToString()];

                    }
                    else
                    {
                        // The Unit image is sought in this order: the same side index, then the
                        // side's TriSideIndex, then Unit1 as a last resort.
                        BitmapSource tbm = null;
                        if (product.Images.ContainsKey("Unit" + sideIndex.ToString()))
                        {
                            tbm = product.Images["Unit" + sideIndex.ToString()];
                        }
                        else if (product.Images.ContainsKey("Unit" + side.TriSideIndex.ToString()))
                        {
                            tbm = product.Images["Unit" + side.TriSideIndex.ToString()];
                        }
                        else if (product.Images.ContainsKey("Unit1"))
                        {
                            tbm = product.Images["Unit1"];
                        }

                        if (tbm != null)
                        {
                            (int scaleX, int scaleY) xy = MerchStyleTrisideIndexRepeatXY(mStyle, side.TriSideIndex);
                            // The pixel count is kept in a long because height times width times
                            // both repeat counts can pass int range. For example, 5000x5000 tiled
                            // 10x10 is 2,500,000,000.
                            long imagePixels = (long)tbm.PixelHeight * tbm.PixelWidth * xy.scaleX * xy.scaleY;
                            // Downscaling starts only when the tiled result would exceed ten times
                            // the LargeImagePixels setting. For example, with a setting of
                            // 1,000,000 and a 1000x1000 image tiled 6x4, 24,000,000 is over
                            // 10,000,000, so s is 1,000,000/24,000,000, about 0.0417.
                            if (imagePixels > 10 * (Settings.Default.LargeImagePixels))
                            {
                                double s = Convert.ToDouble(Settings.Default.LargeImagePixels) / Convert.ToDouble(imagePixels);
                                // This floors the factor so neither side of the single image drops
                                // below 5 pixels. A 60-pixel-high image with s 0.0417 would give
                                // 2.5, so s becomes 5/60, about 0.083. The width check runs next
                                // and can replace that value.
                                if (s * tbm.PixelHeight < 5)
                                {
                                    s = 5.0 / tbm.PixelHeight;
                                }
                                if (s * tbm.PixelWidth < 5)
                                {
                                    s = 5.0 / tbm.PixelWidth;
                                }
                                tbm = ImageManipulation.ScaleDown(tbm, s);
                            }
                            // Tiles the image scaleX across by scaleY down, matching the pack's
                            // unit counts along the two dimensions of that face.
                            tbm = ImageManipulation.RepeatBitmapSource(tbm, xy.scaleX, xy.scaleY);
                            if (tbm != null)
                            {
                                // Caches the result under the mock key so later calls return it at
                                // the mock lookup above. This branch runs only when that key is
                                // absent, so Add meets no duplicate.
                                product.Images.Add("mock" + mStyle + sideIndex.ToString(), tbm);
                            }
                            return tbm;
                        }
                    }
                }
            }
            // Reached for a Unit style with no matching image, for a side missing from the
            // merchandised shape, and when there is no Unit image to tile.
            return null;
        }
        /// <summary>
        /// Returns how many units a Tray, Case or Other pack shows across and up on the face with
        /// the given TriSideIndex. Index 1 pairs width with height, 2 depth with height and 3 width
        /// with depth. Any other combination, Unit included, gives (-1, -1).
        /// </summary>
        public (int Item1, int Item2) MerchStyleTrisideIndexRepeatXY(string mStyle, int triSideIndex)
        {
            int x; 
            int y;
            switch (mStyle + triSideIndex.ToString())
            {
                case "Tray1":
                    x = product.TrayWide; y = product.TrayHigh; break;
                case "Tray2":
                    x = product.TrayDeep; y = product.TrayHigh; break;
                case "Tray3":
                    x = product.TrayWide; y = product.TrayDeep; break;
                case "Case1":
                    x = product.CaseWide; y = product.CaseHigh; break;
                case "Case2":
                    x = product.CaseDeep; y = product.CaseHigh; break;
                case "Case3":
                    x = product.CaseWide; y = product.CaseDeep; break;
                case "Other1":
                    x = product.OtherWide; y = product.OtherHigh; break;
                case "Other2":
                    x = product.OtherDeep; y = product.OtherHigh; break;
                case "Other3":
                    x = product.OtherWide; y = product.OtherDeep; break;
                default:
                    x = -1; y = -1; break;
            }
            return (x, y);
        }
        /// <summary>
        /// Follows SideImage's lookup order without building anything; UpdateFaceBrush calls it
        /// before asking for the image. A tiled image counts as available only when both repeat
        /// counts are between 1 and 100, which also rules out the (-1, -1) result for unknown
        /// styles.
        /// </summary>
        public bool SideImageAvailable(int sideIndex, int facingTypeIndex)
        {
            string mStyle = FacingTypeMerchStyle(facingTypeIndex);
            if (product.Images.ContainsKey(mStyle + sideIndex.ToString()))
            {
                return true;
            }
            else if (MerchandisedShape(facingTypeIndex).sides.Any(sd => sd.sideIndex == sideIndex))
            {
                SideObj side = MerchandisedShape(facingTypeIndex).sides.First(sd => sd.sideIndex == sideIndex);
                if (side.imageIndices.Any(ii => ii > 0 && product.Images.ContainsKey(mStyle + ii.ToString())))
                {
                    return true;
                }
                else if (mStyle != "Unit")
                {
                    if (product.Images.ContainsKey("mock" + mStyle + sideIndex.ToString()))
                    {
                        return true;
                    }
                    else if (product.Images.ContainsKey("Unit" + sideIndex.ToString()) || product.Images.ContainsKey("Unit" + side.TriSideIndex.ToString()) || product.Images.ContainsKey("Unit1"))
                    {
                        (int scaleX, int scaleY) xy = MerchStyleTrisideIndexRepeatXY(mStyle, side.TriSideIndex);
                        // For example, a tray 12 wide by 3 high passes, while a case 150 wide is
                        // reported unavailable.
                        return xy.scaleX > 0 && xy.scaleY > 0 && xy.scaleX <= 100 && xy.scaleY <= 100;
                    }
                }
            }
            return false;
        }
        public bool FrontImageAvailable()
        {
            // Checks the main facing (type 0) at whichever side FrontSide reports as its front.
            int s = FrontSide(0);
            return SideImageAvailable(s, 0);
        }
        /// <summary>
        /// Sets the material of one 3D face. Faces with facingType -1 carry the label. Typed faces
        /// get an image when images are shown and one can be found; otherwise they get a flat side
        /// brush chosen by the current highlight.
        /// </summary>
        public void UpdateFaceBrush(ThreeDFaceObj face)
        {
            if (face.facingType == -1)
            {
                // The label face turns transparent when the visibility index is -1, or when it is
                // 0 while images are shown and a front image exists. In any other case it draws
                // the label.
                if (Planogram.Doc.App.PositionLabelVisibilityIndex == -1||
                    (Planogram.Doc.App.PositionLabelVisibilityIndex == 0 && Planogram.Doc.ShowImages==true && FrontImageAvailable()))
                {
                    face.faceGeometry.Material = new DiffuseMaterial(Brushes.Transparent);
                }
                else
                {
                    face.LabelFace();
                }
            }
            else
            {
                bool showImage = Planogram.Doc.ShowImages;
                if (showImage)
                {
                    SideObj side = product.FaceSide(face);
                    if (side != null)
                    {
                        // Facing type 0 uses the main merch style, 1 the cap style and any other
                        // type the side-cap style.
                        string merchStyle = face.facingType == 0 ? this.merchStyle : face.facingType == 1 ? capMerchStyle : sideCapMerchStyle;
                        bool faceHasImage = false;
                        // Every branch that handles a face breaks the loop, so later indices are
                        // tried only when a positive index has no available image.
                        foreach (int ii in side.imageIndices)
                        {
                            // An index of -1 hides the face unless this face is its facing's front
                            // side. A -1 on the front side falls through to the next branch.
                            if (ii == -1 && FrontSide(face.facingType) != face.side)
                            {
                                face.FaceImageSource = null;
                                if (face.faceGeometry != null)
                                {
                                    face.faceGeometry.Material = new DiffuseMaterial(Brushes.Transparent);

                                }
                                faceHasImage = true;
                                break;
                            }
                            else if (ii <= 0)
                            {
                                // An index of 0, or -1 on the front side, gives the highlight's
                                // flat side brush instead of a picture.
                                face.FaceImageSource = null;
                                face.FaceBrush = highlight.SideBrush(merchStyle, side.TriSideIndex);
                                faceHasImage = true;
                                break;
                            }
                            else if (SideImageAvailable(side.sideIndex, face.facingType))
                            {

                                // With no document highlight the real product image is used.
                                // Product-group highlights draw the product's coloured gray image,
                                // and other groups draw this position's.
                                if (highlight.DocumentHighlight.Type == "None")
                                {
                                    face.FaceImageSource = SideImage(side.sideIndex, face.facingType);
                                    // Freezing makes the image read-only, so WPF can share it and
                                    // skip change tracking.
                                    if (face.FaceImage != null && face.FaceImage.CanFreeze)
                                    {
                                        face.FaceImage.Freeze();
                                    }
                                }
                                else if (highlight.DocumentHighlight.TypeGroup=="Product")
                                {
                                    face.FaceImageSource = product.highlight.ColouredGrayImage(merchStyle + side.sideIndex.ToString());
                                }
                                else
                                {
                                    face.FaceImageSource = highlight.ColouredGrayImage(merchStyle + side.sideIndex.ToString());
                                }
                                faceHasImage = true;
                                break;
                            }
                        }
                        // No index produced a result, so the code below falls back to the plain
                        // brush as if images were off.
                        if(!faceHasImage)
                        {
                            showImage= false;
                            face.FaceImageSource = null;
                        }
                    }
                }
                // Reached when images are off or no index matched. A null side from FaceSide
                // leaves showImage true, so the face keeps its current brush.
                if(!showImage)
                {
                    string merchStyle = face.facingType == 0 ? this.merchStyle : face.facingType == 1 ? capMerchStyle : sideCapMerchStyle;
                    int s;
                    // Opposite sides share one brush: 1 and 6, 2 and 5, 3 and 4 collapse to 1, 2
                    // and 3. These match the three keys per style that MakeSideBrushes builds.
                    switch (face.side)
                    {
                        case 1: case 6: s = 1; break;
                        case 2: case 5: s = 2; break;
                        case 3: case 4: s = 3; break;
                        default: s = -1; break;
                    }
                    switch (highlight.DocumentHighlight.TypeGroup)
                    {
                        case "None":
                            // SideBrushes is keyed by the style's first letter plus the collapsed
                            // side, e.g. Tray side 5 reads "T2". A missing key is built by
                            // UpdateSideBrush and then read.
                            if (s > -1 && SideBrushes.ContainsKey(merchStyle.Substring(0, 1) + s.ToString()))
                            {
                                face.FaceBrush = SideBrushes[merchStyle.Substring(0, 1) + s.ToString()];
                            }
                            else if (s > -1 && UpdateSideBrush(merchStyle, s))
                            {
                                face.FaceBrush = SideBrushes[merchStyle.Substring(0, 1) + s.ToString()];
                            }
                            break;
                        case "Product":
                            // Here s is -1 for any face side outside 1 to 6.
                            face.FaceBrush = product.highlight.SideBrush(merchStyle, s);
                            break;
                        default:
                            face.FaceBrush = highlight.SideBrush(merchStyle, s);
                            break;
                    }

                }
            }
        }
        /// <summary>
        /// Builds a flat brush from the product's colour strings. A colour that cannot be converted
        /// falls back to slate gray, and a border that cannot be converted falls back to black.
        /// </summary>
        public ImageBrush SideBrush(string shapeType, int sideIndex)
        {
            Color faceColour;
            try
            {
                faceColour = (Color)ColorConverter.ConvertFromString(product.Colour);
            }
            catch
            {
                faceColour = Colors.SlateGray;
            }
            Color faceBorder;
            try
            {
                faceBorder = (Color)ColorConverter.ConvertFromString(product.BorderColour);
            }
            catch
            {
                faceBorder = Colors.Black;
            }
            return SideBrush(shapeType, sideIndex, faceColour, faceBorder);
        }
        public ImageBrush SideBrush(string shapeType, int sideIndex, Color faceColour)
        {
            // This overload parses the border string with no fallback, so an unparsable
            // BorderColour throws to the caller.
            Color faceBorder = (Color)ColorConverter.ConvertFromString(product.BorderColour);
            return SideBrush(shapeType, sideIndex, faceColour, faceBorder);
        }
        public ImageBrush SideBrush(string shapeType, int sideIndex, Color faceColour, Color faceBorder)
        {
            // Sizes are divided by 2000 and capped at int.MaxValue before the cast, which gives
            // the bitmap's pixel size. For example, a facing width of 100000 gives 50 pixels.
            int borderThick = (int)Math.Min(int.MaxValue, product.BorderThickness / 2000);
            int sideY = 0;
            int sideX = 0;
            // Each side pair draws the two dimensions visible on it: 1 and 6 width by height, 2
            // and 5 depth by height, 3 and 4 width by depth. This is the same pairing
            // MerchStyleTrisideIndexRepeatXY uses.
            switch (sideIndex)
            {
                case 1: case 6:
                    sideX = (int)Math.Min(int.MaxValue, FacingWidth(4, shapeType) / 2000);
                    sideY = (int)Math.Min(int.MaxValue, FacingHeight(4, shapeType) / 2000);
                    break;
                case 2: case 5:
                    sideX = (int)Math.Min(int.MaxValue, FacingDepth(4, shapeType) / 2000);
                    sideY = (int)Math.Min(int.MaxValue, FacingHeight(4, shapeType) / 2000);
                    break;
                case 3: case 4:
                    sideX = (int)Math.Min(int.MaxValue, FacingWidth(4, shapeType) / 2000);
                    sideY = (int)Math.Min(int.MaxValue, FacingDepth(4, shapeType) / 2000);
                    break;
            }
            // Sides outside 1 to 6, and faces under 2000 units in either direction, get a 10 by 10
            // bitmap with a 1-pixel border, so a brush is always returned.
            if (sideY > 0 && sideX > 0)
            {
                ImageBrush pb = new ImageBrush(FaceBrusher.FaceBitmapSource(faceColour, faceBorder, borderThick, sideX, sideY));
                pb.Freeze();
                return pb;
            }
            else
            {
                ImageBrush vb = new ImageBrush(FaceBrusher.FaceBitmapSource(faceColour, faceBorder, 1, 10, 10));
                vb.Freeze();
                return vb;
            }
        }
        /// <summary>
        /// Refreshes the cached brushes touched by a changed dimension, taking the property name
        /// from CallerMemberName. A name starting with Tray, Case or Other picks that style, and
        /// any other name picks Unit. Height, Width or Depth in the name selects the four sides
        /// showing that dimension, with Height tested first. For example, "CaseDepth" refreshes
        /// Case sides 2, 3, 4 and 5, and a name with none of those words refreshes nothing.
        /// </summary>
        public void UpdateSideBrush([CallerMemberName] string dimension = "")
        {
            string productMerchStyle;
            if (dimension.StartsWith("Tray"))
            {
                productMerchStyle = "Tray";
                string trayShape = product.TrayShapeID;
            }
            else if (dimension.StartsWith("Case"))
            {
                productMerchStyle = "Case";
                string caseShape = product.CaseShapeID;
            }
            else if (dimension.StartsWith("Other"))
            {
                productMerchStyle = "Other";
                string otherShape = product.OtherShapeID;
            }
            else
            {
                productMerchStyle = "Unit";
                string shape = product.ShapeID;
            }
            List<int> sideIndices = new List<int>();
            if (dimension.Contains("Height"))
            {
                sideIndices.AddRange(new int[] { 1, 2, 5, 6 });
            }
            else if (dimension.Contains("Width"))
            {
                sideIndices.AddRange(new int[] { 1, 3, 4, 6 });
            }
            else if (dimension.Contains("Depth"))
            {
                sideIndices.AddRange(new int[] { 2, 3, 4, 5 });
            }

            foreach (int s in sideIndices)
            {
                UpdateSideBrush(productMerchStyle, s);
            }
        }
        /// <summary>
        /// Rebuilds one brush and stores it under the first letter plus the side, replacing any
        /// existing entry. Callers may pass raw sides 1 to 6, so keys such as "C5" can sit beside
        /// the "C1" to "C3" made by MakeSideBrushes.
        /// </summary>
        public bool UpdateSideBrush(string shapeType, int sideIndex)
        {
            ImageBrush sb = SideBrush(shapeType, sideIndex);
            if (sb != null)
            {
                string k = shapeType.Substring(0,1) + sideIndex.ToString();
                if (SideBrushes.ContainsKey(k))
                {
                    SideBrushes[k] = sb;
                }
                else
                {
                    SideBrushes.Add(k, sb);
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// Rebuilds the cache from scratch: 4 styles times 3 sides gives 12 entries, "U1" to "O3".
        /// Clearing first keeps Add from meeting keys that already exist.
        /// </summary>
        public void MakeSideBrushes()
        {
            SideBrushes.Clear();
            foreach (string shape in new string[] { "Unit", "Tray", "Case", "Other" })
            {
                for (int i = 1; i <= 3; i++)
                {
                    ImageBrush ib = SideBrush(shape, i);
                    if (ib != null)
                    {
                        SideBrushes.Add(shape.Substring(0, 1) + i.ToString(), ib);
                    }
                }
            }
        }
        public int TopOrientation(int feedOrientation)
        {
            // The table is indexed by feedOrientation, and indices past its end give 12.
            // ProductImageUpdated divides the result by 4 to match top images.
            int[] topOrientation = new int[] { 12, 12, 12, 12, 12, 21, 18, 11, 13, 5, 17, 27, 26, 22, 6, 10, 4, 20, 24, 8, 15, 25, 19, 7, 14, 9, 16, 23 };
            if (topOrientation.Length > feedOrientation)
            {
                return topOrientation[feedOrientation];
            }
            else
            {
                return 12;
            }
        }
        public int TopOrientation()
        {
            return TopOrientation(orientation);
        }

        // Action
        public void SetMinimumFacings(bool asDesired)
        {
            // An action is recorded only when the computed count differs from the current linear
            // facings, so repeated calls add no empty steps.
            if (MinimumFacings(asDesired) != linearFacings)
            {
                Planogram.Doc.AddAndDo(MinimumFacingsDoing(asDesired));
            }
        }
        /// <summary>
        /// The stock to hold is at least the larger of case and tray count times the planogram's
        /// CaseRule, rounded up. It rises to daysCover times Movement over 7 when that is larger.
        /// For example, case 12, tray 6 and CaseRule 1.5 give 18, while Movement 35 with 7 days of
        /// cover gives 35, so 35 is returned.
        /// </summary>
        public int RequiredStock(double daysCover)
        {
            double troll = Math.Ceiling(Math.Max(product.CaseCount, product.TrayCount) * Planogram.CaseRule);
            double m = Movement;
            if (double.IsNaN(m) ||
                double.IsInfinity(m) ||
                double.IsNegative(m))
            {
                // Movement that is NaN, infinite or negative is ignored, leaving only the pack
                // rule.
                return Math.Max(0, (int)troll);
            }
            else
            {
                return Math.Max(0, (int)Math.Max(troll, Math.Ceiling(daysCover * m / 7)));
            }
        }
        /// <summary>
        /// Gives the units in one facing of a merch style. Unit and any unrecognised style count as
        /// 1.
        /// </summary>
        private int MerchStyleUnitCount(string merch)
        {
            switch (merch)
            {
                case "Tray":
                    return product.TrayCount;
                case "Case":
                    return product.CaseCount;
                case "Other":
                    return product.OtherCount;
                default:
                    return 1;
            }
        }
        /// <summary>
        /// Returns the fewest linear facings whose stock reaches targetStock. Side-cap stock is
        /// subtracted first because it does not grow with linear facings. Each linear facing holds
        /// rear times vertical units (at least 1) times the pack count.
        /// </summary>
        public int MinimumFacings(int targetStock)
        {
            targetStock -= sideCapLinearFacings * sideCapRearFacings * sideCapVerticalFacings * MerchStyleUnitCount(sideCapMerchStyle);
            int stbPerLinear = Math.Max(rearFacings * verticalFacings, 1) * MerchStyleUnitCount(merchStyle);
            // With a cap, cap facings are scaled by the current ratio of cap to linear facings,
            // floored. For example, target 30, 4 per facing, 2 per cap and ratio 1.5 give totals
            // of 6, 14, 20, 28 and 34, so f is 5.
            if (capVerticalFacings > 0)
            {
                int stbPerCap = (capVerticalFacings * capRearFacings) * MerchStyleUnitCount(capMerchStyle);
                double linearWithCap = Convert.ToDouble(capLinearFacings) / Convert.ToDouble(linearFacings);
                int f = 1;
                int stb = stbPerLinear;
                int stbc = (int)Math.Floor(linearWithCap) * stbPerCap;
                while (stb + stbc < targetStock)
                {
                    f++;
                    stb = stbPerLinear * f;
                    stbc = (int)(Math.Floor(linearWithCap * f)) * stbPerCap;
                }
                return f;
            }
            else
            {
                // Without a cap this is a plain ceiling division with a floor of 1. For example,
                // 25 units at 6 per facing gives 5, and a target already covered by side caps
                // gives 1.
                return Math.Max(1, (int)Math.Ceiling(Convert.ToDouble(targetStock) / Convert.ToDouble(stbPerLinear)));
            }
        }
        public int MinimumBack(int targetStock)
        {
            // The rear facings (a MaxBack) that hold the stock at the current linear and vertical
            // facings, as MinimumFacings counts a linear facing's. E.g. target 25 with 2 linear, 2
            // vertical and 1 unit each gives 7.
            return Math.Max(1, (int)Math.Ceiling(Convert.ToDouble(targetStock) / Convert.ToDouble(Math.Max(linearFacings * verticalFacings, 1) * MerchStyleUnitCount(merchStyle))));
        }
        /// <summary>
        /// Works out the linear facings needed for the planogram's desired or minimum days of
        /// cover. A position with no linear facings simply gets 1.
        /// </summary>
        public int MinimumFacings(bool asDesired)
        {
            double m = Movement;
            if (linearFacings <= 0)
            {
                return 1;
            }
            else
            {
                int required = RequiredStock(asDesired ? Planogram.DesiredDaysCover : Planogram.MinimumDaysCover);
                List<PositionObj> similarProductPositions = Planogram.Fittings.SelectMany(ft => ft.Positions).Where(psn => psn.product == product).ToList(); ;

                if (similarProductPositions.Count == 1 && linearFacings > 0) //Empty Positions exist and should be ignored
                {
                    return MinimumFacings(required);
                }
                else if (similarProductPositions.Count > 1)
                {
                    // When the same product sits in several positions across the fittings, the
                    // required stock is split evenly, rounded up; e.g. 50 units over 3 positions
                    // asks each for 17.
                    return MinimumFacings((int)Math.Ceiling(Convert.ToDouble(required) / Convert.ToDouble(similarProductPositions.Count)));
                }
                else
                {
                    // Reached when the product appears in no fitting's positions, which keeps the
                    // current count.
                    return Math.Max(1, linearFacings);
                }
            }
        }
        public DoingObj MinimumFacingsDoing(bool asDesired)
        {
            // Packages the change with the old count in index1, the new count in index2 and the
            // fitting's PositionsDetails.
            return new DoingObj(Planogram.Doc)
            {
                targetObject = this,
                doingAction = "Position Minimum Facings",
                index1 = linearFacings,
                index2 = MinimumFacings(asDesired),
                positionsDetails = fitting.PositionsDetails()
            };
        }
        /// <summary>
        /// Pushes a changed product image onto this position's 2D drawings and 3D faces. The key is
        /// split into a style name and a single trailing digit, e.g. "Case3" gives "Case" and 3. A
        /// key that does not end in a digit throws and lands in the catch.
        /// </summary>
        public void ProductImageUpdated(string imageKey)
        {
            try
            {
                string imageTypeString = imageKey.Substring(0, imageKey.Length - 1);
                int imageIndex = Convert.ToInt32(imageKey.Substring(imageKey.Length-1, 1));

                bool foundFacing = false;
                if (merchStyle == imageTypeString)
                {
                    // The image index is compared with orientation divided by 4, so orientations 4
                    // to 7 match image 1. Front drawings (side 1) take the image when it matches
                    // the facing orientation, and top drawings (side 2) when it matches
                    // TopOrientation.
                    if (orientation / 4 == imageIndex)
                    {
                        foreach (FrontOnDrawingObj fn in frontOnDrawings.Where(fn => fn.facingType == 0 && fn.side == 1))
                        {
                            fn.FillImageSource = product.Images[imageKey];
                        }
                        foundFacing = true;
                    }
                    else if (TopOrientation() / 4 == imageIndex)
                    {
                        foreach (FrontOnDrawingObj fn in frontOnDrawings.Where(fn => fn.facingType == 0 && fn.side == 2))
                        {
                            fn.FillImageSource = product.Images[imageKey];
                        }
                        foundFacing = true;
                    }
                }
                if (capMerchStyle == imageTypeString)
                {
                    // Caps count only when they have vertical facings; side caps count only when
                    // they have linear facings.
                    if (capVerticalFacings > 0 && capOrientation / 4 == imageIndex)
                    {
                        foreach (FrontOnDrawingObj fn in frontOnDrawings.Where(fn => fn.facingType == 1 && fn.side == 1))
                        {
                            fn.FillImageSource = product.Images[imageKey];
                        }
                        foundFacing = true;
                    }
                    else if (capVerticalFacings > 0 && TopOrientation(capOrientation) / 4 == imageIndex)
                    {
                        foreach (FrontOnDrawingObj fn in frontOnDrawings.Where(fn => fn.facingType == 1 && fn.side == 2))
                        {
                            fn.FillImageSource = product.Images[imageKey];
                        }
                        foundFacing = true;
                    }
                }
                if (sideCapMerchStyle == imageTypeString)
                {
                    if (sideCapLinearFacings > 0 && sideCapOrientation / 4 == imageIndex)
                    {
                        foreach (FrontOnDrawingObj fn in frontOnDrawings.Where(fn => fn.facingType == 2 && fn.side == 1))
                        {
                            fn.FillImageSource = product.Images[imageKey];
                        }
                        foundFacing = true;
                    }
                    else if (sideCapLinearFacings > 0 && TopOrientation(sideCapOrientation) / 4 == imageIndex)
                    {
                        foreach (FrontOnDrawingObj fn in frontOnDrawings.Where(fn => fn.facingType == 2 && fn.side == 2))
                        {
                            fn.FillImageSource = product.Images[imageKey];
                        }

                        foundFacing = true;
                    }
                }
                if (foundFacing)
                {
                    // Only main-facing 3D faces are rebuilt, and only when some 2D drawing
                    // matched.
                    foreach (ThreeDFaceObj fn in threeDFaces.SelectMany(fn => fn).Where(fn => fn.facingType == 0))
                    {
                        UpdateFaceBrush(fn);
                    }
                }
                // Every drawing and face is then brought in line with the document's ShowImages
                // flag, whether or not this image matched.
                foreach (FrontOnDrawingObj fn in frontOnDrawings.Where(fn => fn.ShowImage != Planogram.Doc.ShowImages))
                {
                    fn.ShowImage = Planogram.Doc.ShowImages;
                }
                foreach (ThreeDFaceObj fn in threeDFaces.SelectMany(fn => fn).Where(fn => fn.ShowImage != Planogram.Doc.ShowImages))
                {
                    fn.ShowImage = Planogram.Doc.ShowImages;
                }
            }
            catch(Exception ex)
            {
                // Failures are written to a randomly named log under the Spanner folder in local
                // application data, holding the product fields, the key and the message. They are
                // not rethrown.
                File.WriteAllText(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Spanner\\Error-ProductImageUpdated-" + SpannerFunctions.RandomUpperString(5) + ".log", Product.ID + "\r\n" + product.UPC + "\r\n" + product.Name + "\r\n" + product.ImageOverride + "\r\n" + imageKey + "\r\n" + ex.Message);
            }
        }
        public double PegboardHoleY()
        {
            // The hole's Y is the top of the position less the hole's distance from the top and
            // the fitting's Y offset.
            if (fitting.ArmAngle == 0)
            {
                return Y + Height - product.HoleFromTop - fitting.YOffset;
            }
            else
            {
                // On an angled arm the height rises by fitting.sinArmAngle times the distance to
                // the middle of the facing's depth, which is Z plus half the depth.
                double avCasterRad = Z + (FacingDepth(0) / 2d);
                return Y + FacingHeight(0) - product.HoleFromTop - fitting.YOffset + (fitting.sinArmAngle * avCasterRad);
            }
        }

    }
}
