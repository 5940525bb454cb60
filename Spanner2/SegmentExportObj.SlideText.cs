/*
 * Places a segment's text on a PowerPoint slide as a rectangle shape, and sends the segment's
 * positions to either a PDF page or a slide. The short AddStringToSlide turns the percentage
 * bounds x, y, x2 and y2 into absolute coordinates with visualExport.pageX and pageY. It reads the
 * FontSize, TextAlignment and Wrap entries of Specifications and passes everything to the longer
 * overload, which builds the OpenXML shape. AddPositionsToPage and AddPositionsToSlide both call
 * AddPositionsList with nulls for the output they do not use, and fall back to their input when it
 * returns another type.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using Shape = DocumentFormat.OpenXml.Presentation.Shape;
using ShapeProperties = DocumentFormat.OpenXml.Presentation.ShapeProperties;
using NonVisualShapeProperties = DocumentFormat.OpenXml.Presentation.NonVisualShapeProperties;
using NonVisualDrawingProperties = DocumentFormat.OpenXml.Presentation.NonVisualDrawingProperties;
using NonVisualShapeDrawingProperties = DocumentFormat.OpenXml.Presentation.NonVisualShapeDrawingProperties;
using ShapeStyle = DocumentFormat.OpenXml.Presentation.ShapeStyle;
using TextBody = DocumentFormat.OpenXml.Presentation.TextBody;
using Text = DocumentFormat.OpenXml.Drawing.Text;

namespace Spanner2
{
    public partial class SegmentExportObj : INotifyPropertyChanged
    {
        #region methods

        private void AddStringToSlide(string s, Slide slide)
        {
            // x, y, x2 and y2 are percentages of the page, so x = 25 with pageX = 1000000 gives
            // 250000. Offset and Extents are read as EMU, so pageX and pageY must hold the slide
            // size in EMU when this runs.
            long offsetX = Convert.ToInt64(x * visualExport.pageX / 100);
            long offsetY = Convert.ToInt64(y * visualExport.pageY / 100);
            // Width and height come from the difference between the far and near corners.
            long extentX = Convert.ToInt64((x2 - x) * visualExport.pageX / 100);
            long extentY = Convert.ToInt64((y2 - y) * visualExport.pageY / 100);

            // Run font sizes are in hundredths of a point, so 1800 is 18 pt.
            int fontSize = 1800;

            StringStringObj fontSizeObj = Specifications.FirstOrDefault(sp => sp.String1 == "FontSize");

            // Only a positive number parsed with the invariant culture replaces the default. A
            // value of 12.5 becomes 1250, while text that does not parse, zero or a missing entry
            // keep 1800.
            if (fontSizeObj is not null && double.TryParse(fontSizeObj.String2, NumberStyles.Any,
                    CultureInfo.InvariantCulture, out double fontSizeDouble) && fontSizeDouble > 0)
            {
                fontSize = (int)Math.Round(fontSizeDouble * 100);
            }

            string textAlignment = "Center";

            // A null or empty value keeps Center. Any other string is passed on and mapped in the
            // overload.
            if (Specifications.Any(sp => sp.String1 == "TextAlignment"))
            {
                if (!string.IsNullOrEmpty(
                        Specifications.First(sp => sp.String1 == "TextAlignment")
                            .String2)) textAlignment = Specifications.First(sp => sp.String1 == "TextAlignment").String2;
            }

            // Text is always dark here. Wrapping turns on when any Wrap entry exists, whatever its
            // value.
            AddStringToSlide(s, slide, offsetX, offsetY, extentX, extentY, fontSize, true,
                Specifications.Any(sp => sp.String1 == "Wrap"), textAlignment);
        }

        private void AddStringToSlide(string s, Slide slide, long offsetX, long offsetY, long extentX, long extentY,
            int fontSize, bool isBlack = true, bool wrap = false, string textAlignment = "Left")
        {
            // The shape is appended first, so the child count used for the Id below already
            // includes it.
            Shape shape = slide.CommonSlideData.ShapeTree.AppendChild(new Shape());

            shape.ShapeProperties = new ShapeProperties();

            shape.ShapeProperties.Transform2D = new Transform2D()
            {
                Offset = new Offset()
                {
                    X = offsetX,
                    Y = offsetY
                },
                Extents = new Extents()
                {
                    Cx = extentX,
                    Cy = extentY
                }
            };

            shape.ShapeProperties.Append(new PresetGeometry()
            {
                Preset = ShapeTypeValues.Rectangle
            });

            shape.ShapeProperties.Append(new NoFill());

            // Outline width is in EMU, and 6480 EMU is about half a point.
            shape.ShapeProperties.Append(new Outline()
            {
                Width = 6480
            });

            var nonVisualShapeProperties = new NonVisualShapeProperties();

            // Count is taken after the append, so Count minus one equals the number of children
            // the tree had before this shape.
            nonVisualShapeProperties.Append(new NonVisualDrawingProperties()
            {
                Id = Convert.ToUInt32(slide.CommonSlideData.ShapeTree.ChildElements.Count - 1),
                Name = "Shape"
            });

            nonVisualShapeProperties.Append(new NonVisualShapeDrawingProperties(new ShapeLocks()
            {
                NoGrouping = true
            }));

            nonVisualShapeProperties.Append(new ApplicationNonVisualDrawingProperties());

            shape.NonVisualShapeProperties = nonVisualShapeProperties;

            var run = new Run(new Text
            {
                Text = s
            });

            // RunProperties goes in at index 0 because the schema requires it before the text
            // element in a run.
            run.InsertAt(new RunProperties
                {
                    FontSize = fontSize,
                    Language = CultureInfo.CurrentCulture.IetfLanguageTag,
                    Dirty = false
                }, 0);

            // Zero insets let the text use the whole rectangle, and the anchor centres it
            // vertically.
            var bodyProperties = new BodyProperties
            {
                LeftInset = 0,
                RightInset = 0,
                TopInset = 0,
                BottomInset = 0,
                Wrap = wrap ? TextWrappingValues.Square : TextWrappingValues.None,
                Anchor = TextAnchoringTypeValues.Center
            };

            // 360000 EMU make one centimetre, so this is the box area in square centimetres.
            double area = Convert.ToDouble(shape.ShapeProperties.Transform2D.Extents.Cy.Value) *
                          Convert.ToDouble(shape.ShapeProperties.Transform2D.Extents.Cx.Value) / Math.Pow(360000, 2);

            // Longer strings in smaller boxes get a smaller FontScale, which is in thousandths of
            // a percent and capped at 100000. For example, fontSize 1800 with 1000 characters in a
            // 10 cm by 5 cm box gives sqrt(1800*1800*1000/50), about 8050. Then 350000000 / 8050
            // gives about 43478, which is roughly 43%. With 100 characters the result passes the
            // cap and stays at 100%. LineSpaceReduction 20000 lets lines close up by 20%.
            var normalAutoFit = new NormalAutoFit
            {
                LineSpaceReduction = 20000,
                FontScale = Convert.ToInt32(Math.Min(100000,
                    (int)(350000000 /
                          Math.Sqrt((double)fontSize * fontSize * s.Length / area))))
            };

            bodyProperties.Append(normalAutoFit);

            TextAlignmentTypeValues textAlignmentValue;

            // Only the exact, case-sensitive names Left, Right and Justified are recognised.
            // Anything else, including lower-case variants, centres the paragraph.
            if (textAlignment == "Left")
            {
                textAlignmentValue = TextAlignmentTypeValues.Left;
            }
            else if (textAlignment == "Right")
            {
                textAlignmentValue = TextAlignmentTypeValues.Right;
            }
            else if (textAlignment == "Justified")
            {
                textAlignmentValue = TextAlignmentTypeValues.Justified;
            }
            else
            {
                textAlignmentValue = TextAlignmentTypeValues.Center;
            }

            shape.TextBody = new TextBody(bodyProperties, new ListStyle(), new Paragraph(run)
            {
                ParagraphProperties = new ParagraphProperties
                {
                    Alignment = textAlignmentValue
                }
            });

            // The line uses a fixed black RGB colour, and fill and effect refer to the theme's
            // Accent1, but the explicit NoFill and Outline in ShapeProperties take precedence over
            // these references. The font colour follows isBlack: Dark1 when true, Light1 when
            // false.
            shape.ShapeStyle = new ShapeStyle
            {
                LineReference = new LineReference
                {
                    Index = 0U,
                    RgbColorModelHex = new RgbColorModelHex
                    {
                        Val = "000000"
                    }
                },
                FillReference = new FillReference
                {
                    Index = 1U,
                    SchemeColor = new SchemeColor
                    {
                        Val = SchemeColorValues.Accent1
                    }
                },
                EffectReference = new EffectReference
                {
                    Index = 0U,
                    SchemeColor = new SchemeColor
                    {
                        Val = SchemeColorValues.Accent1
                    }
                },
                FontReference = isBlack
                    ? new FontReference
                    {
                        Index = FontCollectionIndexValues.Minor,
                        SchemeColor = new SchemeColor
                        {
                            Val = SchemeColorValues.Dark1
                        }
                    }
                    : new FontReference
                    {
                        Index = FontCollectionIndexValues.Minor,
                        SchemeColor = new SchemeColor
                        {
                            Val = SchemeColorValues.Light1
                        }
                    }
            };
        }

        /// <summary>
        /// Returns the page and graphics that drawing should continue on. These can differ from the
        /// inputs when AddPositionsList hands back a new tuple.
        /// </summary>
        public Tuple<PdfPage, XGraphics> AddPositionsToPage(PdfDocument pdfDocument, PdfPage pdfPage, XGraphics xGraphics,
            Tuple<PlanogramObj, int, int> planBaysTuple)
        {
            // Get page size in PDF Points.
            visualExport.pageX = pdfPage.Width.Point;
            // With pageX and pageY set here, later percentage conversions for this segment work in
            // PDF points.
            visualExport.pageY = pdfPage.Height.Point;

            // Add object to page.
            object currentObj = AddPositionsList(pdfDocument, pdfPage, xGraphics, null, null, planBaysTuple);

            // Any other result, including null, means the original page and graphics are still
            // current.
            if (currentObj is Tuple<PdfPage, XGraphics> currentTuple)
            {
                return currentTuple;
            }

            return new Tuple<PdfPage, XGraphics>(pdfPage, xGraphics);
        }

        public Slide AddPositionsToSlide(Slide slide, PresentationPart presentationPart,
            Tuple<PlanogramObj, int, int> planBaysTuple)
        {
            // Add object to slide.
            object currentObj = AddPositionsList(null, null, null, slide, presentationPart, planBaysTuple);

            // A Slide returned by AddPositionsList replaces the input slide. Anything else leaves
            // the input slide current.
            if (currentObj is Slide currentObjSlide)
            {
                return currentObjSlide;
            }

            return slide;
        }

        #endregion
    }
}
