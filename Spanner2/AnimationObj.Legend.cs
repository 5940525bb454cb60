/*
 * Builds a legend image that pairs a coloured square with each class name and lays the entries out
 * in as few rows as fit under a maximum width. Options come from a space-separated, lowercased
 * parameter string of key=value tokens for font size, border colour, background colour, border
 * thickness and maximum width, and bad or out-of-range values keep the defaults. Text is measured
 * with the DPI of an open SpannerAnimation window, or else the main window. Rows are found by
 * greedy repacking under a shrinking width, and the last packing is drawn inside a rounded
 * rectangle.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Spanner2
{
  /// <summary>
  /// Class for handling animation
  /// </summary>
  public partial class AnimationObj: INotifyPropertyChanged
  {
    /// <summary>
    /// Supplies the main window whose DPI is used when no animation window is open.
    /// </summary>
    DocumentObj doc;

    private DrawingImage MakeClassificationHighlightLegend(List<Tuple<string,Color>> classColours, string pars)
    {
      // Lowercasing lets keys and colour names match in any case, and for a repeated key the first
      // matching token is the one read.
      List<string> parameters = pars.Split(" ").Select(s => s.ToLower()).ToList();

      if (classColours.Count == 0) { return null; } // Nothing to make a legend.

      Typeface typeface = new Typeface("Segoe UI");
      // Every layout distance scales from this: a row is 1.65 times it, a swatch 1.1 times, and
      // the gap between entries 2 times.
      double fontSize = 12; // Including padding, the final rectangle vertical extent is fontSize*1.65

      if (parameters.Any(s => s.StartsWith("fontsize=")))
      {
        // Substring(9) skips the "fontsize=" prefix, and values that do not parse or fall outside
        // 3 to 100 leave the default.
        if (double.TryParse(parameters.First(s => s.StartsWith("fontsize=")).Substring(9), NumberStyles.Any, CultureInfo.InvariantCulture, out double size) &&
          size >= 3 && size <= 100) { fontSize = size; }
      }

      Brush borderColour = new SolidColorBrush(new Color() { A = 255, R = 16, G = 32, B = 48 });

      if (parameters.Any(s => s.StartsWith("bordercolour=")))
      {
        string colourString = parameters.First(s => s.StartsWith("bordercolour=")).Substring(13);
        try
        {
          // A colour string that the converter rejects throws, and the empty catch keeps the
          // default border colour.
          borderColour = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colourString));
        }
        catch { }
      }

      Brush bkgColour = Brushes.White;

      if (parameters.Any(s => s.StartsWith("backgroundcolour=")))
      {
        string colourString = parameters.First(s => s.StartsWith("backgroundcolour=")).Substring(17);
        try
        {
          bkgColour = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colourString));
        }
        catch { }
      }

      // The default border is 15 pixels thick, and it also sets the corner radius and the inset of
      // the content.
      Pen outlinePen = new Pen(borderColour, 15.0);
      if (parameters.Any(s => s.StartsWith("borderthickness=")))
      {
        if (double.TryParse(parameters.First(s => s.StartsWith("borderthickness=")).Substring(16), NumberStyles.Any, CultureInfo.InvariantCulture, out double thickness) &&
          thickness >= 0 && thickness <= 50) { outlinePen = new Pen(borderColour, thickness); }
      }

      DrawingVisual drawingVisual = new DrawingVisual();
      Pen blackPen = new Pen(Brushes.Black, 1); // Used for drawing small rectangles

      List<Tuple<double, Color, FormattedText>> classWidthPairs = new List<Tuple<double, Color, FormattedText>>();

      Window actWind; // Will be used to access DPI
      if (Application.Current.Windows.OfType<SpannerAnimation>().Count() > 0)
      {
        actWind = Application.Current.Windows.OfType<SpannerAnimation>().First();
      } else
      {
        actWind = doc.App.Main;
      }

      foreach (Tuple<string,Color> clColPair in classColours)
      {
        FormattedText text = new FormattedText(clColPair.Item1, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, fontSize, Brushes.Black, VisualTreeHelper.GetDpi(actWind).PixelsPerDip);
        // Entry width is the text width plus a 1.3 times fontSize swatch slot plus 5 pixels, so
        // text 40 wide at size 12 gives 60.6.
        classWidthPairs.Add(new Tuple<double, Color, FormattedText>(text.Width + fontSize * 1.3 + 5, clColPair.Item2, text));
      }

      double maxWidth = 800; // pixels, can be manually modified with maxwidth or maximumwidth parameter

      if (parameters.Any(s => s.StartsWith("maxwidth=")))
      {
        if (double.TryParse(parameters.First(s => s.StartsWith("maxwidth=")).Substring(9), NumberStyles.Any, CultureInfo.InvariantCulture, out double mWidth) &&
          mWidth >= 200 && mWidth <= 3000) { maxWidth = mWidth; }
      } else if (parameters.Any(s => s.StartsWith("maximumwidth=")))
      {
        if (double.TryParse(parameters.First(s => s.StartsWith("maximumwidth=")).Substring(13), NumberStyles.Any, CultureInfo.InvariantCulture, out double mWidth) &&
          mWidth >= 200 && mWidth <= 3000) { maxWidth = mWidth; }
      }

      List<List<List<double>>> candidateRows = new List<List<List<double>>>(); // list (row candidates) of lists (rows) of lists (classes in row)

      // The starting single-row width adds a 2 times fontSize gap between neighbours, so three
      // 60-wide entries at size 12 give 180 + 48 = 228.
      double currentWidth = classWidthPairs.Sum(tpl => tpl.Item1) + (classWidthPairs.Count - 1) * fontSize * 2;
      candidateRows.Add(new List<List<double>>() { classWidthPairs.Select(tpl => tpl.Item1).ToList() });

      double firstWidth = classWidthPairs.Max(tpl => tpl.Item1); // Even the widest row can't be narrower than the widest single entry

      if (classWidthPairs.Count > 1) // Determine minimal row count.
      {
        // Each pass repacks from the first entry, keeping every row under the previous widest row,
        // so the width shrinks until it fits or each row holds one entry.
        while (currentWidth - firstWidth > 0.001 && currentWidth > maxWidth) // We can stop if there is only one entry per row as we can't improve from there
        {
          List<List<double>> newCandidate = new List<List<double>>();
          List<double> outputRow = new List<double>() { classWidthPairs[0].Item1};
          double rowLength = classWidthPairs[0].Item1;

          for (int i = 1; i < classWidthPairs.Count; ++i)
          {
            // With three 60-wide entries at size 12 and width 228, the second joins at 144, but
            // the third would reach exactly 228, so it starts a new row and the width becomes 144.
            if (currentWidth - (rowLength + classWidthPairs[i].Item1 + fontSize * 2) > 0.1)
            {
              outputRow.Add(classWidthPairs[i].Item1);
              rowLength += classWidthPairs[i].Item1 + fontSize * 2;
            } else
            {
              newCandidate.Add(outputRow);
              outputRow = new List<double>() { classWidthPairs[i].Item1 };
              rowLength = classWidthPairs[i].Item1;
            }
          } // We have made a new candidate.

          newCandidate.Add(outputRow);
          currentWidth = newCandidate.Max(lst => lst.Sum() + (lst.Count - 1) * fontSize * 2);
          candidateRows.Add(newCandidate);
        }
      }


      int iter = 0;

      // Turns the last candidate into running indices into classWidthPairs, and ToList runs the
      // counter in entry order.
      List<List<int>> selectedRows = candidateRows.Last().Select(lst => lst.Select(s => iter++).ToList()).ToList();

      // Height is the rows, 0.25 times fontSize of top padding, and the border on both sides.
      double overallHeight = selectedRows.Count * fontSize * 1.65 + fontSize * 0.25 + outlinePen.Thickness * 2;
      // The 4 times fontSize gives 2 times fontSize of margin before the first entry and after the
      // last.
      double overallWidth = currentWidth + outlinePen.Thickness * 2 + fontSize * 4;

      using (DrawingContext dc = drawingVisual.RenderOpen())
      {
        dc.DrawRoundedRectangle(bkgColour, outlinePen, new Rect(0, 0, overallWidth, overallHeight), outlinePen.Thickness, outlinePen.Thickness);

        double topPos = outlinePen.Thickness + fontSize * 0.25;
        foreach (List<int> selectedRow in selectedRows)
        {
          double leftPos = 0.0;
          foreach (int colIndex in selectedRow)
          {
            leftPos += fontSize * 2f;

            // The swatch is shifted 0.1 times fontSize down so it lines up with the text baseline
            // area.
            dc.DrawRectangle(new SolidColorBrush(classWidthPairs[colIndex].Item2), blackPen, new Rect(leftPos, topPos + fontSize * 0.1, fontSize * 1.1, fontSize * 1.1));

            leftPos += fontSize * 1.3 + 5;
            dc.DrawText(classWidthPairs[colIndex].Item3, new Point(leftPos, topPos));
            leftPos += classWidthPairs[colIndex].Item3.Width;
          }
          topPos += fontSize * 1.65;
        }
      }

      return new DrawingImage(drawingVisual.Drawing);
    }
  }
}
