/*
 * Lays out a table of planogram positions, either on PDF pages through PdfSharp or on PowerPoint
 * slides through OpenXml, depending on whether a slide is passed in. AddPositionsList reads the
 * Specifications to set the font size, the line height and the columns: reflected PositionObj or
 * ProductObj properties, a barcode, a main image or a classification heading. It then filters the
 * positions to the requested bays and groups them by export bay and then by fitting. It draws a
 * heading row, a description line per fitting and one striped row per position, starting a new
 * page or slide when space runs out or the bay changes. The segment's x, x2, y and y2 are
 * percentages of visualExport.pageX and pageY. The helpers below build the cell text, the fitting
 * lines and the heading rows, and the method returns the last page or slide so drawing can
 * continue on it.
 */
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.Json.Serialization;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Spanner2
{
    public partial class SegmentExportObj : INotifyPropertyChanged
    {
        public object AddPositionsList(PdfDocument pdfDocument, PdfPage pdfPage, XGraphics xGraphics,
                                        Slide slide, PresentationPart presentationPart, Tuple<PlanogramObj, int, int> planBaysTuple)
        {
            // Font sizes are kept in hundredths of a point; the PDF path divides by 100 before
            // building an XFont, so the 900 default gives 9pt.
            int fontSize = (slide == null ? 900 : 1200);  // MeasureString doesn't work as the font size increases above 16
            double fontSize1;
            // The first FontSize specification with a value overrides the default, given in
            // points: "10.5" becomes 1050. Unparsable or non-positive values leave the default in
            // place.
            if (Specifications.Any(sp => sp.String1 == "FontSize" && !string.IsNullOrEmpty(sp.String2)))
            {
                if (double.TryParse(Specifications.First(sp => sp.String1 == "FontSize" && !string.IsNullOrEmpty(sp.String2)).String2, 
                         NumberStyles.Any, CultureInfo.InvariantCulture, out fontSize1) && fontSize1 > 0)
                {
                    fontSize = (int)Math.Round(fontSize1 * 100);
                }
            }
            // 127 is the EMU count per hundredth of a point (12700 EMU per point), so this gives
            // one and a half times the font height in slide units: 1200 gives 228600.
            double lineHeight = 1.5 * 127 * fontSize;
            // A LineHeight specification replaces the derived height with its value times 100, in
            // the same units as the default, before the PDF scaling below.
            if (Specifications.Any(sp => sp.String1 == "LineHeight" && !string.IsNullOrEmpty(sp.String2)))
            {
                if (double.TryParse(Specifications.First(sp => sp.String1 == "LineHeight" && !string.IsNullOrEmpty(sp.String2)).String2, 
                         NumberStyles.Any, CultureInfo.InvariantCulture, out fontSize1) && fontSize1 > 0)
                {
                    lineHeight = (int)Math.Round(fontSize1*100);
                }
            }

            // PDF drawing uses different units from slides, so the slide-unit height is scaled
            // down: the 900 default gives 171450 / 15000 = 11.43.
            if (slide == null)
            {
                lineHeight = lineHeight / 15000;
            }

            // One tuple per column: Item1 is the reflected property or null; Item2 is the kind
            // ("Position", "Product", "MainImage", "Barcode" or "Classification n"); Item3 is text
            // that the heading row shows when it is non-empty; Item4 is the column width in page
            // units.
            List<Tuple<PropertyInfo, string, string, double>> positionProperties = new List<Tuple<PropertyInfo, string, string, double>>();
            // XSpent adds up column widths as percentages of the page, in the same units as x2 -
            // x, so image, barcode and property columns are only added while they still fit inside
            // the segment.
            double XSpent = 0;
            double lineWidth = x2 - x;
            // The page that holds this segment; its other segments are redrawn on every extra PDF
            // page the list spills onto.
            ObservableCollection<SegmentExportObj> parent =  visualExport.Pages.FirstOrDefault(pg => pg.Contains(this));

            double fontSizeSpecification;
            bool alternate = true;
            // Each remaining specification names a column as "Name" or "Name:format" in String1,
            // with its width as a percentage of page width in String2. For example, "Height:0.0"
            // with "10" gives the Height property, the text "0.0" and a width of 10% of pageX.
            foreach (StringStringObj spec in Specifications)
            {
                // Empty entries, the FontSize and LineHeight settings, and widths that fail to
                // parse or are zero or negative produce no column.
                if (string.IsNullOrEmpty(spec.String1) || string.IsNullOrEmpty(spec.String2) ||
                    spec.String1 == "FontSize" || spec.String1 == "LineHeight" ||
                    !double.TryParse(spec.String2, NumberStyles.Any, CultureInfo.InvariantCulture, out fontSizeSpecification) || 
                    fontSizeSpecification <= 0)
                    continue;

                string[] subStrings = spec.String1.Split(":");
                string formatting = (subStrings.Length < 2 ? string.Empty : subStrings[1]);
                // PositionObj is searched first. A name it lacks, or ID, is looked up on
                // ProductObj instead, so an ID column shows the product's ID.
                PropertyInfo propertyInfo = typeof(PositionObj).GetProperty(subStrings[0]);
                string type;
                if (propertyInfo == null || propertyInfo.Name == "ID")
                {
                    propertyInfo = typeof(ProductObj).GetProperty(subStrings[0]);
                    type = "Product";
                }
                else
                {
                    type = "Position";
                }
            
                // MainImage and Barcode are tested before the general property case, so they
                // become image columns even when a property of that name was found by reflection.
                if (spec.String1 == "MainImage" && XSpent + fontSizeSpecification <= lineWidth)
                {
                    positionProperties.Add(new Tuple<PropertyInfo, string, string, double>(null, "MainImage", SpannerLanguage.Image, fontSizeSpecification * visualExport.pageX / 100));
                    XSpent += fontSizeSpecification;
                }
                else if (spec.String1 == "Barcode" && XSpent + fontSizeSpecification <= lineWidth)
                {
                    positionProperties.Add(new Tuple<PropertyInfo, string, string, double>(null, "Barcode", formatting, fontSizeSpecification * visualExport.pageX / 100));
                    XSpent += fontSizeSpecification;
                }
                else if (propertyInfo != null &&XSpent + fontSizeSpecification <= lineWidth)
                {
                    positionProperties.Add(new Tuple<PropertyInfo, string, string, double>(propertyInfo, type, formatting, fontSizeSpecification * visualExport.pageX / 100));
                    XSpent += fontSizeSpecification;
                }
                else if (propertyInfo == null && planBaysTuple != null && planBaysTuple.Item1 != null && 
                    planBaysTuple.Item1.Doc != null && planBaysTuple.Item1.Doc.ClassificationHeadings.Contains(spec.String1))
                {
                    positionProperties.Add(new Tuple<PropertyInfo, string, string, double>
                        (null, "Classification " + planBaysTuple.Item1.Doc.ClassificationHeadings.IndexOf(spec.String1).ToString(), 
                        spec.String1, fontSizeSpecification * visualExport.pageX / 100));
                    XSpent += fontSizeSpecification;
                }
            }

            // Available height in page units: y2 - y is a percentage of pageY.
            double contentHeight = (double)(y2-y)*visualExport.pageY/100;
            // The line height is capped so at least three lines fit (the heading, a fitting
            // description and one position row): a content height of 300 with lines of 120 gives
            // lines of 100.
            if (lineHeight*3 > contentHeight)
            {
                lineHeight = contentHeight/3;
            }

            // ySpent is the vertical offset from yPos of the next line to draw; it starts below
            // the heading row.
            double ySpent = lineHeight;
            if (planBaysTuple != null && planBaysTuple.Item1 != null)
            {
                PlanogramObj planogram = planBaysTuple.Item1;
                int bayIndex = planBaysTuple.Item2;
                int bayCount = planBaysTuple.Item3;
                // The bay count is clamped to the bays that exist: with 5 bays, index 3 and count
                // 4, the count becomes 2.
                if (bayIndex + bayCount > planogram.Bays.Count)
                {
                    bayCount = planogram.BaysCount - bayIndex;
                }
                // X span covered by the selected bays, used to choose positions by their midpoint.
                long startX = planogram.Bays[bayIndex].X;
                long endX = planogram.Bays[bayIndex + bayCount - 1].X2;
                IEnumerable<PositionObj> orders = planogram.Fittings.SelectMany(ft => ft.Positions);
                List<PositionObj> positions;
                
                // An end of the range that lies at the first or last bay is left open, so
                // positions whose midpoint lies past the planogram's outer edges are still listed.
                // Interior ends use the bay X bounds: start inclusive, end exclusive.
                if (bayIndex == 0 && bayCount == planogram.Bays.Count)
                {
                    positions = orders.ToList();
                }
                else if (bayIndex == 0)
                {
                    positions = orders.Where(psn => psn.MidX < endX).ToList();
                }
                else if (bayIndex + bayCount == planogram.Bays.Count)
                {
                    positions = orders.Where(psn => psn.MidX >= startX).ToList();
                }
                else
                {
                    positions = orders.Where(psn => psn.MidX >= startX && psn.MidX < endX).ToList();
                }

                // Positions are grouped by ExportBayIndex and then by fitting, and the bay groups
                // are ordered by index. ExportBayIndex must be a valid index into Bays, because it
                // is used to read the bay's X.
                var exportData = positions.GroupBy(psn => psn.ExportBayIndex).
                                                         Select(fn => new
                                                            { bayIndex = fn.Key, export = fn.GroupBy(fn2 => fn2.Fitting).Select(fn3 => new 
                                                            { fitting = fn3.Key, positions = fn3.ToList(), x = Math.Max(fn3.Key.X, planogram.Bays[fn.Key].X) }).ToList() }
                                                            ).OrderBy(fn => fn.bayIndex).ToList();

                bool bottom2Top = (Spanner2.Properties.Settings.Default.FittingsNumbering == "Bottom2Top");

                // With no positions in range, nothing is drawn, not even the heading row, and the
                // incoming page or slide is returned.
                if (positions.Count > 0)
                {
                    // The segment's top-left corner converted from percentages to page units.
                    double xPos = (x * visualExport.pageX / 100);
                    double yPos = (y * visualExport.pageY / 100);

                    if (slide == null)
                    {
                        AddHeadingsToPositionListExportPage(pdfPage, xGraphics, positionProperties,
                                                    xPos, yPos, lineHeight, fontSize);
                    }
                    else
                    {
                        AddHeadingsToPositionListExport(slide, positionProperties,
                                                    Convert.ToInt64(xPos), Convert.ToInt64(yPos), Convert.ToInt64(lineHeight), fontSize);
                    }

                    // Tracks which bay group the current page or slide belongs to. It starts on
                    // the first group so that the first bay does not force a page break.
                    var currentNewPageBay = exportData.FirstOrDefault();
                    foreach (var exportBayFittings in exportData)
                    {
                        // Fittings are numbered in this order: by ascending Y when the setting is
                        // Bottom2Top, otherwise by descending Y, with ties broken by X. The index
                        // in this list becomes the fitting's number in its description.
                        var exportFittings = exportBayFittings.export.
                            OrderBy(exp => (bottom2Top ? exp.fitting.Y : -exp.fitting.Y)).ThenBy(exp => exp.fitting.X).ToList();
                        foreach (var exportFitting in exportFittings)
                        {
                            // ySpent is above one line only once something has been drawn under
                            // the heading, so a blank gap line separates fittings but the first
                            // fitting on a page sits right under the heading.
                            if (ySpent > lineHeight)
                            {
                                ySpent += lineHeight;
                            }
                        
                            // A new page or slide starts when fewer than two lines remain (a
                            // description plus one row) or when the bay group has changed, so each
                            // bay begins on its own page.
                            if (contentHeight - ySpent < lineHeight*2 || 
                                (currentNewPageBay != null && currentNewPageBay != exportBayFittings))
                            {   // there's not enough space for another line - add new page
                                currentNewPageBay = exportBayFittings;
                                // The tuple carries the current group's bay index, so the other
                                // segments redrawn on the new page show that bay.
                                Tuple<PlanogramObj, int, int> planBayTuple = new Tuple<PlanogramObj, int, int>
                                                        (planBaysTuple.Item1, exportBayFittings.bayIndex, planBaysTuple.Item3);
                                if (slide == null)
                                {
                                    pdfPage = pdfDocument.AddPage();
                                    xGraphics = XGraphics.FromPdfPage(pdfPage);
                                    // Orientation comes from a "Landscape" suffix and the size
                                    // from the first word of PageSize, such as "Letter Landscape";
                                    // any unrecognised size becomes A4.
                                    pdfPage.Orientation = (visualExport.PageSize.EndsWith("Landscape") ? PageOrientation.Landscape : PageOrientation.Portrait);
                                    switch (visualExport.PageSize.Split(" ")[0].ToLower())
                                    {
                                        case "a3":
                                            pdfPage.Size = PageSize.A3;
                                            break;
                                        case "a5":
                                            pdfPage.Size = PageSize.A5;
                                            break;
                                        case "letter":
                                            pdfPage.Size = PageSize.Letter;
                                            break;
                                        case "foolscap":
                                            pdfPage.Size = PageSize.Foolscap;
                                            break;
                                        default:
                                            pdfPage.Size = PageSize.A4;
                                            break;
                                    }
                                    if (parent != null)
                                    {
                                        foreach (SegmentExportObj itm in parent.Where(itm => itm.Type != "Positions"))  // add other stuff on page for each bay fitting list
                                            itm.AddSegmentToPage(pdfPage, xGraphics, planBayTuple);
                                    }
                                    AddHeadingsToPositionListExportPage(pdfPage, xGraphics, positionProperties,
                                            xPos, yPos, lineHeight, fontSize);
                                }
                                else
                                {
                                    // The finished slide is saved before the new one replaces the
                                    // local reference; the last slide is the one handed back to
                                    // the caller.
                                    slide.Save();
                                    slide = AddNewSlideInPositionsListExport(presentationPart, planBayTuple);
                                    AddHeadingsToPositionListExport(slide, positionProperties,
                                            Convert.ToInt64(xPos), Convert.ToInt64(yPos), Convert.ToInt64(lineHeight), fontSize);
                                }
                                // The new page holds only the heading row so far.
                                ySpent = lineHeight;
                            }
                
                            if (slide == null)
                            {
                                AddFittingDescriptionToPositionListExportPage(pdfPage, xGraphics, exportFittings.IndexOf(exportFitting), exportFitting.fitting, 
                                                                              yPos + ySpent, lineHeight, fontSize, false);
                            }
                            else
                            {
                                AddFittingDescriptionToPositionListExport (slide, exportFittings.IndexOf(exportFitting), exportFitting.fitting, 
                                                                           Convert.ToInt64(yPos + ySpent), Convert.ToInt64(lineHeight), fontSize, false);
                            }
                            // Position rows start on the line after the fitting description.
                            ySpent += lineHeight;
                            // Positions within a fitting are listed left to right by X.
                            foreach (PositionObj psn in exportFitting.positions.OrderBy(psn => psn.X).ToList())
                            {
                                // Each row starts drawing cells at the segment's left edge.
                                double xSpent = xPos;
                                // A fitting whose rows overflow continues on a new page or slide.
                                // The heading is repeated and the fitting description is redrawn
                                // with the continued flag on the second line, which is why ySpent
                                // becomes two lines. This break keeps the same bay group.
                                if (contentHeight - ySpent < lineHeight)
                                {   // there's not enough space for another line - add new page
                                    Tuple<PlanogramObj,int,int> planBayTuple = new Tuple<PlanogramObj, int, int>
                                                            (planBaysTuple.Item1, exportBayFittings.bayIndex, planBaysTuple.Item3);
                                    if (slide == null)
                                    {
                                        pdfPage = pdfDocument.AddPage();
                                        xGraphics = XGraphics.FromPdfPage(pdfPage);
                                        pdfPage.Orientation = (visualExport.PageSize.EndsWith("Landscape") ? PageOrientation.Landscape : PageOrientation.Portrait);
                                        switch (visualExport.PageSize.Split(" ")[0].ToLower())
                                        {
                                            case "a3":
                                                pdfPage.Size = PageSize.A3;
                                                break;
                                            case "a5":
                                                pdfPage.Size = PageSize.A5;
                                                break;
                                            case "letter":
                                                pdfPage.Size = PageSize.Letter;
                                                break;
                                            case "foolscap":
                                                pdfPage.Size = PageSize.Foolscap;
                                                break;
                                            default:
                                                pdfPage.Size = PageSize.A4;
                                                break;
                                        }
                                        if (parent != null)
                                        {
                                            foreach (SegmentExportObj itm in parent.Where(itm => itm.Type != "Positions"))  // add other stuff on page for each bay fitting list
                                                itm.AddSegmentToPage(pdfPage, xGraphics, planBayTuple);
                                        }
                                        AddHeadingsToPositionListExportPage(pdfPage, xGraphics, positionProperties,
                                                xPos, yPos, lineHeight, fontSize);
                                        AddFittingDescriptionToPositionListExportPage(pdfPage, xGraphics, exportFittings.IndexOf(exportFitting), exportFitting.fitting, 
                                                                            yPos + lineHeight, lineHeight, fontSize, true);
                                    }
                                    else
                                    {
                                        slide.Save();
                                        slide = AddNewSlideInPositionsListExport(presentationPart, planBayTuple);
                                        AddHeadingsToPositionListExport(slide, positionProperties,
                                                Convert.ToInt64(xPos), Convert.ToInt64(yPos), Convert.ToInt64(lineHeight), fontSize);
                                        AddFittingDescriptionToPositionListExport (slide, exportFittings.IndexOf(exportFitting), exportFitting.fitting, 
                                                Convert.ToInt64(yPos + lineHeight), Convert.ToInt64(lineHeight), fontSize, true);
                                    }
                                    ySpent = (lineHeight * 2);
                                }

                                // Row height starts at one line and grows only when a PDF cell
                                // wraps. The background stripe below is drawn at a single line
                                // height before any wrapping is known.
                                double currentLineHeight = lineHeight;
                                
                                if (slide == null)
                                {
                                    // The stripe spans the total width of all the columns, and its
                                    // colour alternates between rows.
                                    AddRectangleToPage(pdfPage, xGraphics, xSpent, yPos + ySpent, positionProperties.Sum(pp => pp.Item4),
                                                        lineHeight, alternate ? Colors.Gainsboro : Colors.WhiteSmoke, Colors.Gainsboro, true, false);
                                }
                                else
                                {  
                                    AddRectangleToSlide(slide, Convert.ToInt64(xSpent), Convert.ToInt64(yPos + ySpent), Convert.ToInt64(positionProperties.Sum(pp => pp.Item4)),
                                                        Convert.ToInt64(lineHeight), (alternate ? "F0F0F8" : "E0E0F8"), (alternate ? "F0F0F8" : "E0E0F8"), 0);
                                }
                                // The toggle is never reset, so the striping runs on across
                                // fittings and pages.
                                alternate = !alternate;

                                foreach (Tuple<PropertyInfo, string, string, double> positionProperty in positionProperties)
                                {
                                    // PropertyString returns an empty string for image, barcode
                                    // and classification columns, because their Item1 is null.
                                    // Those columns fall through to the branches below, as do
                                    // property columns whose value is empty.
                                    string pString = PropertyString(psn, positionProperty);
                                    if (!string.IsNullOrEmpty(pString))
                                    {
                                        if (slide == null)
                                        {
                                            // Only PDF cells are measured and wrapped. Text wider
                                            // than its column is split on spaces and each word is
                                            // measured with the same font.
                                            if (xGraphics.MeasureString(pString, new XFont("Arial", (double)fontSize / 100)).Width > positionProperty.Item4)
                                            {  // measure width and allow for wrapping 
                                                // split into words and list their widths
                                                List<double> txtWidths = pString.Split(" ").Where(s => s.Length > 0).Select(s => xGraphics.MeasureString(s, new XFont("Arial", (double)fontSize / 100)).Width).ToList();
                                                if (txtWidths.Count > 0)
                                                {
                                                    // Greedy line count. The first word on a line takes
                                                    // its own width; a later word joins the line if the
                                                    // width so far plus its own fits, adding a gap of
                                                    // fontSize/360; otherwise it starts a new line. For
                                                    // example, three 30-wide words in a 70-wide column
                                                    // at 900 run 30, then 62.5, then 92.5 overflows,
                                                    // giving 2 lines.
                                                    int accumulatedLines = 1;
                                                    double lineSpent = 0;
                                                    for (int n = 0; n < txtWidths.Count; n++)
                                                    {
                                                        if (lineSpent == 0)
                                                        {
                                                            lineSpent += txtWidths[n];
                                                        }
                                                        else if (lineSpent + txtWidths[n] <= positionProperty.Item4)
                                                        {
                                                            lineSpent += txtWidths[n] + (double)fontSize / 360;
                                                        }
                                                        else
                                                        {
                                                            lineSpent = txtWidths[n];
                                                            accumulatedLines++;
                                                        }
                                                    }
                                                    // The tallest wrapped cell sets the row height,
                                                    // which is used to advance ySpent after the row.
                                                    if ((accumulatedLines*lineHeight) > currentLineHeight)
                                                    {
                                                        currentLineHeight = (accumulatedLines*lineHeight);
                                                    }
                                                    AddFormattedStringToPage(pString, pdfPage, xGraphics, xSpent, yPos + ySpent, positionProperty.Item4, accumulatedLines * lineHeight, (double)fontSize / 100, true);
                                                }
                                            }
                                            else
                                            {
                                                AddStringToPage(pString, pdfPage, xGraphics, xSpent, yPos + ySpent,
                                                    positionProperty.Item4, lineHeight, (double)fontSize / 100);
                                            }
                                        }
                                        else
                                        {                                        
                                            // On slides, text and image columns are left-aligned
                                            // and other property types are centred; slide cells
                                            // are not measured for wrapping.
                                            string alignment = (positionProperty.Item1 == null || positionProperty.Item1.PropertyType.Name == "String") ? "Left" : "Center";
                                            AddStringToSlide(pString, slide, Convert.ToInt64(xSpent), Convert.ToInt64(yPos + ySpent),
                                                Convert.ToInt64(positionProperty.Item4), Convert.ToInt64(lineHeight), fontSize, true, true, alignment);
                                        }
                                    }
                                    else if (positionProperty.Item2 == "Barcode")
                                    {
                                        // The barcode is built from the product's UPC; a null
                                        // result leaves the cell empty.
                                        BitmapSource barcode = psn.Product.BarcodeImage(20, 4, psn.Product.UPC);
                                        if (barcode != null)
                                        {
                                            if (slide == null)
                                            {
                                                // The barcode is inset by 2.5% of the column width
                                                // on each side and by 10% of the line height at the
                                                // top, filling 95% of the width and 80% of the
                                                // height.
                                                AddImageToPage(pdfPage, xGraphics, barcode, xSpent+(positionProperty.Item4*0.025), 
                                                                        yPos + ySpent+(lineHeight*0.1), positionProperty.Item4*0.95, lineHeight*0.8);
                                            }
                                            else
                                            {
                                                AddImageToSlide(slide, barcode, Convert.ToInt64(xSpent + (positionProperty.Item4 * 0.025)),
                                                                Convert.ToInt64(yPos + ySpent + (lineHeight*0.1)), 
                                                                Convert.ToInt64(positionProperty.Item4 * 0.95), Convert.ToInt64(lineHeight*0.8));
                                            }
                                        }
                                    }
                                    else if (positionProperty.Item2 == "MainImage")
                                    {
                                        BitmapSource mainImage;
                                        if (psn.Product.highlight != null && psn.Product.highlight.smallImages != null && 
                                            psn.Product.highlight.smallImages.ContainsKey("Unit1"))
                                        {
                                            mainImage = psn.Product.highlight.smallImages["Unit1"];  // because it's the best quality
                                        }
                                        else
                                        {
                                            mainImage = psn.Product.MainImage;
                                        }
                                        if (mainImage != null)
                                        {
                                            // The image is fitted inside a box as wide as the
                                            // column and 80% of a line high, keeping its aspect
                                            // ratio.
                                            double imageHeight = lineHeight * 0.8, imageWidth = positionProperty.Item4;
                                            double xShift = 0, yShift = 0;
                                            // want to keep aspect ratio the same for main image
                                            if (mainImage.PixelHeight / imageHeight > (mainImage.PixelWidth / imageWidth))
                                            {
                                                imageWidth = (imageHeight * mainImage.PixelWidth / mainImage.PixelHeight);
                                                xShift = Math.Max(0, (positionProperty.Item4-imageWidth)/2);
    
                                            }
                                            else
                                            {
                                                imageHeight = (imageWidth * mainImage.PixelHeight / mainImage.PixelWidth);
                                                yShift = Math.Max(0, (lineHeight * 0.8 - imageHeight) / 2);
                                            }

                                            if (slide == null)
                                            {
                                                AddImageToPage(pdfPage, xGraphics, mainImage, xSpent + xShift, yPos + ySpent + (lineHeight*0.1) + yShift,
                                                    imageWidth, imageHeight);
                                            }
                                            else
                                            {
                                                AddImageToSlide(slide, mainImage, Convert.ToInt64(xSpent + xShift), 
                                                                Convert.ToInt64(yPos + ySpent + (lineHeight*0.1) + yShift),
                                                                Convert.ToInt64(imageWidth), Convert.ToInt64(imageHeight));
                                            }
                                        }
                                    }
                                    else
                                    {
                                        int n;
                                        // The classification index is read back from
                                        // "Classification n" and checked against the product's own
                                        // Classifications list, so products with fewer entries
                                        // leave the cell blank.
                                        if (positionProperty.Item2.StartsWith("Classification") && int.TryParse(positionProperty.Item2.Split(" ")[1], out n) &&
                                            n > -1 && n < psn.Product.Classifications.Count)
                                        {
                                            string heading = psn.Product.Classifications[n];
                                            if (slide == null)
                                            {
                                                AddStringToPage(heading, pdfPage, xGraphics, xSpent, yPos + ySpent,
                                                    positionProperty.Item4, lineHeight, (double)fontSize / 100);
                                            }
                                            else
                                            {
                                               AddStringToSlide(heading, slide, Convert.ToInt64(xSpent),
                                                Convert.ToInt64(yPos + ySpent), Convert.ToInt64(positionProperty.Item4), 
                                                Convert.ToInt64(lineHeight), fontSize, true, true);
                                            }
                                        }
                                    }
                                    // The x position advances by the column width even for empty
                                    // cells, keeping the columns aligned.
                                    xSpent += positionProperty.Item4;
                                }
                                ySpent += currentLineHeight;
                            }
                        }
                    }
                }
            }
            // The return type is object: a PdfPage and XGraphics tuple for PDF, or the current
            // Slide, so the caller must cast according to the path it chose.
            if (slide == null)
            {
                return new Tuple<PdfPage, XGraphics>(pdfPage, xGraphics);
            }
            else
            {
                return slide;
            }
        }

        /// <summary>
        /// Turns a reflected column value into cell text. It reads the property from the position
        /// when Item2 is "Position" and from the position's product otherwise. A long is treated as
        /// a measurement and converted to physical units; an int and a double use ToString; strings
        /// pass through. A null or any other type, and a column without a property or kind, gives
        /// an empty string, which leaves the cell blank in AddPositionsList.
        /// </summary>
        public string PropertyString(PositionObj position, Tuple<PropertyInfo, string, string, double> propertyTuple)
        {
            if (propertyTuple.Item1 == null) return string.Empty;

            if (string.IsNullOrEmpty(propertyTuple.Item2))
                return string.Empty;

            object theResult;
            if (propertyTuple.Item2 == "Position")
                theResult = propertyTuple.Item1.GetValue(position);
            else
                theResult = propertyTuple.Item1.GetValue(position.Product);

            if (theResult == null)
            {
                return string.Empty;
            }
            else if (theResult is string)
            {
                return (string)theResult;
            }
            else if (theResult is int)
            {
                return ((int)(theResult)).ToString();
            }
            else if (theResult is long l)
            {
                return MainWindow.SharedApp.SpannerMeasurementToPhysicalMeasurement(l);
            }
            else if (theResult is double)
            {
                return ((double)theResult).ToString();
            }
            return string.Empty;
        }

        /// <summary>
        /// Writes the slide line that introduces a fitting across the full segment width at the
        /// segment's left edge. The text is the translated fitting type, the 1-based number taken
        /// from indx, "at Y=" with the fitting's height in physical units, the notch when
        /// NotchIndex is zero or more, and a continued marker when the fitting resumes after a
        /// break.
        /// </summary>
        public void AddFittingDescriptionToPositionListExport(Slide slide, int indx, FittingObj fitting, long yPos, long lineHeight, int fontSize, bool continued)
        {
            long xPos = Convert.ToInt64(x * visualExport.pageX / 100);
            long lineWidth = Convert.ToInt64((x2 - x) * visualExport.pageX / 100);
            string description = MainWindow.SharedApp.LanguageSubstitution(fitting.FittingType) + " "
                               + (indx+1).ToString() + " " + SpannerLanguage.at + " Y= "
                               + MainWindow.SharedApp.SpannerMeasurementToPhysicalMeasurement(fitting.Y);
            int notchIndex = fitting.NotchIndex;
            if (notchIndex >= 0)
            {
                description += " " + SpannerLanguage.Notch + ": " + notchIndex.ToString();
            }
            if (continued)
            {
                description += " " + SpannerLanguage.Continued;
            }
            AddStringToSlide(description, slide, xPos, yPos, lineWidth, lineHeight, fontSize, true);
        }

        /// <summary>
        /// PDF counterpart of the slide fitting line: the same text built from the fitting, with
        /// positions kept as doubles in page units and the font size converted from hundredths to
        /// points.
        /// </summary>
        public void AddFittingDescriptionToPositionListExportPage(PdfPage pdfPage, XGraphics xGraphics, int indx, FittingObj fitting, double yPos, double lineHeight, int fontSize, bool continued)
        {
            double xPos = x * visualExport.pageX / 100;
            double lineWidth = (x2 - x) * visualExport.pageX / 100;

            string description = MainWindow.SharedApp.LanguageSubstitution(fitting.FittingType) + " "
                               + (indx + 1).ToString() + " " + SpannerLanguage.at + " Y= "
                               + MainWindow.SharedApp.SpannerMeasurementToPhysicalMeasurement(fitting.Y);
            int notchIndex = fitting.NotchIndex;
            if (notchIndex >= 0)
            {
                description += " " + SpannerLanguage.Notch + ": " + notchIndex.ToString();
            }
            if (continued)
            {
                description += " " + SpannerLanguage.Continued;
            }
            AddStringToPage(description, pdfPage, xGraphics, xPos, yPos,
                            lineWidth, lineHeight, (double)fontSize / 100);
        }

        /// <summary>
        /// Draws the heading row for the slide output: a filled rectangle per column with its title
        /// inset by 36000 units, each column placed right after the previous one, using the same
        /// widths as the data rows.
        /// </summary>
        public void AddHeadingsToPositionListExport(Slide slide, List<Tuple<PropertyInfo, string, string, double>> positionProperties,
                                                    long xStart, long yPos, long lineHeight, int fontSize)
        {
            long xPos = xStart;
            foreach (Tuple<PropertyInfo, string, string, double> positionProperty in positionProperties)
            {
                AddRectangleToSlide(slide, xPos, yPos, Convert.ToInt64(positionProperty.Item4), lineHeight, "012030", "FFFFFF", 7200);
                string pString;
                // Item3 takes priority, so a formatting suffix, a classification name or the image
                // label becomes the heading. A barcode column without formatting gets the barcode
                // label, and other columns without a property get no text.
                if (positionProperty.Item3.Length > 0)
                {
                    pString = positionProperty.Item3;
                }
                else if (positionProperty.Item1 == null)
                {
                    if (positionProperty.Item2 == "Barcode")
                        pString = SpannerLanguage.Barcode;
                    else
                        pString = string.Empty;
                }
                else if (positionProperty.Item1.Name == "ID" || positionProperty.Item1.Name == "UPC")
                {
                    pString = positionProperty.Item1.Name;
                }
                else
                {
                    // The property name goes through SpaceByCapitals and is split on spaces, and
                    // each word is wrapped in brackets before LanguageSubstitution, so a result of
                    // "Unit Width" is passed as "[Unit] [Width]".
                    string[] pSstrings = SpannerFunctions.SpaceByCapitals(positionProperty.Item1.Name).Split(" ");
                    pString = MainWindow.SharedApp.LanguageSubstitution(string.Join(" ", pSstrings.Select(fn => "[" + fn + "]").ToArray()));
                }
                AddStringToSlide(pString, slide, (xPos + 36000), yPos, Convert.ToInt64(positionProperty.Item4),
                                 lineHeight, fontSize, false, true);
                xPos += Convert.ToInt64(positionProperty.Item4);

            }
        }
    }
}
