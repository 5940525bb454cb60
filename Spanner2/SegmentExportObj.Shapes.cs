/*
 * Draws a segment's rectangles, text and sloping shelves, either as OpenXML presentation shapes on
 * a slide or as PdfSharp drawing on a PDF page. The short overloads read styling from
 * Specifications, where String1 names a setting and String2 holds its value. They also convert the
 * x, y, x2 and y2 bounds, given as percentages of the page, into slide units or PDF points. They
 * then pass plain numbers, colours and flags to the overloads that build or draw the shape. Colour
 * strings are parsed with WPF's ColorConverter, and defaults stand in when an entry is missing,
 * empty or rejected. The shelf method instead takes a FittingObj and builds a turned quadrilateral
 * from its size and angle.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Presentation;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Pdf;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Media;
using Color = System.Windows.Media.Color;
using Shape = DocumentFormat.OpenXml.Presentation.Shape;
using ShapeProperties = DocumentFormat.OpenXml.Presentation.ShapeProperties;
using ShapeStyle = DocumentFormat.OpenXml.Presentation.ShapeStyle;
using TextBody = DocumentFormat.OpenXml.Presentation.TextBody;

namespace Spanner2
{
    public partial class SegmentExportObj : INotifyPropertyChanged
    {
        /// <summary>
        /// Method to add rectangle to slide
        /// </summary>
        /// <param name="slide"></param>
        /// <param name="offsetX"></param>
        /// <param name="offsetY"></param>
        /// <param name="extentX"></param>
        /// <param name="extentY"></param>
        /// <param name="fill"></param>
        /// <param name="outline"></param>
        /// <param name="thickness"></param>
        /// <param name="rotation"></param>
        private void AddRectangleToSlide(DocumentFormat.OpenXml.Presentation.Slide slide, long offsetX, long offsetY, long extentX, long extentY, string fill, string outline, int thickness, double rotation = 0)
        {
            // Create a new Shape (rectangle)

            var shape = slide.CommonSlideData.ShapeTree.AppendChild(new Shape());

            // Set the shape properties (geometry, fill, outline)
            shape.ShapeProperties = new ShapeProperties(
                new Transform2D(
                    new Offset { X = offsetX, Y = offsetY },   // Position: X, Y
                    new Extents { Cx = extentX, Cy = extentY })); // Size: Width, Height
            // Rotation arrives in degrees, and OpenXML stores angles in 60000ths of a degree, so
            // 12.5 becomes 750000. The default of 0 leaves the shape unrotated.
            shape.ShapeProperties.Transform2D.Rotation = (int)Math.Round(rotation * 60000);
            shape.ShapeProperties.Append(new DocumentFormat.OpenXml.Drawing.PresetGeometry
            { Preset = ShapeTypeValues.Rectangle});
            // A null or empty fill gives a transparent interior. Any other value is written as a
            // six-digit RRGGBB hex string, in the form the slide wrapper below produces.
            if (string.IsNullOrEmpty(fill))
            {
                shape.ShapeProperties.Append(new NoFill());  // No fill

            }
            else
            {
                shape.ShapeProperties.Append(new SolidFill()
                {
                    RgbColorModelHex = new RgbColorModelHex()
                    {
                        Val = fill

                    }
                }); // Solid fill
            }
            // Only the line width, in EMUs, is set on the shape itself. The border colour is
            // carried by the style's line reference further down.
            shape.ShapeProperties.Append(new Outline()
            {
                Width = thickness
            });

            // The id comes from the shape tree's child count after the append, minus one. A tree
            // holding three children once this shape is added gives id 2.
            shape.NonVisualShapeProperties = new DocumentFormat.OpenXml.Presentation.NonVisualShapeProperties(
    new DocumentFormat.OpenXml.Presentation.NonVisualDrawingProperties
    {
        Id = (UInt32Value)(uint)(slide.CommonSlideData.ShapeTree.ChildElements.Count - 1),  // ID for the shape
        Name = "Shape"      // Name for the shape
    },
    new DocumentFormat.OpenXml.Presentation.NonVisualShapeDrawingProperties(
        new ShapeLocks { NoGrouping = true } // Shape locks to prevent grouping
    ),
    new ApplicationNonVisualDrawingProperties()
);

            // The text body holds one empty run in a centred paragraph, so the shape carries a
            // blank text area.
            shape.TextBody = new TextBody(
            new BodyProperties(),
             new ListStyle(),
            new Paragraph(
                new DocumentFormat.OpenXml.Drawing.Run(
                    new DocumentFormat.OpenXml.Drawing.Text()
                )
            )
            {
                ParagraphProperties = new DocumentFormat.OpenXml.Drawing.ParagraphProperties()
                {
                    Alignment = TextAlignmentTypeValues.Center
                }
            }
        );

         

            // Line reference index 2 carries the outline colour as explicit RGB. The fill, effect
            // and font references point at theme accent and light colours, while the explicit fill
            // or no-fill appended above sits on the shape properties.
            shape.ShapeStyle = new ShapeStyle()
            {
                LineReference = new LineReference()
                { Index = (uint)2,
                  RgbColorModelHex = new RgbColorModelHex()
                {
                    Val = outline
                } }, // Border color

                FillReference = new FillReference()
                {
                    Index = (uint)(
    1
    ), SchemeColor = new SchemeColor()
                {
                    Val = SchemeColorValues.Accent1
                } }, // Shape fill color
                EffectReference = new EffectReference() { Index = (uint)(
        0
        ), SchemeColor = new SchemeColor()
                {
                    Val = SchemeColorValues.Accent1
                } },
                FontReference = new FontReference()
                { Index = FontCollectionIndexValues.Minor, SchemeColor = new SchemeColor { Val = SchemeColorValues.Light1 } }
            };
        }

    

        /// <summary>
        /// Method to add a rectangle to a pdf page
        /// </summary>
        /// <param name="pdfPage"></param>
        /// <param name="xGraphics"></param>
        private void AddRectangleToPage(PdfPage pdfPage, XGraphics xGraphics)
        {
           
            
            // Each flag is set only when its entry exists and holds a non-empty value. The flags
            // are fixed before parsing, so a value that fails to parse still draws, using the
            // white or black fallback.
            bool toFill = false;
            bool toOutline = false;
            Color fillColour; Color outlineColour;
            if (Specifications.Any(sp => sp.String1 == "Fill") && !string.IsNullOrEmpty(Specifications.First(sp => sp.String1 == "Fill").String2))
            {
                toFill = true;
            } if (Specifications.Any(sp => sp.String1 == "Outline") && !string.IsNullOrEmpty(Specifications.First(sp => sp.String1 == "Outline").String2))
            {
                toOutline = true;
            }
            try
            {
                // ConvertFromString accepts colour names such as "Red" and hex such as
                // "#FF336699", and it throws on anything else, which the catch turns into opaque
                // white.
                if (toFill)
                {
                    fillColour = (Color)ColorConverter.ConvertFromString(Specifications.First(sp => sp.String1 == "Fill").String2);
                }
                else { fillColour = Color.FromArgb(255, 255, 255, 255); }
            }
            catch
            {
                fillColour = Color.FromArgb(255, 255, 255, 255);
            }
            try
            {
                // An outline value that does not parse still draws, in opaque black.
                if (toOutline)
                {
                    outlineColour = (Color)ColorConverter.ConvertFromString(Specifications.First(sp => sp.String1 == "Outline").String2);
                }
                else { outlineColour = Color.FromArgb(255, 0, 0, 0); }

            }
            catch
            {
                outlineColour = Color.FromArgb(255, 0, 0, 0);
            }
            // Thickness is in points. A missing, empty or unparsable value keeps 1.
            double thickness = 1;
            if (Specifications.Any(sp => sp.String1 == "Thickness"))
            {
                if (!string.IsNullOrEmpty(Specifications.First(sp => sp.String1 == "Thickness").String2))
                {
                    double nbr;
                    if (double.TryParse(Specifications.First(sp => sp.String1 == "Thickness").String2, NumberStyles.Any, CultureInfo.InvariantCulture, out nbr))
                    {
                        thickness = nbr;
                    }
                }
            }
            // The bounds are percentages of the page. On a 600-point-wide page, x = 10 and x2 = 30
            // give rx = 60 and rw = 120, and an x2 below x gives a negative width.
            double rx = x * pdfPage.Width.Point / 100;
            double ry = y * pdfPage.Height.Point / 100;
            double rw = (x2 - x) * pdfPage.Width.Point / 100;
            double rh = (y2 - y) * pdfPage.Height.Point / 100;
            AddRectangleToPage(pdfPage, xGraphics, rx, ry, rw, rh, fillColour, outlineColour,toFill,toOutline,thickness);

        }

        /// <summary>
        /// AddRectangleToPage
        /// </summary>
        /// <param name="pdfPage"></param>
        /// <param name="xGraphics"></param>
        /// <param name="rx"></param>
        /// <param name="ry"></param>
        /// <param name="rw"></param>
        /// <param name="rh"></param>
        /// <param name="fillColour"></param>
        /// <param name="outlineColour"></param>
        private void AddRectangleToPage(PdfPage pdfPage, XGraphics xGraphics, double rx, double ry, double rw, double rh, Color fillColour, Color outlineColour, bool toFill, bool toOutline, double thickness = 0)
        {
          
            XRect rectangle = new XRect(rx, ry, rw, rh);
            // The pen and brush stay null when their flag is off, and that choice decides which
            // DrawRectangle overload runs below.
            XPen pen = null;
            if(toOutline)
            {
                // The WPF colour is copied channel by channel, alpha included, into a PdfSharp
                // colour.
                pen = new XPen(new XColor()
                {
                    A = outlineColour.A,
                    R = outlineColour.R,
                    G = outlineColour.G,
                    B = outlineColour.B
                }, thickness);
            }

            XSolidBrush brush = null;
            if(toFill)
            {
                brush = new XSolidBrush(new XColor()
                {
                    A = fillColour.A,
                    R = fillColour.R,
                    G = fillColour.G,
                    B = fillColour.B
                });
            }
            // With both flags set, the rectangle is filled and outlined in one call. With one
            // flag, only that part is drawn, and with neither, nothing reaches the page.
            if(toFill & toOutline && pen!=null && brush != null)
            {
                xGraphics.DrawRectangle(pen, brush, rectangle);
            }
            else if(toOutline && pen != null)
            {
                xGraphics.DrawRectangle(pen, rectangle);

            }
            else if(brush !=null)
            {
                xGraphics.DrawRectangle(brush, rectangle);

            }
           
        }
        /// <summary>
        /// Draws one fitting as a filled quadrilateral with sides of the fitting's depth and
        /// height, turned by its downward angle. x0 and y0 are the page point of the fitting's
        /// base, and scalingFactor converts fitting units to points.
        /// </summary>
        private void AddSlopingShelfToPage(PdfPage pdfPage, XGraphics xGraphics, FittingObj fitting, double x0, double y0, double scalingFactor, string lbl)
        {
           
            XPoint pt1;
            XPoint pt2;
            XPoint pt3;
            XPoint pt4;

            // Page y grows downward, so subtracting scalingFactor times Y lifts the anchor pt4
            // above y0. pt3 lies the depth along (cos, sin) from pt4, pt1 lies the height along
            // (sin, cos), and pt2 adds both. With sin 0.5, cos 0.866, depth 100 and scale 1, pt3
            // sits 86.6 right and 50 lower than pt4, so the front edge runs down to the right.
            if (fitting.AngleDown > 0)
            {
                pt1 = new XPoint(x0 + fitting.Height * scalingFactor * fitting.sinAngleDown, y0 - scalingFactor * fitting.Y + fitting.Height * scalingFactor * fitting.cosAngleDown);
                pt2 = new XPoint(x0+fitting.Height * scalingFactor * fitting.sinAngleDown + fitting.Depth * scalingFactor * fitting.cosAngleDown, y0 - fitting.Y * scalingFactor + fitting.Height * scalingFactor * fitting.cosAngleDown + fitting.Depth * scalingFactor * fitting.sinAngleDown);
                pt3 = new XPoint(x0+fitting.Depth * scalingFactor * fitting.cosAngleDown, y0 - fitting.Y * scalingFactor + fitting.Depth * scalingFactor * fitting.sinAngleDown);
                pt4 = new XPoint(x0, y0 - scalingFactor * fitting.Y);

            }
            else
            {
                // For a zero or negative angle, pt1 is the fitting's top, placed above y0. pt2
                // lies the scaled depth from it along (cos, −sin).
                pt1 = new XPoint(x0, y0 - scalingFactor*fitting.TopOfFitting);
                pt2 = new XPoint(x0 + scalingFactor*fitting.Depth * fitting.cosAngleDown, y0 - scalingFactor*fitting.TopOfFitting - scalingFactor * fitting.Depth * fitting.sinAngleDown);
                pt3 = new XPoint(x0 - fitting.Height * scalingFactor * fitting.sinAngleDown + scalingFactor * fitting.Depth * fitting.cosAngleDown, y0 + fitting.TopOfFitting*scalingFactor+fitting.Height * scalingFactor * fitting.cosAngleDown + scalingFactor * fitting.Depth * fitting.sinAngleDown);
                pt4 = new XPoint(x0 - fitting.Height * scalingFactor * fitting.sinAngleDown , y0 +fitting.TopOfFitting * scalingFactor + fitting.Height * scalingFactor * fitting.cosAngleDown);
               
            }
            // The corners are listed in order around the outline, and the polygon closes from pt4
            // back to pt1.
            XPoint[] points = new XPoint[] { pt1, pt2, pt3, pt4 };
            Color fillColour;
            // A body colour that ConvertFromString rejects falls back to slate grey, and a
            // rejected border colour falls back to dim grey.
            try
            {
                fillColour = (Color)ColorConverter.ConvertFromString(fitting.Colour);
               
            }
            catch { fillColour = Colors.SlateGray;}
            Color outlineColour;
            try
            {
                outlineColour = (Color)ColorConverter.ConvertFromString(fitting.BorderColour);
            }
            catch { outlineColour = Colors.DimGray; }
            // outCol carries the fill colour and inCol the border colour, each copied with its
            // alpha.
            var outCol = new XColor()
            {
                A = fillColour.A,
                R = fillColour.R,
                G = fillColour.G,
                B = fillColour.B
            };
            var inCol = new XColor()
            {
                A = outlineColour.A,
                R = outlineColour.R,
                G = outlineColour.G,
                B = outlineColour.B
            };
            XBrush brush = new XSolidBrush(outCol);

            

            // The border width is in fitting units and scales with the drawing, so BorderThickness
            // 0.5 at scalingFactor 4 gives a 2-point pen. A zero or negative thickness draws the
            // fill alone.
            if (fitting.BorderThickness > 0)
            {
                XPen pen = new XPen(inCol, scalingFactor*fitting.BorderThickness);
                xGraphics.DrawPolygon(pen, brush, points, XFillMode.Winding);
            }
            else
            {
                 xGraphics.DrawPolygon(brush, points, XFillMode.Winding);
            }
         
           

        }

        /// <summary>
        /// This is the slide counterpart of the parameterless page rectangle. It reads the same
        /// Specifications entries and percentage bounds, but turns colours into RRGGBB hex strings
        /// and sizes into whole slide units.
        /// </summary>
        private void AddRectangleToSlide(DocumentFormat.OpenXml.Presentation.Slide slide)
        {
            // The bounds are percentages of visualExport.pageX and pageY. With pageX 1000000, x =
            // 25 and x2 = 75 give offsetX 250000 and extentX 500000, and Convert.ToInt64 rounds to
            // the nearest whole unit.
            long offsetX = Convert.ToInt64(x * visualExport.pageX / 100);
            long offsetY = Convert.ToInt64(y * visualExport.pageY / 100);

            long extentX = Convert.ToInt64((x2 - x) * visualExport.pageX / 100);
            long extentY = Convert.ToInt64((y2 - y) * visualExport.pageY / 100);
            // The fill stays empty, and the shape transparent, when the entry is missing, empty or
            // rejected by ColorConverter. The PDF path instead draws white for a rejected value.
            var fill = string.Empty;
            if (Specifications.Any(sp => sp.String1 == "Fill")) 
            { 
                if(!string.IsNullOrEmpty(Specifications.First( sp=> sp.String1 == "Fill").String2)) { 
                    try
                    {

                        var colour = System.Windows.Media.ColorConverter.ConvertFromString(Specifications.First(sp => sp.String1 == "Fill").String2);
                        if (colour is Color)
                        {
                            Color c = (Color)colour;
                            // Alpha is dropped, so "#80FF0000" and "Red" both become FF0000.
                            fill = c.R.ToString("X2")+c.G.ToString("X2")+c.B.ToString("X2");
                        }
                    }
                    catch { } 
                } 
            }
            // The default outline is 6480 EMUs, while a given thickness in points is multiplied by
            // 12700, so 1.5 becomes 19050.
            int thickness = 36*180;
            if (Specifications.Any(sp => sp.String1 == "Thickness"))
            {
                if (!string.IsNullOrEmpty(Specifications.First(sp => sp.String1 == "Thickness").String2))
                {
                    double nbr;
                    if(double.TryParse(Specifications.First(sp => sp.String1 == "Thickness").String2, NumberStyles.Any, CultureInfo.InvariantCulture, out nbr))
                    {
                        // Convert.ToInt32 rounds the product, so 0.75 points gives 9525. An
                        // unparsable value keeps the default width.
                        thickness = Convert.ToInt32(nbr * 12700);
                    }
                }
            }
            // The outline defaults to black and keeps that value when the entry is missing, empty
            // or rejected.
            string outline = "000000";
         
            if (Specifications.Any(sp => sp.String1 == "Outline"))
            {

                if (!string.IsNullOrEmpty(Specifications.First(sp => sp.String1 == "Outline").String2))
                {
                    try
                    {
                        
                        var colour = System.Windows.Media.ColorConverter.ConvertFromString(Specifications.First(sp=> sp.String1 == "Outline").String2);
                        if(colour is Color)
                        {
                            Color c = (Color)colour;
                            // Each channel is written as two uppercase hex digits, giving the form
                            // the shape overload puts into RgbColorModelHex.
                            outline = c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2");

                        }
                    }
                    catch { }
                }
            }
            // Rotation is always 0 on this path.
            AddRectangleToSlide(slide, offsetX, offsetY, extentX, extentY, fill, outline, thickness, 0);
        }
      

      

        /// <summary>
        /// Uses XTextFormatter, which breaks s over as many lines as fit the rectangle's width, in
        /// Arial at fntSz. The text is black or white only, with no alignment or bold choice.
        /// </summary>
        private void AddFormattedStringToPage(string s, PdfPage pdfPage, XGraphics xGraphics,
            double rx, double ry, double rw, double rh, double fntSz, bool isBlack)
        {

            var tf = new XTextFormatter(xGraphics);
            XFont font = new XFont("Arial", fntSz);
            // Define the rectangle where the text should be drawn
            XRect rect = new XRect(rx, ry, rw, rh);

            XBrush brush;
            if (isBlack)
            {
                brush = XBrushes.Black;
            }
            else
            {
                brush = XBrushes.White;
            }

            // Draw the string within the specified rectangle
            tf.DrawString(s, font, brush, rect);
        }
        private void AddStringToPage(string s, PdfPage pdfPage, XGraphics xGraphics)
        {
            // The font size defaults to 10 points. A missing, unparsable, zero or negative
            // FontSize keeps 10.
            double fontsize = 10;
            var fs = Specifications.FirstOrDefault(sp => sp.String1 == "FontSize");
            double fsn;
            if(fs!= null && double.TryParse(fs.String2, NumberStyles.Any, CultureInfo.InvariantCulture, out fsn))
            {
                if(fsn > 0)
                {
                    fontsize = fsn;
                }
            }


            // Bold is switched on by the mere presence of a "Bold" entry, and its value is never
            // read.
            bool bold = Specifications.Any(sp => sp.String1 == "Bold");
            string stringFormat = "Center";

            if (Specifications.Any(sp => sp.String1 == "TextAlignment"))
            {
                if (!string.IsNullOrEmpty(Specifications.First(sp => sp.String1 == "TextAlignment").String2))
                {
                    // The alignment text is passed on unchecked, and the final overload decides
                    // what it means.
                    stringFormat = Specifications.First(sp => sp.String1 == "TextAlignment").String2;
                }
            }
            // This uses the same percentage-to-point conversion as the page rectangle.
            double rx = x * pdfPage.Width.Point / 100;
            double ry = y * pdfPage.Height.Point / 100;
            double rw = (x2 - x) * pdfPage.Width.Point / 100;
            double rh = (y2 - y) * pdfPage.Height.Point / 100;
            // The text stays black when the Colour entry is missing, empty or rejected by
            // ColorConverter.
            Color colour = Colors.Black;
            if (Specifications.Any(sp => sp.String1 == "Colour"))
            {
                if (!string.IsNullOrEmpty(Specifications.First(sp => sp.String1 == "Colour").String2))
                {
                    try
                    {
                        var colourAttempt = ColorConverter.ConvertFromString(Specifications.First( sp=> sp.String1 == "Colour").String2);
                        if(colourAttempt is Color)
                        {
                            colour = (Color)colourAttempt;
                        }
                    }
                    catch { }
                }
            }
            AddStringToPage(s, pdfPage, xGraphics, rx, ry, rw, rh, fontsize, bold, stringFormat, colour);
        }

        private void AddStringToPage(string s, PdfPage pdfPage, XGraphics xGraphics, double rx, double ry, double rw, double rh, double fntSz)
        {
            // Plain list text: regular, left aligned, black.
            AddStringToPage(s, pdfPage, xGraphics, rx, ry, rw, rh, fntSz, false, "Left", Colors.Black);
        }
        private void AddStringToPage(string s, PdfPage pdfPage, XGraphics xGraphics, double rx, double ry, double rw, double rh, double fntSz, bool isBold, string stringFormat, Color colour)
        {
           
            XStringFormat xStringFormat;
            // Matching is exact and case-sensitive. "Left" and "Right" align to that side, while
            // anything else, including "left" or "Centre", centres horizontally. Every choice
            // centres the text vertically in the rectangle.
            switch (stringFormat)
            {
                case "Left":
                    xStringFormat = XStringFormats.CenterLeft;
                    break;
                case "Right":
                    xStringFormat = XStringFormats.CenterRight;
                    break;
                default:
                    xStringFormat = XStringFormats.Center;
                    break;
            }

         
                // Alpha is copied, so a semi-transparent colour string gives semi-transparent
                // text.
                var xColour = new XColor
                {
                    A = colour.A,
                    R = colour.R,
                    G = colour.G,
                    B = colour.B
                };
            XFont font = new XFont("Arial", fntSz, isBold ?  XFontStyleEx.Bold : XFontStyleEx.Regular);
            XRect rectangle = new XRect(rx, ry, rw, rh);
            

            // DrawString with a rectangle and format places a single line, so text wider than the
            // rectangle is not wrapped, unlike AddFormattedStringToPage.
            xGraphics.DrawString(s, font, new XSolidBrush(xColour), rectangle, xStringFormat);
        }
    }
    }
