/*
 * Builds pieces of a positions-list export. One method draws a PDF heading row of dark cells
 * holding white text that is shrunk to fit each cell. Another adds a presentation slide and
 * redraws on it every other segment on this segment's export page. The last serialises the
 * segment's settings as one pipe-delimited string.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Media;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using PdfSharp.Drawing;
using PdfSharp.Pdf;


namespace Spanner2 {
    public partial class SegmentExportObj : INotifyPropertyChanged {

        /// <summary>
        /// Each tuple gives a property (Item1), a key (Item2), fixed text (Item3) and a cell width
        /// (Item4). Cells are placed left to right from xStart.
        /// </summary>
        public void AddHeadingsToPositionListExportPage(PdfPage pdfPage, XGraphics xGraphics, List<Tuple<PropertyInfo, string, string, double>> positionProperties, double xStart, double yPos, double lineHeight, int fontSize) {
            double xPos = xStart;
            foreach (Tuple<PropertyInfo, string, string, double> positionProperty in positionProperties) {
                AddRectangleToPage(pdfPage, xGraphics, xPos, yPos, positionProperty.Item4, lineHeight, Color.FromArgb(255, 16, 32, 48), Colors.Black, true, false, 0d);
                string text;
                // Non-empty fixed text takes priority over any text derived from the property.
                if (positionProperty.Item3.Length > 0) {   //String
                    text = positionProperty.Item3;
                } else {
                    if (positionProperty.Item1 == null) {  //Not a valid position property
                        if (positionProperty.Item2 == "Barcode") {   //Barcode.  Hard-coded
                            text = SpannerLanguage.Barcode;
                        } else {
                            text = string.Empty;
                        }
                    } else if (positionProperty.Item1.Name == "ID" || positionProperty.Item1.Name == "UPC") {  //Heading should not be translated
                        text = positionProperty.Item1.Name;
                    } else {
                        // Each word is wrapped in brackets before language substitution, so the
                        // words Shelf and Depth become "[Shelf] [Depth]".
                        string[] PropNameArray = SpannerFunctions.SpaceByCapitals(positionProperty.Item1.Name).Split(" ");
                        text = MainWindow.SharedApp.LanguageSubstitution(string.Join(" ", PropNameArray.Select(fn => "[" + fn + "]")));//Position Property
                    }
                }
                XSize headingSize = xGraphics.MeasureString(text, new XFont("Arial", fontSize / 100.0));
                double scale;
                if (headingSize.Width <= positionProperty.Item4) {   //Text is not too wide for cell
                    scale = fontSize / 100.0;
                } else {   //Text is too wide for cell
                    // The font scale shrinks in proportion to the overflow: a cell width of 50,
                    // fontSize 800 and a measured width of 100 give a scale of 0.01*50*800/100 =
                    // 4, half the normal 8.
                    scale = 0.01 * positionProperty.Item4 * fontSize / headingSize.Width;
                }
                AddStringToPage(text, pdfPage, xGraphics, xPos + 1, yPos, positionProperty.Item4, lineHeight, scale, true, "Left", Colors.White);
                xPos += positionProperty.Item4;
            }
        }

        public Slide AddNewSlideInPositionsListExport(PresentationPart presentationPart, Tuple<PlanogramObj, int, int> planBays) {
            //Add new slide
            Slide newSlide = visualExport.AddSlide(presentationPart);
            // If no page contains this segment, the slide is returned without any segments added.
            var segPage = visualExport.Pages.FirstOrDefault(pg => pg.Contains(this));
            if (segPage != null) {
                foreach (var seg in segPage) {
                    // This is a reference comparison, so only this exact segment is skipped.
                    if ((object)seg != (object)this) {
                        seg.AddSegmentToSlide(newSlide, planBays);
                    }
                }
            }
            return newSlide;
        }

        public string SettingsString() {
            // The order is type|x|x2|y|y2|count followed by String1|String2 pairs, using invariant
            // culture. With no specifications the string ends in "|0|".
            return type + "|" + x.ToString(CultureInfo.InvariantCulture) + "|" + x2.ToString(CultureInfo.InvariantCulture) + "|" + y.ToString(CultureInfo.InvariantCulture) + "|" + y2.ToString(CultureInfo.InvariantCulture) + "|" + 
                Specifications.Count.ToString() + "|" + string.Join("|", Specifications.Select(sp => sp.String1 + "|" + sp.String2));
        }
    }
}
