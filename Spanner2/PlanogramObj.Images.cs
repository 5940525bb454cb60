/*
 * Renders a planogram's front-on drawing objects into bitmaps and prepares 3D camera views of it.
 * ExportHiResPositions and FrontOnDrawingsImage share one drawing loop: drawings are sorted by Z
 * and their Y is flipped so higher Y sits higher in the image. Each is drawn as a fitted text
 * label, an image fill or a coloured rectangle. The export asks for a pixels-per-mm choice and
 * saves a PNG, while FrontOnDrawingsImage returns a size-capped bitmap and temporarily overrides
 * doc.ShowImages. DisAppearance2D queues visibility and Z changes for a point, and the
 * Planogram3DImage overloads derive a camera point and direction for another overload.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Diagnostics.Metrics;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Runtime.Intrinsics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.Win32;
using SharpGLTF.Schema2;
using System.Windows.Documents;

namespace Spanner2
{
  public partial class PlanogramObj : INotifyPropertyChanged
  {
    /// <summary>
    /// Draws every drawing in the list, not only positions, but only when at least one is a
    /// position; nothing happens on an empty list or a cancelled choice.
    /// </summary>
    public void ExportHiResPositions(List<FrontOnDrawingObj> positionDrawings)
    {
      if (positionDrawings.Count > 0)
      {
        if (positionDrawings.Any(fod => fod.ObjectOf.typeIndex == PhysicalObj.TypeIndexPosition))
        {
          List<int> resolutions = [1, 2, 5, 10];
          ComboChoice comboChoice = new(SpannerLanguage.Select + " " + SpannerLanguage.Export + " " + SpannerLanguage.Resolution, resolutions.Select(i => i.ToString() + " Pixel" + (i > 1 ? "s" : string.Empty) + "/mm").ToList());
          // Index 1 preselects "2 Pixels/mm".
          comboChoice.ComboBox_Choice.SelectedIndex = 1;
          if (comboChoice.ShowDialog() == true)
          {
            // 1/96 × 0.254 × 100 = 25.4/96 ≈ 0.2646, so choosing 2 gives a multiplier of about
            // 0.529 per drawing unit.
            double mmPerPixel = 1d / 96 * 0.254 * 100;
            double multiplier = System.Convert.ToDouble(resolutions[comboChoice.ComboBox_Choice.SelectedIndex]) * mmPerPixel;
            double ndm = System.Convert.ToDouble(positionDrawings.Count);
            // The bounding box of all drawings; every drawing is placed relative to its left and
            // bottom edges, so the union starts at the bitmap origin.
            double bottom = positionDrawings.Max(fod => fod.Y + fod.Height);
            double left = positionDrawings.Min(fod => fod.X);
            double plog64Top = positionDrawings.Min(fod => fod.Y);
            double imageWidth = positionDrawings.Max(fod => fod.X + fod.Width) - left;
            double imageHeight = bottom - plog64Top;

            int counter = 0;
            DrawingVisual drawingVisual = new();
            using (DrawingContext drawingContext = drawingVisual.RenderOpen())
            {
              foreach (FrontOnDrawingObj fod in positionDrawings.OrderBy(fod => fod.Z))
              {
                double posX = (fod.X - left) * multiplier;
                // Measured down from the bottom edge so larger Y appears higher: bottom 1000, Y
                // 200, Height 100 gives (1000 − 300) × multiplier.
                double posY = (bottom - fod.Y - fod.Height) * multiplier;
                double drawingHt = fod.Height * multiplier;
                double drawingWd = fod.Width * multiplier;
                if (fod.facingType == -1)
                {
                  if (fod.LabelVisibility == "Visible")
                  {
                    // Labels made only of spaces are skipped.
                    if (!string.IsNullOrEmpty(fod.Label) && fod.Label.Replace(" ", string.Empty).Length > 0)
                    {
                      List<List<List<double>>> listTree = SpannerFunctions.LabelLister(fod.Label);
                      double fodRatio = fod.Width / fod.Height;
                      List<List<double>> subList = SpannerFunctions.ClosestAspectList(listTree, fodRatio);
                      // Width of the widest row: the sum of its entries plus 2.74 for each gap
                      // between entries.
                      double longestLength = subList.Max(lst => lst.Sum() + (2.74 * (lst.Count - 1)));
                      double numRows = subList.Count;
                      // The font size is the smaller of a width-limited and a height-limited
                      // value, with 13.3 row units per 9.5 size. For example, width 100 and
                      // longest 50 give 19, while height 40 with 2 rows gives 9.5 × 40 / 26.6 ≈
                      // 14.3, so 14.3 is used.
                      double bestFitHeight = Math.Min(9.5 * drawingWd / longestLength, 9.5 * drawingHt / (numRows * 13.3));
                      FormattedText labelText = new FormattedText(fod.Label, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight
                        , new Typeface("Segoe UI"), bestFitHeight, fod.LabelColour == "Black" ? System.Windows.Media.Brushes.Black : System.Windows.Media.Brushes.White
                        , VisualTreeHelper.GetDpi(doc.App.Main).PixelsPerDip);
                      // The text is confined to 96% of the box and inset by 2% on each side.
                      labelText.MaxTextWidth = 0.96 * drawingWd;
                      labelText.MaxTextHeight = 0.96 * drawingHt;
                      drawingContext.DrawText(labelText, new System.Windows.Point(posX + 0.02 * drawingWd, posY + 0.02 * drawingHt));
                    }
                  }
                }
                else if (fod.side >= 0)
                {
                  if (fod.ShowImage && fod.FillImageSource != null)
                  {
                    // Rotated drawings use FillImage's source instead, and only when it is a
                    // BitmapSource; otherwise nothing is drawn for them.
                    if (fod.PositionRotation > 0)
                    {
                      if (fod.FillImage != null && fod.FillImage.ImageSource != null)
                      {
                        if (fod.FillImage.ImageSource is BitmapSource bitmapSource)
                        {
                          drawingContext.DrawImage(bitmapSource, new Rect(posX, posY, drawingWd, drawingHt));
                        }
                      }
                    }
                    else
                    {
                      drawingContext.DrawImage(fod.FillImageSource, new Rect(posX, posY, drawingWd, drawingHt));
                    }
                  }
                  else
                  {
                    // Border thickness is scaled with the same multiplier as the geometry.
                    Pen borderPen = new Pen(new SolidColorBrush(fod.BorderColourColor), fod.BorderThickness * multiplier);
                    Brush fillBrush = new SolidColorBrush(fod.ColourColor);
                    drawingContext.DrawRectangle(fillBrush, borderPen, new Rect(posX, posY, drawingWd, drawingHt));
                  }
                }
                counter++;
                // Every drawing counts toward progress, including skipped labels, and the bar
                // updates once per 10 drawings.
                if (counter % 10 == 0) doc.App.Main.UpdateProgressBar(System.Convert.ToDouble(counter) / ndm);
              }
            }
            //Create a DrawingImage (ImageSource)
            var drawingImage = new DrawingImage(drawingVisual.Drawing);
            // Create a RenderTargetBitmap to render the DrawingImage
            RenderTargetBitmap renderBitmap = new((int)Math.Round(imageWidth * multiplier), (int)Math.Round(imageHeight * multiplier)
            , 96, 96, PixelFormats.Pbgra32);
            // The bitmap is 96 DPI, so one device-independent unit of the drawing maps to one
            // pixel; its size is the rounded scaled bounding box.
            renderBitmap.Render(drawingVisual);

            // Encode as PNG
            PngBitmapEncoder encoder = new();
            encoder.Frames.Add(BitmapFrame.Create(renderBitmap));

            // Save to file
            SaveFileDialog saveFileDialog = new SaveFileDialog
            {
              AddExtension = true,
              DefaultExt = "png",
              Title = SpannerLanguage.Save + " " + SpannerLanguage.High + " " + SpannerLanguage.Resolution + " " + SpannerLanguage.Positions + " " + SpannerLanguage.Image,
              Filter = "png " + SpannerLanguage.Files + " (*.png)| *.png",
            };

            // Failures in the save dialog or the file write are swallowed, and the progress bar is
            // reset afterwards either way.
            try
            {
              if (saveFileDialog.ShowDialog() == true)
              {
                using (Stream fileStream = File.Create(saveFileDialog.FileName))
                {
                  encoder.Save(fileStream);
                }
              }
            }
            catch
            {

            }
            doc.App.Main.UpdateProgressBar(0);
          }
        }
      }
    }
    /// <summary>
    /// Returns null when there are no drawings or rendering throws. The four bounds filter drawings
    /// only when all are supplied.
    /// </summary>
    public BitmapSource? FrontOnDrawingsImage(int maxDimension = 1500, bool? images = null
      , double? xstart = null, double? xend = null, double? ystart = null, double? yend = null)
    {
      // Captured so the finally block can undo the temporary ShowImages override on every exit
      // path.
      bool currentShowImages = doc.ShowImages;
      try
      {
        if (FrontOnDrawings.Count == 0) return null;
        if (images.HasValue)
          if (images != currentShowImages)
            doc.ShowImages = (bool)images;

        double self64Left = FrontOnDrawings.Min(f => f.X);
        double self64Right = FrontOnDrawings.Max(f => f.X + f.Width);
        double planop64Top = FrontOnDrawings.Min(f => f.Y);
        double self64Bottom = FrontOnDrawings.Max(f => f.Y + f.Height);

        double imageWd = self64Right - self64Left;
        double imageHt = self64Bottom - planop64Top;
        // Rendering aims at a side of at least 2048 and never upscales, because the multiplier is
        // capped at 1. For example, maxDimension 1500 with a 4096-wide layout gives a multiplier
        // of 0.5.
        int maxDimensionWithFloor = Math.Max(maxDimension, 2048);
        double multiplier = Math.Min(1, maxDimensionWithFloor / Math.Max(imageWd, imageHt));

        DrawingVisual drawingVisual = new();
        using (DrawingContext drawingContext = drawingVisual.RenderOpen())
        {
          foreach (FrontOnDrawingObj fod in FrontOnDrawings.OrderBy(f => f.Z))
          {
            double posX = (fod.X - self64Left) * multiplier;
            double posY = (self64Bottom - fod.Y - fod.Height) * multiplier;
            double drawingHt = fod.Height * multiplier;
            double drawingWd = fod.Width * multiplier;
            bool withinRange = true;
            // A drawing is dropped only when it lies wholly outside the given box; partly
            // overlapping drawings are kept. Positions stay relative to the full extents.
            if (xstart != null && xend != null && ystart != null && yend != null)
              if (fod.X + fod.Width < xstart || fod.X > xend || fod.Y + fod.Height < ystart || fod.Y > yend) withinRange = false;
            if (withinRange)
            {
              if (fod.facingType == -1)
              {
                if (fod.LabelVisibility == "Visible")
                {
                  if (!string.IsNullOrEmpty(fod.Label) && fod.Label.Replace(" ", string.Empty).Length > 0)
                  {
                    List<List<List<double>>> listTree = SpannerFunctions.LabelLister(fod.Label);
                    double fodRatio = fod.Width / fod.Height;
                    List<List<double>> subList = SpannerFunctions.ClosestAspectList(listTree, fodRatio);
                    double longestLength = subList.Max(lst => lst.Sum() + (2.74 * (lst.Count - 1)));
                    double numRows = subList.Count;
                    double bestFitHeight = Math.Min(9.5 * drawingWd / longestLength, 9.5 * drawingHt / (numRows * 13.3));
                    FormattedText labelText = new FormattedText(fod.Label, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight
                      , new Typeface("Segoe UI"), bestFitHeight, fod.LabelColour == "Black" ? System.Windows.Media.Brushes.Black : System.Windows.Media.Brushes.White
                      , VisualTreeHelper.GetDpi(doc.App.Main).PixelsPerDip);
                    labelText.MaxTextWidth = 0.96 * drawingWd;
                    labelText.MaxTextHeight = 0.96 * drawingHt;
                    drawingContext.DrawText(labelText, new System.Windows.Point(posX + 0.02 * drawingWd, posY + 0.02 * drawingHt));
                  }
                }
              }
              else if (fod.side >= 0)
              {
                if (fod.ShowImage && fod.FillImageSource != null)
                {
                  if (fod.PositionRotation > 0)
                  {
                    if (fod.FillImage != null && fod.FillImage.ImageSource != null)
                    {
                      if (fod.FillImage.ImageSource is BitmapSource bitmapSource)
                      {
                        drawingContext.DrawImage(bitmapSource, new Rect(posX, posY, drawingWd, drawingHt));
                      }
                    }
                  }
                  else
                  {
                    drawingContext.DrawImage(fod.FillImageSource, new Rect(posX, posY, drawingWd, drawingHt));
                  }
                }
                else
                {
                  Pen borderPen = new Pen(new SolidColorBrush(fod.BorderColourColor), fod.BorderThickness * multiplier);
                  Brush fillBrush = new SolidColorBrush(fod.ColourColor);
                  drawingContext.DrawRectangle(fillBrush, borderPen, new Rect(posX, posY, drawingWd, drawingHt));
                }
              }
            }
          }
        }
        DrawingImage drawingImage = new(drawingVisual.Drawing);
        BitmapSource bitmapSource2 = ImageManipulation.RenderDrawingImageToBitmapSource(drawingImage);
        // An oversized result is shrunk by maxDimension over its larger side; a 2048-pixel side
        // with maxDimension 1500 is scaled by about 0.732.
        if (bitmapSource2.PixelHeight > maxDimension || bitmapSource2.PixelWidth > maxDimension)
          bitmapSource2 = ImageManipulation.ScaleDown(bitmapSource2, Convert.ToDouble(maxDimension) / Convert.ToDouble(Math.Max(bitmapSource2.PixelWidth, bitmapSource2.PixelHeight)));
        return bitmapSource2;
      }
      catch
      {
        return null;
      }
      finally
      {
        // Restores the caller-visible setting, including after the early null return or an
        // exception.
        if (doc.ShowImages != currentShowImages) doc.ShowImages = currentShowImages;
      }
    }
    /// <summary>
    /// Defers the update to the current thread's dispatcher at ApplicationIdle priority, so it runs
    /// after pending work rather than inside the caller.
    /// </summary>
    public void DisAppearance2D(long spX, long spY)
    {
      Dispatcher.CurrentDispatcher.BeginInvoke(new System.Action(() => { DisAppearance2DA(spX, spY); }), DispatcherPriority.ApplicationIdle);
    }
    /// <summary>
    /// Points of sale flagged DisAppear whose encapsulate box strictly contains the point collapse
    /// all their drawings. Every other point of sale makes previously collapsed drawings visible
    /// again.
    /// </summary>
    public void DisAppearance2DA(long spX, long spY)
    {
      foreach (PointOfSaleObj pos in PointsOfSale)
      {
        if (pos.DisAppear && pos.encapsulate.X < spX && pos.encapsulate.X2 > spX && pos.encapsulate.Y < spY && pos.encapsulate.Y + pos.encapsulate.Height > spY)
        {
          foreach (FrontOnDrawingObj fod in pos.NonNullDrawings)
          {
            fod.Visibility = "Collapsed";
          }
        }
        else
        {
          foreach (FrontOnDrawingObj fod in pos.NonNullDrawings.Where(fn => fn.Visibility == "Collapsed"))
          {
            fod.Visibility = "Visible";
          }
        }
      }
      // For chest fittings, side-1 drawings get Z 1 while the point is strictly inside the
      // fitting, so the renderers here draw them before higher Z values. Otherwise Z comes from
      // the depth, capped at Int32.MaxValue − 2.
      foreach (FittingObj ftg in Fittings.Where(ft => ft.FittingType == "Chest"))
      {
        foreach (FrontOnDrawingObj fod in ftg.NonNullDrawings.Where(fod => fod.side == 1))
        {
          if (ftg.X < spX && ftg.X2 > spX && ftg.Y < spY && ftg.Y + ftg.Height > spY)
          {
            fod.Z = 1;
          }
          else
          {
            fod.Z = Convert.ToInt32(Math.Min(Int32.MaxValue - 2, ftg.Depth));
          }
        }
      }
    }
    /// <summary>
    /// viewAngle is in degrees; the camera orbits the target horizontally and keeps a 45 field
    /// value.
    /// </summary>
    public BitmapSource? Planogram3DImage(int hght, int wdth, double viewAngle, double shading)
    {
      double ang = viewAngle * Math.PI / 180;
      // Coordinates are divided by 1000, and by 2000 for halves. With bays, the target is the
      // midpoint of the last bay's X2; otherwise it is the midpoint of left64 and right64.
      double X = Bays.Count > 0 ? Bays.Last().X2 / 2000D : right64 / 2000D + left64 / 2000D;
      double yLevel = Bays.Count > 0 ? 2D * Bays.Average(fn => fn.Height) / 3000D : top64 / 1500D + bottom64 / 3000D;
      double YCamera = Bays.Count > 0 ? Bays.Average(fn => fn.Height) / 2000D : top64 / 2000D + bottom64 / 2000D;
      double ZCamera = Bays.Count > 0 ? Bays.Average(fn => fn.Depth) / 2000D : front64 / 2000D;
      // Horizontal distance from the target to the farther side edge at the front plane.
      double d = Math.Sqrt(Math.Pow(Math.Max(right64 / 1000D - X, X - left64 / 1000D), 2) + Math.Pow(front64 / 1000D - ZCamera, 2));
      double cos = Math.Cos(ang);
      double sin = Math.Sin(ang);
      double angToCam = Math.Atan((front64 / 1000D - ZCamera) / (Math.Max(right64 / 1000D - X, X - left64 / 1000D)));
      // ratio and offset are the largest spreads of that corner distance across and along the
      // rotated view. The distance below fits them inside tan(π/8), half of a 45° view, with a 10%
      // margin.
      double ratio = Math.Max(Math.Abs(d * Math.Cos(ang + angToCam)), Math.Abs(d * Math.Cos(ang - angToCam)));
      double offset = Math.Abs(Math.Max(Math.Abs(d * Math.Sin(ang + angToCam)), Math.Abs(d * Math.Sin(ang - angToCam))) * Math.Tan(Math.PI / 8));
      double cameraZEmpty = 1.1 * (ratio + offset) / Math.Tan(Math.PI / 8);
      // A planogram that is taller relative to its width than the image pushes the camera back by
      // the ratio of the two aspects. For example, a square planogram in an image with
      // height/width 0.5 doubles the distance.
      if (((top64 / 1000D - bottom64 / 1000D) / (right64 / 1000D - left64 / 1000D)) > (hght / (double)wdth))
        cameraZEmpty *= (top64 / 1000D - bottom64 / 1000D) / (right64 / 1000D - left64 / 1000D) / ((hght / (double)wdth));

      // The camera is placed back along the rotated view direction from the target.
      double xOffset = cameraZEmpty * sin;
      double zOffset = cameraZEmpty * cos;
      double x1 = X - xOffset;
      double z1 = ZCamera + zOffset;
      // The direction passed on is the vector from the camera point to (X, YCamera, ZCamera).
      return Planogram3DImage(hght, wdth, x1, yLevel, z1, X - x1, (YCamera - yLevel), (ZCamera - z1), 45D, shading);
    }
    public BitmapSource? Planogram3DImage(int hght, int wdth, double shading)
    {
      // X and Y are the planogram's centre, and yLevel is two thirds of the way up, in
      // thousandths.
      double X = ((right64 - left64) / 2 + left64) / 1000D;
      double yLevel = (2 * (top64 - bottom64) / 3 + bottom64) / 1000D;
      double Y = ((top64 - bottom64) / 2 + bottom64) / 1000D;
      double Z;
      // Distance grows in proportion to whichever extent limits the fit, height scaled by the
      // image's width/height or width alone, and is measured from the front.
      if (((top64 - bottom64) / (double)(right64 - left64)) > (hght / (double)wdth))//planogram is narrower than image, camera y must widen
        Z = 0.00133 * (top64 - bottom64) * wdth / hght + front64 / 1000D;
      else
        Z = 0.00133 * (right64 - left64) + front64 / 1000D;
      // The distance never drops below 2000 beyond the front plane.
      if (Z < 2000D + front64 / 1000D) Z = 2000D + front64 / 1000D;
      // The camera looks along −Z, tilted downward because Y is below yLevel, by an amount that
      // shrinks as Z grows.
      return Planogram3DImage(hght, wdth, X, yLevel, Z, 0D, (Y - yLevel) / Z, -1D, 45D, shading);
    }

    /// <summary>
    /// Opens a modal rotations view for this planogram, owned by the main window.
    /// </summary>
    public void ShowPlanogramsRotations()
    {
      RotationsView rotationsView = new(this)
      {
        Owner = doc.App.Main
      };
      rotationsView.ShowDialog();
    }
  }
}
