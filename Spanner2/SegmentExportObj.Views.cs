/*
 * Draws planogram views into either a PowerPoint slide (Open XML) or a PDF page (PdfSharp): a
 * bay's side elevation with its fittings, a rendered 3D image, and a front-on 2D drawing with
 * position labels. The slide and PDF entry points forward to shared workers with the other
 * target's arguments set to null, and the side view picks its output by testing whether slide is
 * null. Every view is fitted into the frame given by the class fields x, y, x2 and y2, read as
 * percentages of the page size. Label font sizes come from TextSizeOptions, which builds candidate
 * word wrappings, and BestAspectTextWidth, which picks the wrapping whose shape best matches the
 * label box.
 */
using DocumentFormat.OpenXml.Presentation;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Spanner2
{
	public partial class SegmentExportObj : INotifyPropertyChanged
	{
		/// <summary>
		/// Forwards to AddBays with both PDF arguments null, so only the slide is drawn.
		/// </summary>
		private void AddBaysToSlide(Slide slide, PlanogramObj planogram, int startBayIndex, int baysCount)
		{
			AddBays(null, null, slide, planogram, startBayIndex, baysCount);
		}

		private void AddSideViewToSlide(Slide slide, PlanogramObj planogram, int bayIndex)
		{
			AddSideView(slide, null, null, planogram, bayIndex);
		}

		private void AddSideViewToPage(PdfPage pdfPage, XGraphics xGraphics, PlanogramObj planogram, int bayIndex)
		{
			AddSideView(null, pdfPage, xGraphics, planogram, bayIndex);
		}

		/// <summary>
		/// Draws a side elevation in which page x follows fitting depth (Z) and page y follows
		/// height. The bay upright sits behind Z = 0 and the fittings stand in front of it.
		/// </summary>
		private void AddSideView(Slide slide, PdfPage pdfPage, XGraphics xGraphics, PlanogramObj planogram, int bayIndex)
		{
			// Nothing is drawn when bayIndex is past the last bay.
			if (planogram.Bays.Count > bayIndex)
			{
				BayObj b = planogram.Bays[bayIndex];
				long height = b.Height;
				// The horizontal extent starts at minus the upright thickness, so the upright
				// behind Z = 0 stays inside the frame.
				long depth = -b.Thickness;
				long thickness = 0;
				long lowest = 0;
				// Keeps only fittings that overlap the bay horizontally; one that merely touches a
				// bay edge is left out. Sorting by Y, then X, fixes the list order that the
				// fitting numbering uses below.
				List<FittingObj> fittings = planogram.Fittings.Where(ft => ft.X < b.X2 && ft.X2 > b.X).OrderBy(ft => ft.Y).ThenBy(ft => ft.X).ToList();
				foreach (FittingObj ft in fittings)
				{
					// The encapsulating boxes widen the bounds. Because the bounds start at 0, the
					// bay height and 0, Y = 0, the whole bay height and Z = 0 always stay in
					// frame.
					if (ft.encapsulate.Y < lowest) lowest = ft.encapsulate.Y;
					if (ft.encapsulate.Y2 > height) height = ft.encapsulate.Y2;
					if (ft.encapsulate.Z2 > thickness) thickness = ft.encapsulate.Z2;
				}


				long descaleH = height - lowest;
				long descaleD = thickness - depth;

				double scaleSF;
				double xOffset = 0;
				double yOffset = 0;
				double usableWidth = (x2 - x) * visualExport.pageX / 100;
				double usableHeight = (y2 - y) * visualExport.pageY / 100;
				// Scales by whichever axis is tighter and centres along the other. Example: usable
				// 200 by 400 with descaleD 600 and descaleH 2000 gives 5 > 3, so scaleSF = 0.2,
				// the drawing is 120 wide, and it is offset (200 - 120) / 2 = 40.
				if (descaleH / usableHeight > descaleD / usableWidth)
				{
					scaleSF = usableHeight / descaleH;
					xOffset = x * visualExport.pageX / 100 + (usableWidth - scaleSF * descaleD) / 2;
					yOffset = y * visualExport.pageY / 100;
				}
				else
				{
					scaleSF = usableWidth / descaleD;
					yOffset = y * visualExport.pageY / 100 + (usableHeight - scaleSF * descaleH) / 2;
					xOffset = x * visualExport.pageX / 100;
				}
				// BtmCy is the page y of model Y = 0, since page y grows downward from the top of
				// the frame. BtmCx is the page x of Z = 0, moved right by the scaled upright
				// thickness.
				double BtmCy = yOffset + scaleSF * height;
				double BtmCx = xOffset - scaleSF * depth;

				Color cl;
				Color clB;

				// Colour strings that cannot be parsed fall back to SlateGray.
				try { cl = (Color)ColorConverter.ConvertFromString(b.Colour); } 
				catch { cl = Colors.SlateGray; }
				try { clB = (Color)ColorConverter.ConvertFromString(b.BorderColour); }
				catch { clB = Colors.SlateGray; }

				if (slide == null)
				{
					// The upright is drawn to the left of BtmCx and rises b.Height from Y = 0.
					AddRectangleToPage(pdfPage, xGraphics, BtmCx - scaleSF * b.Thickness, BtmCy - scaleSF * b.Height,
					 scaleSF * b.Thickness, scaleSF * b.Height, cl, clB, true, b.BorderThickness > 0, scaleSF * b.BorderThickness);
				}
				else
				{
					// Slides take integer coordinates and RRGGBB hex strings, so the colour's
					// alpha channel is dropped.
					AddRectangleToSlide(slide, Convert.ToInt64(BtmCx - scaleSF * b.Thickness), Convert.ToInt64(BtmCy - scaleSF * b.Height),
					 Convert.ToInt64 (scaleSF * b.Thickness), Convert.ToInt64(scaleSF * b.Height), 
					cl.R.ToString("X2") + cl.G.ToString("X2") + cl.B.ToString("X2"),
					clB.R.ToString("X2") + clB.G.ToString("X2") + clB.B.ToString("X2"), Convert.ToInt32(scaleSF * b.BorderThickness));
				}
				// The base is drawn only when BaseHeight is positive. It spans the bay depth in
				// front of the upright and uses the bay's border thickness.
				if (b.BaseHeight > 0)
				{
					try { cl = (Color)ColorConverter.ConvertFromString(b.BaseColour); }
					catch { cl = Colors.SlateGray; }
					try { clB = (Color)ColorConverter.ConvertFromString(b.BaseBorderColour); }
					catch { clB = Colors.SlateGray; }
					if (slide == null)
					{
						AddRectangleToPage(pdfPage, xGraphics, BtmCx, BtmCy - scaleSF * b.BaseHeight,
						 scaleSF * b.Depth, scaleSF * b.BaseHeight, cl, clB, true, b.BorderThickness > 0, scaleSF * b.BorderThickness);
					}
					else
					{
						AddRectangleToSlide(slide, Convert.ToInt64(BtmCx), Convert.ToInt64(BtmCy - scaleSF * b.BaseHeight),
						 Convert.ToInt64(scaleSF * b.Depth), Convert.ToInt64(scaleSF * b.BaseHeight), 
						 cl.R.ToString("X2") + cl.G.ToString("X2") + cl.B.ToString("X2"),
						 clB.R.ToString("X2") + clB.G.ToString("X2") + clB.B.ToString("X2"), Convert.ToInt32(scaleSF * b.BorderThickness));
					}
				}
				//SecondPass - Fitting Shells
				foreach (FittingObj ft in fittings)
				{
					try { cl = (Color)ColorConverter.ConvertFromString(ft.Colour); }
					catch { cl = Colors.SlateGray; }
					try { clB = (Color)ColorConverter.ConvertFromString(ft.BorderColour); }
					catch { clB = Colors.SlateGray; }
					string clHex = cl.R.ToString("X2") + cl.G.ToString("X2") + cl.B.ToString("X2");
					string clBHex = clB.R.ToString("X2") + clB.G.ToString("X2") + clB.B.ToString("X2");
					int iOrder;
					// With Bottom2Top, numbering follows list order, so the lowest fitting is 1.
					// Otherwise the order is reversed: of three fittings, index 0 gets 3.
					if (Properties.Settings.Default.FittingsNumbering == "Bottom2Top")
					{
						iOrder = fittings.IndexOf(ft) + 1;
					}
					else
					{
						iOrder = fittings.Count - fittings.IndexOf(ft);
					}
					// The label holds the translated type and number, Y and top in physical units,
					// and the notch when NotchIndex is zero or more.
					List<string> fieldID = new List<string>() { MainWindow.SharedApp.LanguageSubstitution(ft.FittingType) + " " + iOrder.ToString(),
						"Y= " + MainWindow.SharedApp.SpannerMeasurementToPhysicalMeasurement(ft.Y),
					SpannerLanguage.Top + "= " + MainWindow.SharedApp.SpannerMeasurementToPhysicalMeasurement(ft.TopOfFitting)};
					if (ft.NotchIndex >= 0)
					{
						fieldID.Add(SpannerLanguage.Notch + " " + ft.NotchIndex.ToString());
					}
					// A flat fitting is an axis-aligned rectangle whose top edge is at
					// TopOfFitting. Its PDF label sits 11.4 points above that edge and is at least
					// 10 points wide.
					if (ft.AngleDown == 0)
					{
						if (slide == null)
						{
							AddRectangleToPage(pdfPage, xGraphics, BtmCx, BtmCy - scaleSF * ft.TopOfFitting, scaleSF * ft.Depth, scaleSF * ft.Height, cl, clB, true, ft.BorderThickness > 0, scaleSF * ft.BorderThickness);
							AddStringToPage(string.Join(", ", fieldID), pdfPage, xGraphics, BtmCx + 1, BtmCy - ft.TopOfFitting * scaleSF - 11.4, Math.Max(10, ft.Depth*scaleSF), 11.4, 9, false, "Center", cl);
						}
						else
						{
							AddRectangleToSlide(slide, Convert.ToInt64(BtmCx), Convert.ToInt64(BtmCy - ft.TopOfFitting * scaleSF), Convert.ToInt64(ft.Depth * scaleSF),
								Convert.ToInt64(ft.Height * scaleSF), clHex, clBHex, Convert.ToInt32(scaleSF * ft.BorderThickness));
							// The slide label is nudged right by 36000 and up by 160000 slide
							// units, and is kept at least 36000 wide.
							AddStringToSlide(string.Join(", ", fieldID),
								slide, Convert.ToInt64(BtmCx) + 36000, Convert.ToInt64(BtmCy - ft.TopOfFitting * scaleSF) - 160000, Math.Max(Convert.ToInt64(ft.Depth * scaleSF) - 36000, 36000L), 160000, 1000, true, true, "Left");
						}
					}
					else if (ft.AngleDown > 0)
					{
						if (slide == null)
						{
							AddSlopingShelfToPage(pdfPage, xGraphics, ft, BtmCx, BtmCy, scaleSF, string.Join(", ", fieldID));
						}
						else
						{
							// Slide shapes rotate about their centre, so these offsets move the
							// unrotated box so that the rotated shelf keeps its back-top corner at
							// the fitting. At angle 0, cos is 1 and sin is 0, so both offsets are
							// 0, matching the flat case.
							double shapeLeftOffset = ft.Depth / 2 - ft.cosAngleDown * ft.Depth / 2 - ft.sinAngleDown * ft.Height / 2;
							double shapeTopOffset = ft.sinAngleDown * ft.Depth / 2 + ft.cosAngleDown * ft.Height / 2 - ft.Height / 2;
							AddRectangleToSlide(slide, Convert.ToInt64(BtmCx - scaleSF * shapeLeftOffset), Convert.ToInt64(BtmCy - scaleSF * (ft.TopOfFitting - shapeTopOffset)), Convert.ToInt64(ft.Depth * scaleSF),
								Convert.ToInt64(ft.Height * scaleSF), clHex, clBHex, Convert.ToInt32(scaleSF * ft.BorderThickness), ft.AngleDown / 100.0);
							AddStringToSlide(string.Join(", ", fieldID),
							   slide, Convert.ToInt64(BtmCx + 36000 - scaleSF * shapeLeftOffset + ft.sinAngleDown * 160000), Convert.ToInt64(BtmCy - scaleSF * (ft.TopOfFitting - shapeTopOffset)) - Convert.ToInt64(ft.cosAngleDown * 160000), Math.Max(36000, Convert.ToInt64(ft.Depth * scaleSF) - 36000), 160000, 1000, true, true, "Left");
							// Must come directly after AddStringToSlide, because it rotates
							// whichever shape is last in the tree.
							RotateLastText(slide, ft.AngleDown / 100.0);
						}
					}
					else
					{
						if (slide == null)
						{
							AddSlopingShelfToPage(pdfPage, xGraphics, ft, BtmCx, BtmCy, scaleSF, string.Join(", ", fieldID));
						}
						else
						{
							// Upward slopes flip the sign of the sine terms in the centre
							// correction.
							double shapeLeftOffset = ft.Depth / 2 - ft.cosAngleDown * ft.Depth / 2 + ft.sinAngleDown * ft.Height / 2;
							double shapeTopOffset = ft.Height / 2 - ft.sinAngleDown * ft.Depth / 2 - ft.cosAngleDown * ft.Height / 2;
							AddRectangleToSlide(slide, Convert.ToInt64(BtmCx - scaleSF * shapeLeftOffset), Convert.ToInt64(BtmCy - ft.TopOfFitting * scaleSF) - Convert.ToInt64(scaleSF * shapeTopOffset), Convert.ToInt64(ft.Depth * scaleSF),
								Convert.ToInt64(ft.Height * scaleSF), clHex, clBHex, Convert.ToInt32(scaleSF * ft.BorderThickness), ft.AngleDown / 100.0);
							AddStringToSlide(string.Join(", ", fieldID),
							   slide, Convert.ToInt64(BtmCx + 36000 - scaleSF * shapeLeftOffset + ft.sinAngleDown * 160000), Convert.ToInt64(BtmCy - scaleSF * (ft.TopOfFitting + shapeTopOffset)) - Convert.ToInt64(ft.cosAngleDown * 160000), Math.Max(36000, Convert.ToInt64(ft.Depth * scaleSF) - 36000), 160000, 1000, true, true, "Left");
							RotateLastText(slide, ft.AngleDown / 100.0);
						}
					}
				}
			}
		}

		/// <summary>
		/// Open XML rotation is in 60000ths of a degree, so rotation is taken in degrees; for
		/// example, AngleDown 1500 gives 15 degrees and 900000. Nothing changes unless the last
		/// shape-tree element is a Shape with a text body and body properties.
		/// </summary>
		private void RotateLastText(Slide slide, double rotation)
		{
			if (slide.CommonSlideData != null && slide.CommonSlideData.ShapeTree != null && slide.CommonSlideData.ShapeTree.HasChildren && slide.CommonSlideData.ShapeTree.ChildElements.Last() is Shape shp)
			{
				if (shp.ChildElements.Any(chld => chld is TextBody))
				{
					TextBody body = shp.ChildElements.First(chld => chld is TextBody) as TextBody;
					if (body.BodyProperties != null)
					{
						body.BodyProperties.Rotation = (int)Math.Round(rotation * 60000);
					}
				}
			}
		}

		/// <summary>
		/// A spec named Angle with a non-empty value sets the view angle, parsed with invariant
		/// culture; a failed parse leaves 0.
		/// </summary>
		private void Add3DViewToPage(PdfPage pdfPage, XGraphics xGraphics, PlanogramObj planogram)
		{
			double planogramAngle = 0;
			if (Specifications.Any(sp => !string.IsNullOrEmpty(sp.String1) && !string.IsNullOrEmpty(sp.String2) && sp.String1 == "Angle"))
			{
				double.TryParse(Specifications.First(sp => !string.IsNullOrEmpty(sp.String1) && !string.IsNullOrEmpty(sp.String2) && sp.String1 == "Angle").String2, NumberStyles.Any, CultureInfo.InvariantCulture, out planogramAngle);
			}
			double xScale = (x2 - x) * pdfPage.Width.Point / 100;
			double yScale = (y2 - y) * pdfPage.Height.Point / 100;
			double resolution = 50;
			double xOffset;
			double yOffset;
			double resScale;
			double resScale1;
			// The bitmap has 50 pixels per percentage point of frame, so a frame 0.4 percent or
			// less in either direction gets no image.
			int xPix = Convert.ToInt32(resolution * (x2 - x));
			int yPix = Convert.ToInt32(resolution * (y2 - y));
			if (yPix > 20 && xPix > 20)
			{
				BitmapSource source;
				// The stored view point at index visualExport.n is used only when there is no
				// Angle spec and the index is in range. Its first three values are divided by 1000
				// and the rest by 100. Shading is 1 when any spec is named shading, in any case.
				if (!Specifications.Any(sp => !string.IsNullOrEmpty(sp.String1) && !string.IsNullOrEmpty(sp.String2) && sp.String1 == "Angle") && planogram.ViewPoints.Count > 0 && visualExport.n < planogram.ViewPoints.Count)
				{
					List<long> viewPoint = planogram.ViewPoints[visualExport.n];
					source = planogram.Planogram3DImage(yPix, xPix,
						viewPoint[0] / 1000.0, viewPoint[1] / 1000.0, viewPoint[2] / 1000.0, viewPoint[3] / 100.0, viewPoint[4] / 100.0, viewPoint[5] / 100.0, viewPoint[6] / 100.0, (Specifications.Any(sp => !string.IsNullOrEmpty(sp.String1) && string.Equals(sp.String1, "shading", StringComparison.OrdinalIgnoreCase)) ? 1 : 0));
				}
				else
				{
					source = planogram.Planogram3DImage(yPix, xPix,
					planogramAngle, (Specifications.Any(sp => !string.IsNullOrEmpty(sp.String1) && string.Equals(sp.String1, "shading", StringComparison.OrdinalIgnoreCase)) ? 1 : 0));
				}
				if (source != null)
				{
					// Caps the image at 500000 pixels while keeping its aspect ratio; for example,
					// 1000 by 1000 is scaled by about 0.707, to roughly 707 by 707.
					if (source.PixelHeight * source.PixelWidth > 500000)
					{
						source = ImageManipulation.ScaleDown(source, Math.Sqrt(500000.0 / (source.PixelHeight * source.PixelWidth)));

					}
					// Fits the image inside the frame and centres it on the loose axis. resScale1
					// is the drawn width and resScale the drawn height, in points.
					if (source.PixelWidth / xScale > source.PixelHeight / yScale)
					{
						xOffset = x * pdfPage.Width.Point / 100;
						resScale = source.PixelHeight * xScale / source.PixelWidth;
						yOffset = y * pdfPage.Height.Point / 100 + (yScale - resScale) / 2;
						resScale1 = xScale;
					}
					else
					{
						yOffset = y * pdfPage.Height.Point / 100;
						resScale1 = source.PixelWidth * yScale / source.PixelHeight;
						xOffset = x * visualExport.pageX / 100 + (xScale - resScale1) / 2;
						resScale = yScale;
					}

					AddImageToPage(pdfPage, xGraphics, source, xOffset, yOffset, resScale1, resScale);
				}

			}

		}

		/// <summary>
		/// Front-on drawings are painted in Z order as images or filled rectangles, then position
		/// labels are added on top.
		/// </summary>
		private void Add2DViewToPage(PdfPage pdfPage, XGraphics xGraphics, PlanogramObj planogram)
		{
			bool imageScale = !Specifications.Any(sp => !string.IsNullOrEmpty(sp.String1) && sp.String1.ToLower().Replace(" ", string.Empty) == "noimagescale");
			// The planogram is resized before its Width64, Height64, Bottom64 and Left64 extents
			// are read.
			planogram.ReSize();
			double xScale = (x2 - x) * pdfPage.Width.Point / 100;
			double yScale = (y2 - y) * pdfPage.Height.Point / 100;

			double xOffset;
			double yOffset;
			double resScale;
			if (planogram.Width64 / xScale > planogram.Height64 / yScale)
			{
				xOffset = x * pdfPage.Width.Point / 100;
				resScale = xScale / planogram.Width64;
				yOffset = (yScale - planogram.Height64 * resScale) / 2;
			}
			else
			{
				yOffset = 0;
				resScale = yScale / planogram.Height64;
				xOffset = x * pdfPage.Width.Point / 100 + (xScale - planogram.Width64 * resScale) / 2;
			}
			// Converts drawing coordinates to page points through the fit scale resScale.
			double pixToPrinterPoint = 25400 * resScale / 96;
			double bottom;
			double left;
			// bottom is the page y of the drawing origin and left its page x, both adjusted by the
			// planogram's lower-left extents.
			bottom = y2 * pdfPage.Height.Point / 100 - yOffset + planogram.Bottom64 * resScale;
			left = xOffset - planogram.Left64 * resScale;

			// Each flag is true when no spec with the matching No...Images name exists; a true
			// flag lets that kind of image be drawn.
			bool noDrawPositionImages = !Specifications.Any(sp => sp.String1 == "NoPositionImages");
			bool noDrawBayImages = !Specifications.Any(sp => sp.String1 == "NoBayImages");
			bool noDrawFittingImages = !Specifications.Any(sp => sp.String1 == "NoFittingImages");
			bool noDrawPointOfSaleImages = !Specifications.Any(sp => sp.String1 == "NoPointOfSaleImages");
			bool drawImage;

			// Entries with facingType -1 are left out here and handled as labels later; entries
			// with a negative side are skipped.
			List<FrontOnDrawingObj> drawings = planogram.FrontOnDrawings.Where(fn => fn.facingType > -1 && fn.side >= 0).OrderBy(fn => fn.Z).ToList();
			int iCount = 0;
			foreach (FrontOnDrawingObj fn in drawings)
			{
				double xImgPos = left + fn.X * pixToPrinterPoint;
				double width = fn.Width * pixToPrinterPoint;
				double yImgPos = bottom - (fn.Y + fn.Height) * pixToPrinterPoint;
				double height = fn.Height * pixToPrinterPoint;
				drawImage = false;
				if (fn.FillImageSource != null)
				{
					// Only bays, fittings, positions and type 4 may draw fill images; every other
					// type is drawn as a plain rectangle.
					switch (fn.ObjectOf.typeIndex)
					{
						case PhysicalObj.TypeIndexBay:
							drawImage = noDrawBayImages;
							break;
						case PhysicalObj.TypeIndexFitting:
							drawImage = noDrawFittingImages;
							break;
						case PhysicalObj.TypeIndexPosition:
							drawImage = noDrawPositionImages;
							break;
						case 4:
							drawImage = noDrawPointOfSaleImages;
							break;
						default:
							drawImage = false;
							break;
					}
				}
				if (drawImage)
				{
					BitmapSource bitmapSource;
					if (imageScale)
					{
						// Unless NoImageScale is given, the fill image is re-rendered by
						// FrontOnDrawingExportImage at a size tied to the page scale.
						bitmapSource = FrontOnDrawingExportImage(fn, 13003 * pixToPrinterPoint);
					}
					else
					{
						bitmapSource = fn.FillImageSource;
					}
					// Position orientation modulo 4 picks a 90, 180 or 270 degree turn of the
					// image.
					if (bitmapSource != null && fn.ObjectOf.typeIndex == PhysicalObj.TypeIndexPosition && ((PositionObj)fn.ObjectOf).Orientation % 4 != 0)
					{
						switch (((PositionObj)fn.ObjectOf).Orientation % 4)
						{
							case 1:
								bitmapSource = ImageManipulation.Rotate90(bitmapSource);
								break;
							case 2:
								bitmapSource = ImageManipulation.Rotate180(bitmapSource);
								break;
							case 3:
								bitmapSource = ImageManipulation.Rotate270(bitmapSource);
								break;
						}
					}

					if (bitmapSource == null)
					{
						AddRectangleToPage(pdfPage, xGraphics, xImgPos , yImgPos, width, height, fn.ColourColor, fn.BorderColourColor, true, fn.BorderThickness > 0, fn.BorderThickness * pixToPrinterPoint);
					}
					else
					{
						AddImageToPage(pdfPage, xGraphics, bitmapSource, xImgPos, yImgPos, width, height);
					}
				}
				else
				{
					AddRectangleToPage(pdfPage, xGraphics, xImgPos, yImgPos, width, height, fn.ColourColor, fn.BorderColourColor, true, fn.BorderThickness > 0, fn.BorderThickness * pixToPrinterPoint);
				}
				iCount++;
				// Advances the progress bar every 20 drawings by that share of the drawings and
				// planograms. With 50 drawings it steps twice, and the last 10 are not reported.
				if (iCount % 20 == 0)
				{
					MainWindow.SharedApp.Main.IncrementProgressBar(20.0 / drawings.Count / visualExport.plnCount);
				}
			}
			// PositionLabels defaults to IfNoImage. Never draws no labels, Always labels every
			// position, and any other value skips positions that have a fill image while position
			// images are allowed.
			string position = Specifications.Any(sp => sp.String1 == "PositionLabels" && !string.IsNullOrEmpty(sp.String2)) ? Specifications.First(sp => sp.String1 == "PositionLabels" && !string.IsNullOrEmpty(sp.String2)).String2 : "IfNoImage";
			if (position != "Never")
			{
				foreach (FrontOnDrawingObj fn in planogram.FrontOnDrawings.Where(fn => fn.facingType == -1 && fn.ObjectOf.typeIndex == PhysicalObj.TypeIndexPosition))
				{
					if (noDrawPositionImages && position != "Always")
					{
						if (((PositionObj)fn.ObjectOf).frontOnDrawings.Any(fn => fn != null && fn.FillImageSource != null))
						{
							continue;
						}
					}
					// A label needs non-blank text and a box more than 4 points in each direction.
					if (!string.IsNullOrEmpty(fn.Label) && fn.Label.Replace(" ", string.Empty).Length > 0 && fn.Width * pixToPrinterPoint > 4 && fn.Height * pixToPrinterPoint > 4)
					{
						double width2 = BestAspectTextWidth(xGraphics, fn.Label, (fn.Height - 3) / (fn.Width - 2));
						// width2 is the label's best wrapped width at 10 pt, so this gives 95
						// percent of the font size that fills the box width, rounded down to 0.1
						// and capped at 18. For example, 40 points available with width2 20 gives
						// 19, capped to 18. Sizes of 1 or less are skipped.
						double fontSize = Math.Min(18, Math.Floor(95 * (fn.Width * pixToPrinterPoint - 2) / width2) / 10.0);
						if (fontSize > 1.0)
						{
							AddFormattedStringToPage(fn.Label, pdfPage, xGraphics, left + fn.X * pixToPrinterPoint + 1, bottom - (fn.Y + fn.Height) * pixToPrinterPoint + 1, fn.Width * pixToPrinterPoint - 2, fn.Height * pixToPrinterPoint - 2, fontSize, fn.LabelColour == "Black");
						}
					}

				}
			}
		}

		private double BestAspectTextWidth(XGraphics xGraphics, string labelText, double aspectRatio)
		{
			List<List<List<int>>> stringSizeI = TextSizeOptions(xGraphics, labelText);
			return BestAspectTextWidth(stringSizeI, aspectRatio);
		}

		/// <summary>
		/// Chooses the wrapping whose (lines × 14000 + 2800) divided by its widest line is closest
		/// to aspectRatio, then returns that widest line divided by 1000. Each break between words
		/// on a line adds 2779.
		/// </summary>
		private double BestAspectTextWidth(List<List<List<int>>> textSizeOptions, double aspectRatio)
		{
			double lineHeight = 14000;
			double lineSpacing = 2800;
			double width = textSizeOptions.OrderBy(ll => Math.Abs(aspectRatio - (ll.Count * lineHeight + lineSpacing) / ll.Max(l => l.Sum() + (l.Count - 1) * 2779))).First().Max(l => (l.Count == 1 ? l[0] : l.Sum() + (l.Count - 1) * 2779));
			return width / 1000;
		}

		/// <summary>
		/// Option 0 is the whole label on one line. Each further option greedily re-wraps the words
		/// to just under the previous widest line. Widths are 10 pt Arial measurements times 1000,
		/// rounded.
		/// </summary>
		private List<List<List<int>>> TextSizeOptions(XGraphics xGraphics, string labelText)
		{
			List<List<List<int>>> stringSizeI = new();
			List<string> words = labelText.Split(" ").Where(s => s.Length > 0).ToList();
			XFont xFont = new XFont("Arial", 10, XFontStyleEx.Regular);
			var wordLenI = words.Select(s => (int)Math.Round(1000 * xGraphics.MeasureString(s, xFont).Width)).ToList();
			// No wrapping can be narrower than the longest word, so the loop ends once the widest
			// line reaches it.
			int tgtLR = wordLenI.Max();
			List<List<int>> strinSzPriIn = new() { words.Select(s => (int)Math.Round(1000 * xGraphics.MeasureString(s, xFont).Width)).ToList() };
			stringSizeI.Add(strinSzPriIn);
			int trgtLrA = strinSzPriIn[0].Count == 1 ? strinSzPriIn[0][0] : strinSzPriIn[0].Sum() + (strinSzPriIn[0].Count - 1) * 2779;
			// The target falls strictly on each pass because the new widest line is no wider than
			// the decremented target, so the loop always ends.
			while (trgtLrA > tgtLR)
			{
				trgtLrA--;
				List<List<int>> inPriSzIn = new();
				int j = 1;
				int linR = wordLenI[0];
				List<int> lin = new() { wordLenI[0] };
				while (j < wordLenI.Count)
				{
					// A word joins the current line only if it still fits within the target after
					// adding the 2779 gap; otherwise it starts a new line, even when it is wider
					// than the target on its own.
					if (linR + wordLenI[j] + 2779 <= trgtLrA)
					{
						lin.Add(wordLenI[j]);
						linR += wordLenI[j] + 2779;
					}
					else
					{
						inPriSzIn.Add(lin);
						lin = new() { wordLenI[j] };
						linR = wordLenI[j];
					}
					j++;
				}
				inPriSzIn.Add(lin);
				stringSizeI.Add(inPriSzIn);
				trgtLrA = inPriSzIn.Max(lst => lst.Count == 1 ? lst[0] : lst.Sum() + (lst.Count - 1) * 2779);
			}
			return stringSizeI;
		}
	}
}
