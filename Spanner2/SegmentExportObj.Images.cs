/*
 * Places planogram views as images and shapes on PowerPoint slides, and has a helper that draws a
 * bitmap onto a PDF page. Add3DViewToSlide and Add2DViewToSlide both fit their content into a
 * region whose x, y, x2 and y2 fields are taken as percentages of visualExport.pageX and pageY.
 * Every bitmap reaches the slide through AddImageToSlide, which stores it as a PNG image part and
 * appends a picture to the shape tree. For positions, FrontOnDrawingExportImage caches scaled
 * images in each product's exportImages. Entries in Specifications, keyed by String1, switch
 * individual behaviours on or off.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Pdf;
using System;
using System.Collections.Generic;
using
System.ComponentModel;
using System.Linq;
using System.IO;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Media;

namespace Spanner2
{
    public partial class SegmentExportObj : INotifyPropertyChanged
    {
        private void Add3DViewToSlide(Slide slide, PlanogramObj planogram)
        {
            // The angle stays 0 unless an "Angle" specification with a non-empty String2 exists;
            // TryParse uses the invariant culture and leaves 0 if the text does not parse.
            double angle = 0;
            if (Specifications.Any(sp => !string.IsNullOrEmpty(sp.String1) && !string.IsNullOrEmpty(sp.String2) && sp.String1 == "Angle"))
            {
                Double.TryParse(Specifications.First(sp => !string.IsNullOrEmpty(sp.String1) && !string.IsNullOrEmpty(sp.String2) && sp.String1 == "Angle").String2, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out angle);
            }

            // Region size in page units; for example, with x=10 and x2=60 the width is half of
            // pageX.
            double rw = (x2 - x) * visualExport.pageX / 100;
            double rh = (y2 - y) * visualExport.pageY / 100;
            double hiResScale = 50;
            double rx, ry, newWidth, newHeight;

            // The requested bitmap has 50 pixels per percent of region, so a 40% wide region asks
            // for 2000 pixels.
            int w = Convert.ToInt32(hiResScale * (x2 - x));
            int h = Convert.ToInt32(hiResScale * (y2 - y));

            // Regions of 20 pixels or fewer in either direction (under about 0.4%) get no 3D
            // image.
            if (h > 20 && w > 20)
            {
                BitmapSource source;
                // A stored viewpoint is used only when there is no Angle specification and
                // visualExport.n indexes an existing entry. Its first three values are divided by
                // 1000 and the next four by 100. The last argument is 1 when any "shading"
                // specification is present, matched case-insensitively.
                if (!Specifications.Any(sp => !string.IsNullOrEmpty(sp.String1) && !string.IsNullOrEmpty(sp.String2) && sp.String1 == "Angle") && planogram.ViewPoints.Count > 0 && visualExport.n < planogram.ViewPoints.Count)
                {
                    List<long> ls = planogram.ViewPoints[visualExport.n];
                    source = planogram.Planogram3DImage(h, w, ls[0] / 1000d, ls[1] / 1000d, ls[2] / 1000d, ls[3] / 100d, ls[4] / 100d, ls[5] / 100d, ls[6] / 100d, Specifications.Any(sp => !string.IsNullOrEmpty(sp.String1) && string.Equals(sp.String1, "shading", StringComparison.OrdinalIgnoreCase)) ? 1 : 0);
                }
                else
                {  
                    source = planogram.Planogram3DImage(h, w, angle);
                }
                if (source != null)
                {
                    // Large renders are capped near 500,000 pixels. The factor is a square root so
                    // that scaling both sides by it keeps the aspect ratio: 2000x1000 gives
                    // sqrt(0.25) = 0.5, which is 1000x500.
                    if (source.PixelHeight * source.PixelWidth > 500000)
                    {
                        source = ImageManipulation.ScaleDown(source, Math.Sqrt(500000 / ((double)(source.PixelHeight * source.PixelWidth))));
                    }
                    // Comparing pixels per page unit decides which side limits the fit. If the
                    // image is relatively wider, it fills the width and is centred vertically.
                    // Example: a 1000x1000 region and a 2000x1000 image give a height of 500,
                    // offset down by 250.
                    if (source.PixelWidth / rw > source.PixelHeight / rh)
                    {
                        rx = x * visualExport.pageX / 100;
                        newHeight = source.PixelHeight * rw / (double)source.PixelWidth;
                        ry = y * visualExport.pageY / 100 + (rh - newHeight) / 2;
                        newWidth = rw;
                    }
                    else
                    {
                        // Otherwise the image fills the height and is centred horizontally.
                        newWidth = source.PixelWidth * rh / source.PixelHeight;
                        rx = x * visualExport.pageX / 100 + (rw - newWidth) / 2;
                        newHeight = rh;
                        ry = y * visualExport.pageY / 100;
                    }
                    AddImageToSlide(slide, source, Convert.ToInt64(rx), Convert.ToInt64(ry), Convert.ToInt64(newWidth), Convert.ToInt64(newHeight));
                }
            }
        }

        private void Add2DViewToSlide(Slide slide, PlanogramObj planogram)
        {
            // A "noimagescale" specification, matched ignoring case and spaces, makes the loop
            // below use each drawing's raw FillImageSource instead of the scaled and cached export
            // image.
            bool includeLabels = !Specifications.Any(sp => !string.IsNullOrEmpty(sp.String1) && sp.String1.ToLower().Replace(" ", string.Empty) == "noimagescale");
            // The planogram is resized first because Width64, Height64, Left64 and Bottom64 feed
            // all the placement maths below.
            planogram.ReSize();
            double rw = (x2 - x) * visualExport.pageX / 100;
            double rh = (y2 - y) * visualExport.pageY / 100;
            
            double rx, ry, rScale;

            // The planogram is fitted into the region with one uniform scale. ry is only the
            // vertical centring offset here, and it is 0 in the height-limited branch.
            if (planogram.Width64 / rw > planogram.Height64 / rh)
            {
                rx = x * visualExport.pageX / 100;
                rScale = rw / planogram.Width64;
                ry = (rh - planogram.Height64 * rScale) / 2;
            }
            else
            {
                ry = 0;
                rScale = rh / planogram.Height64;
                rx = x * visualExport.pageX / 100 + (rw - planogram.Width64 * rScale) / 2;
            }

            // Drawing coordinates are multiplied by this factor to get slide offsets and sizes; it
            // combines the fit scale with 25400/96.
            double multiplyer = 25400 * rScale / 96; // in EMUs

            // These are the slide positions of the drawing origin. Drawing Y grows upward, so each
            // top edge is bottomRack minus (Y + Height) scaled. Left64 and Bottom64 shift the
            // origin so the planogram's own extents start at the region edge.
            double bottomRack = y2 * visualExport.pageY / 100 - ry + planogram.Bottom64 * rScale;
            double left0 = rx - (planogram.Left64) * rScale;

            long rectX, rectY, rectWidth, rectHeight;

            // These keys match only with exact case and spacing, unlike "noimagescale" above.
            bool displayPositions = !Specifications.Any(sp => sp.String1 == "NoPositionImages");
            bool displayBays = !Specifications.Any(sp => sp.String1 == "NoBayImages");
            bool displayFittings = !Specifications.Any(sp => sp.String1 == "NoFittingImages");
            bool displayPointOfSales = !Specifications.Any(sp => sp.String1 == "NoPointOfSaleImages");

            // Drawings with facingType -1 or a negative side are left out here; the labels below
            // use the facingType -1 ones. Sorting by Z appends nearer drawings later, and later
            // shape-tree entries are painted on top.
            List<FrontOnDrawingObj> f = planogram.FrontOnDrawings.Where(fn => fn.facingType > -1 && fn.side >= 0).OrderBy(fn => fn.Z).ToList();
            int n = 0;
            foreach (FrontOnDrawingObj fnn in f)
            {
                rectX = Convert.ToInt64(left0 + fnn.X * multiplyer);
                rectWidth = Convert.ToInt64(fnn.Width * multiplyer);
                rectY = Convert.ToInt64(bottomRack - (fnn.Y + fnn.Height) * multiplyer);
                rectHeight = Convert.ToInt64(fnn.Height * multiplyer);

                // displayTest stays false when there is no fill image or the type index is not one
                // of the four listed. Such drawings become plain rectangles.
                bool displayTest = false;
                if (fnn.FillImageSource != null)
                {
                    switch (fnn.ObjectOf.typeIndex)
                    {
                        case PhysicalObj.TypeIndexBay: displayTest = displayBays; break;
                        case PhysicalObj.TypeIndexFitting: displayTest = displayFittings; break;
                        case PhysicalObj.TypeIndexPosition: displayTest = displayPositions; break;
                        case 4: displayTest = displayPointOfSales; break;
                    }
                }

                if (displayTest)
                {
                    BitmapSource source;
                    if (includeLabels)
                    {
                        source = FrontOnDrawingExportImage(fnn, multiplyer);
                    }
                    else
                    {
                        source = fnn.FillImageSource;
                    }
                    // Position images are turned by Orientation % 4 quarter turns. A negative
                    // orientation gives a negative remainder, which matches no case and so leaves
                    // the image unrotated.
                    if (source != null && fnn.ObjectOf.typeIndex == PhysicalObj.TypeIndexPosition && ((PositionObj)(fnn.ObjectOf)).Orientation % 4 != 0)
                    {
                        switch (((PositionObj)(fnn.ObjectOf)).Orientation % 4)
                        {
                            case 1: source = ImageManipulation.Rotate90(source); break;
                            case 2: source = ImageManipulation.Rotate180(source); break;
                            case 3: source = ImageManipulation.Rotate270(source); break;
                        }
                    }
                    // If no image could be produced, a rectangle is drawn instead, with fill,
                    // border colour and a border width scaled by the same factor.
                    if (source == null)
                    {
                        AddRectangleToSlide(slide, rectX, rectY, rectWidth, rectHeight, ColorToPPTHex(fnn.ColourColor), ColorToPPTHex(fnn.BorderColourColor), Convert.ToInt32(fnn.BorderThickness * multiplyer), 0);
                    }
                    else
                    {
                        AddImageToSlide(slide, source, rectX, rectY, rectWidth, rectHeight);
                    }
                }
                else
                {
                    AddRectangleToSlide(slide, rectX, rectY, rectWidth, rectHeight, ColorToPPTHex(fnn.ColourColor), ColorToPPTHex(fnn.BorderColourColor), Convert.ToInt32(fnn.BorderThickness * multiplyer), 0);
                }

                n++;
                // Progress advances once per 20 drawings by 20/count/plnCount. For example, 100
                // drawings and 2 planograms give five steps of 0.1, which is 0.5 per planogram.
                // Any remainder under 20 adds nothing.
                if (n % 20 == 0) { MainWindow.SharedApp.Main.IncrementProgressBar(20d / f.Count / visualExport.plnCount); }
            }

            // The label mode comes from the first "PositionLabels" specification with a value, or
            // defaults to "IfNoImage". "Never" skips labels, "Always" labels every position, and
            // any other value skips positions that already show an image.
            string labels = Specifications.Any(sp => sp.String1 == "PositionLabels" && !string.IsNullOrEmpty(sp.String2)) ? Specifications.First(sp => sp.String1 == "PositionLabels" && !string.IsNullOrEmpty(sp.String2)).String2 : "IfNoImage";
            if (labels != "Never")
            {
                foreach (FrontOnDrawingObj fn in planogram.FrontOnDrawings.Where(fn => fn.facingType == -1 && fn.ObjectOf.typeIndex == PhysicalObj.TypeIndexPosition))
                {
                    // A position is skipped only when position images are being displayed and one
                    // of its front-on drawings has a fill image. With "NoPositionImages" set,
                    // every position gets a label.
                    if (displayPositions && labels != "Always")
                    {
                        if (((PositionObj)(fn.ObjectOf)).frontOnDrawings.Any(fn => fn != null && fn.FillImageSource != null)) { continue; }
                    }
                    // The label box is 95% of the drawing in each direction and inset by 2.5% on
                    // each side: 1/40 of the width on the left, and a top edge at 97.5% of the
                    // height.
                    rectX = Convert.ToInt64(left0 + fn.X * multiplyer + fn.Width * multiplyer / 40);
                    rectWidth = Convert.ToInt64(fn.Width * multiplyer * .95);
                    rectY = Convert.ToInt64(bottomRack - (fn.Y + .975 * fn.Height) * multiplyer);
                    rectHeight = Convert.ToInt64(fn.Height * multiplyer * .95);

                    AddStringToSlide(fn.Label, slide, rectX, rectY, rectWidth, rectHeight, 1200, fn.LabelColour == "Black", true, "Center");
                }
            }
        }

        private BitmapSource MakeExportImage (FrontOnDrawingObj frontOnDrawing, double frontDrawingScaling)
        {
            if (frontOnDrawing.FillImageSource == null)
            {
                return null;
            }
            // The target size is the drawing's scaled extent divided by 9525. The ratios are how
            // many whole source pixels fit into one target unit, with a minimum of 1. A
            // 400-pixel-high image over a target of 90 gives floor(4.44) = 4.
            double hsrc = frontOnDrawing.Height * frontDrawingScaling / 9525d;
            double wsrc = frontOnDrawing.Width * frontDrawingScaling / 9525d;
            int hratio = Math.Max(1, (int)(Math.Floor(frontOnDrawing.FillImageSource.PixelHeight / hsrc)));
            int wratio = Math.Max(1, (int)(Math.Floor(frontOnDrawing.FillImageSource.PixelWidth / wsrc)));
            // When neither side can be reduced by a whole factor, the original bitmap is returned
            // unchanged.
            if (hratio == 1 && wratio == 1)
            {
                return frontOnDrawing.FillImageSource;
            }
            else
            {
                return ImageManipulation.IntegralFractionScale(frontOnDrawing.FillImageSource, hratio, wratio);
            }
        }

        private int FrontSideToImageSide(FrontOnDrawingObj frontOnDrawing)
        {
            // Side values 0 to 4 map to the StandardImage members; any other value maps to 0.
            switch (frontOnDrawing.side)
            {
                case 0: return (int)StandardImage.UP;
                case 1: return (int)StandardImage.FRONT;
                case 2: return (int)StandardImage.LEFT;
                case 3: return (int)StandardImage.RIGHT;
                case 4: return (int)StandardImage.BACK;
                default: return 0;
            }
        }

        private BitmapSource FrontOnDrawingExportImage(FrontOnDrawingObj frontOnDrawing, double frontDrawingScaling)
        {
            if (frontOnDrawing.ObjectOf.typeIndex == (int)PlanogramStateObj.TypeIndexOptions.Position)
            {
                PositionObj position = (PositionObj)(frontOnDrawing.ObjectOf);
                ProductObj product = position.Product;

                double hsrc = frontOnDrawing.Height * frontDrawingScaling / 9525d;
                double wsrc = frontOnDrawing.Width * frontDrawingScaling / 9525d;

                // The facing type selects the merch style and orientation. These, with the image
                // side, form the key into the product's Images dictionary.
                string merchStyle = position.FacingTypeMerchStyle(frontOnDrawing.facingType);
                int imageSide = FrontSideToImageSide(frontOnDrawing);
                string name0 = imageSide.ToString();
                int rotation = (position.FacingTypeOrientation(frontOnDrawing.facingType) % 4);
                BitmapSource src = null;
                // For unrotated facings, a stored image is tried first and then its
                // "mock"-prefixed variant. Rotated facings always go through RotatedImage. If none
                // is found the result is null, and the caller draws a rectangle.
                if (rotation == 0 && product.Images.ContainsKey(merchStyle + name0))
                {
                    src = product.Images[merchStyle + name0];
                }
                else if (rotation == 0 && product.Images.ContainsKey("mock" + merchStyle + name0))
                {
                    src = product.Images["mock" + merchStyle + name0];
                }
                else
                {
                    src = product.RotatedImage(merchStyle, imageSide, rotation);
                }
                if (src == null)
                {
                    return null;
                }
                // These ratios use the same formula as MakeExportImage, so the cache key describes
                // exactly the image that call would build from FillImageSource.
                int hratio = Math.Max(1, (int)(Math.Floor(frontOnDrawing.FillImageSource.PixelHeight / hsrc)));
                int wratio = Math.Max(1, (int)(Math.Floor(frontOnDrawing.FillImageSource.PixelWidth / wsrc)));
                // The key joins style, side, rotation and both ratios; for example, ratios 4 and 3
                // end the key with "_4_3". Drawings of the same product at the same scale share
                // one scaled bitmap.
                string name2 = merchStyle + name0 + rotation.ToString() + "_" + hratio.ToString() + "_" + wratio.ToString();
                // The cache dictionary on the product is created on first use and persists on the
                // product between calls.
                if (product.exportImages == null)
                {
                    product.exportImages = new Dictionary<string, BitmapSource>();
                }
                if (product.exportImages.ContainsKey(name2))
                {
                    return product.exportImages[name2];
                }
                BitmapSource bsrc = MakeExportImage(frontOnDrawing, frontDrawingScaling);
                product.exportImages.Add(name2, bsrc);
                return bsrc;                
            }
            // Drawings that are not positions are scaled on every call without caching.
            return MakeExportImage(frontOnDrawing, frontDrawingScaling);
        }

        private void AddImageToPage(PdfPage pdfPage, XGraphics xGraphics, BitmapSource bitmapSource, double rx, double ry, double rw, double rh)
        {
            XRect xr = new XRect(rx, ry, rw, rh);
            // The bitmap is encoded to PNG in memory and the stream is rewound, so XImage reads it
            // from the start.
            MemoryStream memoryStream = new MemoryStream();
            PngBitmapEncoder pngBitmapEncoder = new PngBitmapEncoder();
            pngBitmapEncoder.Frames.Add(BitmapFrame.Create(bitmapSource));
            pngBitmapEncoder.Save(memoryStream);
            memoryStream.Position = 0;
            XImage xImage = XImage.FromStream(memoryStream);
            xGraphics.DrawImage(xImage, xr);
        }

        private void AddImageToSlide(Slide slide, BitmapSource bitmapSource, long offsetX, long offsetY, long extentX, long extentY)
        {
            // Each call adds a new PNG image part to the slide, even for a bitmap that was added
            // before.
            ImagePart imagePart = slide.SlidePart.AddImagePart(ImagePartType.Png);
            PngBitmapEncoder pngBitmapEncoder = new PngBitmapEncoder();
            BitmapFrame bitmapFrame = BitmapFrame.Create(bitmapSource);
            pngBitmapEncoder.Frames.Add(bitmapFrame);
            using (MemoryStream memoryStream = new MemoryStream())
            {
                pngBitmapEncoder.Save(memoryStream);
                // FeedData reads from the stream's current position, so the stream is rewound
                // after encoding.
                memoryStream.Position = 0;
                imagePart.FeedData(memoryStream);
            }
            DocumentFormat.OpenXml.Presentation.Picture picture = new DocumentFormat.OpenXml.Presentation.Picture();
            // The shape id is the current number of shape-tree children minus one. The aspect lock
            // only restricts later editing; the extents passed in set the displayed size.
            picture.NonVisualPictureProperties = new DocumentFormat.OpenXml.Presentation.NonVisualPictureProperties(
                new DocumentFormat.OpenXml.Presentation.NonVisualDrawingProperties() { Name = "Picture", Id = (uint)slide.CommonSlideData.ShapeTree.ChildElements.Count - 1 },
                new DocumentFormat.OpenXml.Presentation.NonVisualPictureDrawingProperties(new DocumentFormat.OpenXml.Drawing.PictureLocks() { NoChangeAspect = true }),
                new ApplicationNonVisualDrawingProperties());
            DocumentFormat.OpenXml.Presentation.BlipFill blipFill = new DocumentFormat.OpenXml.Presentation.BlipFill();
            // The blip refers to the image part through its relationship id in this slide part.
            // The stretch with a fill rectangle makes the image fill the picture's extents.
            Blip blip = new Blip() { Embed = slide.SlidePart.GetIdOfPart(imagePart) };
            DocumentFormat.OpenXml.Drawing.Stretch stretch = new DocumentFormat.OpenXml.Drawing.Stretch(new FillRectangle());
            blipFill.Append(blip);
            blipFill.Append(stretch);
            picture.Append(blipFill);
            picture.ShapeProperties = new DocumentFormat.OpenXml.Presentation.ShapeProperties();
            // Offset and extents are the slide coordinates computed by the callers.
            picture.ShapeProperties.Transform2D = new Transform2D(
                new DocumentFormat.OpenXml.Drawing.Offset() { X = offsetX, Y = offsetY },
                new DocumentFormat.OpenXml.Drawing.Extents() { Cx = extentX, Cy = extentY });
            picture.ShapeProperties.Append(new PresetGeometry()
            {
                Preset = DocumentFormat.OpenXml.Drawing.ShapeTypeValues.Rectangle
            });
            // Appending last puts the picture above every earlier shape on the slide.
            slide.CommonSlideData.ShapeTree.Append(picture);
        }

        private string ColorToPPTHex(System.Windows.Media.Color color)
        {
            // The result is six uppercase hex digits in RRGGBB order with alpha dropped; for
            // example, R=255, G=128, B=0 gives "FF8000".
            return color.R.ToString("X2") + color.G.ToString("X2") + color.B.ToString("X2");
        }
    }
}
