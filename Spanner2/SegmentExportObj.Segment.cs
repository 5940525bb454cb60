using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace Spanner2
{
    /// <summary>
    /// One segment of an export page: its type (Rect, Text, Name, BaysDescription,
    /// FileNameAndPath, Date, Bays, SideView, 2DView, 3DView or Positions), the area it takes as
    /// percentages of the page (x to x2 across, y to y2 down) and its specifications (name and
    /// value pairs). It is kept in its export's setting as
    /// type|x|x2|y|y2|specification count|name|value|...
    /// </summary>
    public partial class SegmentExportObj : INotifyPropertyChanged
    {
        private string type = "Rect";
        private double x, x2 = 100, y, y2 = 100;
        private readonly VisualExportObj visualExport;

        public ObservableCollection<StringStringObj> Specifications { get; } = new ObservableCollection<StringStringObj>();

        public SegmentExportObj(VisualExportObj export)
        {
            visualExport = export;
        }

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public string Type { get => type; set { type = value; NotifyPropertyChanged(); } }
        public double X { get => x; set { x = value; NotifyPropertyChanged(); } }
        public double X2 { get => x2; set { x2 = value; NotifyPropertyChanged(); } }
        public double Y { get => y; set { y = value; NotifyPropertyChanged(); } }
        public double Y2 { get => y2; set { y2 = value; NotifyPropertyChanged(); } }

        /// <summary>The text that a text-like segment shows for a planogram and its bay range.</summary>
        public string SegmentText(Tuple<PlanogramObj, int, int> planBays)
        {
            PlanogramObj planogram = planBays?.Item1;
            switch (type)
            {
                case "Text":
                    // "[Word]" tokens are translated into the current language.
                    return MainWindow.SharedApp.LanguageSubstitution(Specifications.FirstOrDefault(sp => sp.String1 == "Text")?.String2 ?? string.Empty);
                case "Name":
                    return planogram?.Name ?? string.Empty;
                case "BaysDescription":
                    if (planogram == null || planogram.Bays.Count == 0) return string.Empty;
                    int first = planBays.Item2 + 1;
                    int last = Math.Min(planogram.Bays.Count, planBays.Item2 + Math.Max(1, planBays.Item3));
                    return (first == last ? first.ToString() : first + " - " + last) + " / " + planogram.Bays.Count;
                case "FileNameAndPath":
                    return planogram?.Doc?.filePath ?? string.Empty;
                case "Date":
                    return DateTime.Now.ToString("d", CultureInfo.CurrentCulture);
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Draws this segment on a PDF page for a planogram's bays. A positions list can run over
        /// several pages.
        /// </summary>
        public void AddSegmentToPage(PdfPage pdfPage, XGraphics xGraphics, Tuple<PlanogramObj, int, int> planBays)
        {
            visualExport.pageX = pdfPage.Width.Point;
            visualExport.pageY = pdfPage.Height.Point;
            PlanogramObj planogram = planBays?.Item1;
            switch (type)
            {
                case "Rect":
                    AddRectangleToPage(pdfPage, xGraphics);
                    break;
                case "Text":
                case "Name":
                case "BaysDescription":
                case "FileNameAndPath":
                case "Date":
                    AddStringToPage(SegmentText(planBays), pdfPage, xGraphics);
                    break;
                case "Bays":
                    if (planogram != null) AddBays(pdfPage, xGraphics, null, planogram, planBays.Item2, planBays.Item3);
                    break;
                case "SideView":
                    if (planogram != null) AddSideViewToPage(pdfPage, xGraphics, planogram, planBays.Item2);
                    break;
                case "2DView":
                    if (planogram != null) Add2DViewToPage(pdfPage, xGraphics, planogram);
                    break;
                case "3DView":
                    if (planogram != null) Add3DViewToPage(pdfPage, xGraphics, planogram);
                    break;
                case "Positions":
                    // The list adds pages of its own as it runs over, each with the page's other
                    // segments.
                    if (planogram != null && pdfPage.Owner != null) AddPositionsToPage(pdfPage.Owner, pdfPage, xGraphics, planBays);
                    break;
            }
        }

        /// <summary>
        /// Draws this segment on a slide for a planogram's bays. A positions list can run over
        /// several slides.
        /// </summary>
        public void AddSegmentToSlide(Slide slide, Tuple<PlanogramObj, int, int> planBays)
        {
            PlanogramObj planogram = planBays?.Item1;
            switch (type)
            {
                case "Rect":
                    AddRectangleToSlide(slide);
                    break;
                case "Text":
                case "Name":
                case "BaysDescription":
                case "FileNameAndPath":
                case "Date":
                    AddStringToSlide(SegmentText(planBays), slide);
                    break;
                case "Bays":
                    if (planogram != null) AddBaysToSlide(slide, planogram, planBays.Item2, planBays.Item3);
                    break;
                case "SideView":
                    if (planogram != null) AddSideViewToSlide(slide, planogram, planBays.Item2);
                    break;
                case "2DView":
                    if (planogram != null) Add2DViewToSlide(slide, planogram);
                    break;
                case "3DView":
                    if (planogram != null) Add3DViewToSlide(slide, planogram);
                    break;
                case "Positions":
                    PresentationPart presentationPart = slide.SlidePart?.GetParentParts().OfType<PresentationPart>().FirstOrDefault();
                    if (planogram != null && presentationPart != null) AddPositionsToSlide(slide, presentationPart, planBays);
                    break;
            }
        }
    }
}
