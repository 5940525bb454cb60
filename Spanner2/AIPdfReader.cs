using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using System.IO;
using System.Text;

namespace Spanner2
{
    /// <summary>
    /// Reads a PDF for the AI's GetPDFData tool, through PDFsharp: what each page holds, and its text.
    /// Pages are pictured from the images embedded in them: PDFsharp draws no page, and no PDF renderer is
    /// rebuilt here, so RenderPages is a plain stand-in that hands on each page's largest embedded JPEG.
    /// </summary>
    public static class AIPdfReader
    {
        /// <summary>Per page of the range (1-based "1,3,5-7", "*" or blank for all): the characters of text, the images and the annotations it holds.</summary>
        public static string GetDataTypes(string filePath, string pages)
        {
            using PdfDocument document = PdfReader.Open(filePath, PdfDocumentOpenMode.Import);
            List<int> range = PageRange(pages, document.PageCount, out string note);
            List<string> lines = new List<string> { $"PDF '{Path.GetFileName(filePath)}': {document.PageCount} pages." + (note != null ? " " + note : string.Empty), "Page\tText characters\tImages\tAnnotations" };
            foreach (int page in range)
            {
                PdfPage pdfPage = document.Pages[page - 1];
                lines.Add($"{page}\t{PageText(pdfPage).Count(c => !char.IsWhiteSpace(c))}\t{PageImages(pdfPage).Count}\t{pdfPage.Annotations.Count}");
            }
            return string.Join("\n", lines);
        }

        /// <summary>The text of each page of the range, each page after a "--- Page n ---" line.</summary>
        public static string GetText(string filePath, string pages)
        {
            using PdfDocument document = PdfReader.Open(filePath, PdfDocumentOpenMode.Import);
            List<int> range = PageRange(pages, document.PageCount, out string note);
            StringBuilder text = new StringBuilder($"PDF '{Path.GetFileName(filePath)}': {document.PageCount} pages." + (note != null ? " " + note : string.Empty));
            foreach (int page in range)
                text.Append($"\n--- Page {page} ---\n").Append(PageText(document.Pages[page - 1]).Trim());
            return text.ToString();
        }

        /// <summary>
        /// A picture of each page of the range, at most maxParts of them, the longest side at most maxDimension pixels: the page's
        /// largest embedded JPEG image, as JPEG. Pages with none are named in rangeNote.
        /// </summary>
        public static List<(int page, byte[] bytes, string mediaType, int w, int h)> RenderPages(string filePath, string pages, int maxDimension, int maxParts, out int pageCount, out string? rangeNote)
        {
            var rendered = new List<(int page, byte[] bytes, string mediaType, int w, int h)>();
            using PdfDocument document = PdfReader.Open(filePath, PdfDocumentOpenMode.Import);
            pageCount = document.PageCount;
            List<int> range = PageRange(pages, pageCount, out rangeNote);
            List<int> without = new List<int>();
            foreach (int page in range)
            {
                if (rendered.Count >= maxParts)
                {
                    rangeNote = (rangeNote != null ? rangeNote + " " : string.Empty) + $"Only the first {maxParts} pictured pages are given; ask for the rest with Pages.";
                    break;
                }
                byte[]? jpeg = PageImages(document.Pages[page - 1]).Where(img => img.Elements.GetName("/Filter") == "/DCTDecode" && img.Stream?.Value != null)
                    .OrderByDescending(img => (long)img.Elements.GetInteger("/Width") * img.Elements.GetInteger("/Height")).Select(img => img.Stream.Value).FirstOrDefault();
                using SkiaSharp.SKBitmap? source = jpeg == null ? null : SkiaSharp.SKBitmap.Decode(jpeg);
                if (source == null)
                {
                    without.Add(page);
                    continue;
                }
                double scale = Math.Min(1.0, (double)maxDimension / Math.Max(source.Width, source.Height));
                int w = Math.Max(1, (int)Math.Round(source.Width * scale)), h = Math.Max(1, (int)Math.Round(source.Height * scale));
                using SkiaSharp.SKBitmap bitmap = scale < 1.0 ? source.Resize(new SkiaSharp.SKImageInfo(w, h), new SkiaSharp.SKSamplingOptions(SkiaSharp.SKCubicResampler.Mitchell)) : source.Copy();
                using SkiaSharp.SKData data = SkiaSharp.SKImage.FromBitmap(bitmap).Encode(SkiaSharp.SKEncodedImageFormat.Jpeg, 85);
                rendered.Add((page, data.ToArray(), "image/jpeg", w, h));
            }
            if (without.Count > 0)
                rangeNote = (rangeNote != null ? rangeNote + " " : string.Empty) + $"Page{(without.Count == 1 ? string.Empty : "s")} {string.Join(", ", without)} hold no JPEG picture to show; read {(without.Count == 1 ? "it" : "them")} with RequestType 'Text'.";
            return rendered;
        }

        /// <summary>The 1-based pages that "1,3,5-7" names, in order and each once; "*" or blank is every page. Pages past the end are left out and said so in note.</summary>
        private static List<int> PageRange(string pages, int pageCount, out string? note)
        {
            note = null;
            if (string.IsNullOrWhiteSpace(pages) || pages.Trim() == "*")
                return Enumerable.Range(1, pageCount).ToList();
            SortedSet<int> wanted = new SortedSet<int>();
            bool outside = false;
            foreach (string part in pages.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                string[] ends = part.Split('-', StringSplitOptions.TrimEntries);
                if (!int.TryParse(ends[0], out int from) || (ends.Length > 1 && !int.TryParse(ends[1], out _)))
                    throw new FormatException($"Pages '{pages}' isn't a list of page numbers and ranges such as 1,3,5-7");
                int to = ends.Length > 1 ? int.Parse(ends[1]) : from;
                for (int page = Math.Min(from, to); page <= Math.Max(from, to); page++)
                {
                    if (page >= 1 && page <= pageCount) wanted.Add(page);
                    else outside = true;
                }
            }
            if (outside)
                note = $"Pages past 1-{pageCount} were left out.";
            return wanted.ToList();
        }

        /// <summary>The image XObjects a page's resources hold.</summary>
        private static List<PdfDictionary> PageImages(PdfPage page)
        {
            PdfDictionary? xObjects = page.Elements.GetDictionary("/Resources")?.Elements.GetDictionary("/XObject");
            if (xObjects == null)
                return new List<PdfDictionary>();
            return xObjects.Elements.Values.Select(v => (v as PdfReference)?.Value as PdfDictionary ?? v as PdfDictionary)
                .Where(d => d != null && d.Elements.GetName("/Subtype") == "/Image").ToList()!;
        }

        /// <summary>The text a page's content shows, a line for each text line or text object.</summary>
        private static string PageText(PdfPage page)
        {
            StringBuilder text = new StringBuilder();
            AddText(ContentReader.ReadContent(page), text);
            return text.ToString();
        }

        private static void AddText(CObject content, StringBuilder text)
        {
            if (content is COperator op)
            {
                switch (op.OpCode.OpCodeName)
                {
                    case OpCodeName.Tj:
                    case OpCodeName.QuoteSingle:
                    case OpCodeName.QuoteDouble:
                        if (op.OpCode.OpCodeName != OpCodeName.Tj)
                            text.Append('\n');
                        foreach (CString s in op.Operands.OfType<CString>())
                            text.Append(s.Value);
                        break;
                    case OpCodeName.TJ:
                        foreach (CArray array in op.Operands.OfType<CArray>())
                            foreach (CObject item in array)
                            {
                                if (item is CString s)
                                    text.Append(s.Value);
                                // A wide gap between two strings is a space between words.
                                else if ((item is CInteger i && i.Value < -200) || (item is CReal r && r.Value < -200))
                                    text.Append(' ');
                            }
                        break;
                    case OpCodeName.Tx:
                    case OpCodeName.Td:
                    case OpCodeName.TD:
                    case OpCodeName.ET:
                        if (text.Length > 0 && text[^1] != '\n')
                            text.Append('\n');
                        break;
                }
            }
            else if (content is CSequence sequence)
            {
                foreach (CObject item in sequence)
                    AddText(item, text);
            }
        }
    }
}
