/*
 * Builds small Bgra32 images at 96 dpi for chests and faces. Each method scales real dimensions to
 * a pixel size, fills a byte array four bytes per pixel, and passes it to BitmapSource.Create.
 * Most rows are built once as byte lists and then repeated or picked per row, so all rows of one
 * kind have identical bytes. The methods share no state and can be called in any order. The chest
 * movement images use a nearly transparent background (alpha 1) with marks drawn at alpha 0xC0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Spanner2 {

    public static class FaceBrusher {

        #region CHESTS DRAWING

        /// <summary>
        /// Draws a marker on a background sized from the fitting and scaled to the position. The
        /// marker is a ringed disc for arrow -1, or a triangle pointing left, up, right or down for
        /// 0 to 3. Any other arrow value returns only the background.
        /// </summary>
        public static BitmapSource ManualInsertChestMovement(PositionObj position, FittingObj fitting, int arrow) {
            // SCALES
            double pWidth = Convert.ToDouble(position.Width);
            double pDepth = Convert.ToDouble(position.Depth);
            double tWidth = (fitting.Width * 2);
            double tDepth = Convert.ToDouble(fitting.Depth - fitting.FrontWall - fitting.BackWall);
            // ps is half the smaller position side, and ts maps ps to 25 pixels. For example, a
            // 100 by 200 position gives ps = 50 and ts = 0.5.
            double ps = Math.Min(pWidth, pDepth) / 2;
            double ts = 25 / ps;

            // With ts = 0.5 and a fitting 60 wide, wi = 60. The floor of 10 keeps tiny fittings
            // visible.
            int wi = Math.Max(10, (int)Math.Round(tWidth * ts)); // Chest 2 x width
            // (wi*32+31)/32 is just wi in integer division, so the stride is wi*4 bytes (wi = 10
            // gives 40).
            int sli = (((wi * 32 + 31) / 32)) * 4;
            int hi = Math.Max(10, (int)Math.Round(tDepth * ts)); // Chest depth of part to be shown
            // hf is the marker centre row, taken from the position's Z plus half its depth minus
            // the back wall, then clamped to rows 4 to hi-4.
            int hf = Math.Max(4, Math.Min(hi - 4, (int)Math.Round(ts * (position.Z + (position.Depth / 2) - fitting.BackWall))));
            int wf = wi / 2;
            // sd is the marker size in pixels, nominally ts*ps = 25. It is then cut to the room
            // below hf and right of wf so the drawing stays inside the image.
            int sd = (int)Math.Round(ts * ps); // insert size, whichever makes more sense based on dimensions

            if (sd > hi - hf) {
                sd = hi - hf;
            }
            if (sd > wi - wf) {
                sd = wi - wf;
            }

            // Each background pixel is B,G,R = 0 with alpha 1, so it is almost transparent but not
            // fully empty.
            List<byte> bck = new List<byte> { 0, 0, 0, 1 };
            List<byte> emptyLine = Enumerable.Range(0, wi).SelectMany(x => bck).ToList();
            while (emptyLine.Count < sli) {
                emptyLine.Add(0x00);
            }

            // The row is copied into a flat array, so the per-pixel writes below change only this
            // image.
            byte[] bytes = Enumerable.Range(0, hi).SelectMany(y => emptyLine).ToArray();

            switch (arrow) {
                case -1: // diamond insert, draw a round striped mask at the centre
                    // The bounds checks are part of the loop conditions, so the first out-of-range
                    // index ends the loop rather than being skipped.
                    for (int z = Math.Max(0, hf - (sd / 2) + 1); z < hf + (sd / 2) && z >= 0 && z < hi; z++) {
                        int ty = z * sli;
                        for (int fn = wf - (sd / 2) + 1; fn < wf + (sd / 2) && fn >= 0 && fn < wi; fn++) {
                            // This is the rounded Euclidean distance from the centre (wf, hf), and
                            // pixels closer than sd/2 form the disc.
                            int dimToCentre = (int)Math.Round(Math.Sqrt(((z - hf) * (z - hf)) + ((fn - wf) * (fn - wf))));
                            if (dimToCentre < sd / 2) {
                                bytes[ty + (fn * 4) + 3] = 0xC0;
                                // Integer halving makes rings two pixels wide. Distances 0 and 1
                                // are coloured, 2 and 3 are left dark, 4 and 5 are coloured, and
                                // so on.
                                if ((dimToCentre / 2) % 2 == 0) {
                                    bytes[ty + (fn * 4) + 1] = 0xD7;
                                    bytes[ty + (fn * 4) + 2] = 0xFF;
                                }
                            }
                        }
                    }
                    break;
                case 0: // Left Arrow
                    // Steps columns leftward from the centre. tx is half the triangle height: at z
                    // = wf it is sd/2, and it shrinks to 0 at z = wf-sd+1, so the tip points left.
                    // With sd = 25, the base column spans rows hf-12 to hf+12.
                    for (int z = wf; z > wf - sd && z >= 0 && z < wi; z--) {
                        int tx = (sd - wf + z) / 2;
                        for (int fn = hf - tx; fn <= hf + tx && fn < hi && fn >= 0; fn++) {
                            bytes[(fn * sli) + (z * 4) + 3] = 0xC0;
                            // The base column and the two edge rows keep only the alpha, leaving a
                            // dark outline around the coloured interior.
                            if (z < wf && fn != hf - tx && fn != hf + tx - 1) {
                                bytes[(fn * sli) + (z * 4) + 1] = 0xD7;
                                bytes[(fn * sli) + (z * 4) + 2] = 0xFF;
                            }
                        }
                    }
                    break;
                case 1: // Up arrow
                    // This mirrors the left arrow on the vertical axis. Rows go upward from hf,
                    // and the columns wf-tx to wf+tx-1 narrow towards the tip.
                    for (int fn = hf; fn > hf - sd && fn >= 0 && fn < hi; fn--) {
                        int tx = (sd - hf + fn) / 2;
                        int a = fn * sli;
                        for (int z = wf - tx; z < wf + tx && z >= 0 && z < wi; z++) {
                            bytes[a + (z * 4) + 3] = 0xC0;
                            if (fn != 0 && z != wf - tx && z != wf + tx - 1) {
                                bytes[a + (z * 4) + 1] = 0xD7;
                                bytes[a + (z * 4) + 2] = 0xFF;
                            }
                        }
                    }
                    break;
                case 2: // Right arrow
                    // This mirrors the left arrow. Columns go rightward from wf, and tx =
                    // (sd+wf-z)/2 shrinks to 0 at the tip.
                    for (int z = wf; z < wf + sd && z >= 0 && z < wi; z++) {
                        int tx = (sd + wf - z) / 2;
                        for (int fn = hf - tx; fn <= hf + tx && fn < hi && fn >= 0; fn++) {
                            bytes[(fn * sli) + (z * 4) + 3] = 0xC0;
                            if (z > wf && fn != hf - tx && fn != hf + tx - 1) {
                                bytes[(fn * sli) + (z * 4) + 1] = 0xD7;
                                bytes[(fn * sli) + (z * 4) + 2] = 0xFF;
                            }
                        }
                    }
                    break;
                case 3: // Down arrow
                    // Rows go downward from hf, with the widest row at hf, so the tip points down.
                    for (int fn = hf; fn < hf + sd && fn >= 0 && fn < hi; fn++) {
                        int tx = (sd + hf - fn) / 2;
                        int a = fn * sli;
                        for (int z = wf - tx; z < wf + tx && z >= 0 && z < wi; z++) {
                            bytes[a + (z * 4) + 3] = 0xC0;
                            if (fn != 0 && z != wf - tx && z != wf + tx - 1) {
                                bytes[a + (z * 4) + 1] = 0xD7;
                                bytes[a + (z * 4) + 2] = 0xFF;
                            }
                        }
                    }
                    break;
            }

            return BitmapSource.Create(wi, hi, 96, 96, PixelFormats.Bgra32, null, bytes, sli);
        }

        /// <summary>
        /// Draws the position's footprint as a filled, outlined rectangle inside a canvas at least
        /// as large as twice the fitting width and the fitting's inner depth.
        /// </summary>
        public static BitmapSource ManualClearChestMovement(PositionObj position, FittingObj fitting) {
            // SCALES
            double pWidth = Convert.ToDouble(position.Width);
            double pDepth = Convert.ToDouble(position.Depth);
            double tWidth = (fitting.Width * 2);
            double tDepth = Convert.ToDouble(fitting.Depth - fitting.FrontWall - fitting.BackWall);
            // The canvas is never smaller than the position, so the offsets below are never
            // negative.
            if (tWidth < pWidth) {
                tWidth = pWidth;
            }
            if (tDepth < pDepth) {
                tDepth = pDepth;
            }
            const int DEFAULT_WIDTH = 40;

            // The position width always maps to 40 pixels. For example, a position 100 by 150
            // gives s = 0.4, wi = 40 and hi = 60, and a fitting 80 wide then gives w = 64 and
            // wOffset = 12.
            double s = DEFAULT_WIDTH / pWidth;

            int wi = (int)Math.Round(pWidth * s);
            int hi = (int)Math.Round(pDepth * s);
            int w = Math.Max(wi, (int)Math.Round(tWidth * s));
            int sl = (((w * 32 + 31) / 32)) * 4;
            int h = Math.Max(hi, (int)Math.Round(tDepth * s));
            int wOffset = (w - wi) / 2; // INSTANTIATING WIDTH OFFSET
            int hOffset; // INSTANTIATING DEPTH OFFSET

            // ZFlow chooses the vertical placement: "Front to Back" puts the rectangle at the
            // bottom, "Back to Front" at the top, and any other value centres it.
            if (fitting.ZFlow == "Front to Back") {
                hOffset = h - hi;
            } else if (fitting.ZFlow == "Back to Front") {
                hOffset = 0;
            } else {
                hOffset = (h - hi) / 2;
            }

            List<byte> bck = new List<byte> { 0, 0, 0, 1 };
            List<byte> border = new List<byte> { 0, 0, 0, 0xC0 };
            List<byte> fill = new List<byte> { 0, 0xD7, 0xFF, 0xC0 };
            List<byte> bckLine = Enumerable.Range(0, w).SelectMany(i => bck).ToList();
            while (bckLine.Count < sl) {
                bckLine.Add(0x00);
            }
            // Columns wOffset through wOffset+wi are outline, and everything else is background.
            List<byte> borderLine = Enumerable.Range(0, w).SelectMany(i => {
                if (i < wOffset) {
                    return bck;
                } else if (i > wOffset + wi) {
                    return bck;
                } else {
                    return border;
                }
            }).ToList();
            while (borderLine.Count < sl) {
                borderLine.Add(0x00);
            }
            // Columns wOffset and wOffset+wi are outline, the columns between them are fill, and
            // columns outside are background.
            List<byte> fillLine = Enumerable.Range(0, w).SelectMany(i => {
                if (i < wOffset) {
                    return bck;
                } else if (i > wOffset + wi) {
                    return bck;
                } else if (i == wOffset || i == wOffset + wi) {
                    return border;
                } else {
                    return fill;
                }
            }).ToList();
            while (fillLine.Count < sl) {
                fillLine.Add(0x00);
            }

            // Each row reuses one of three prepared lines. The first and last rectangle rows are
            // outline, rows between them use the fill line, and rows outside the rectangle are
            // background.
            byte[] bytes = Enumerable.Range(0, h).SelectMany(y => {
                if (y < hOffset) {
                    return bckLine;
                } else if (y > hOffset + hi) {
                    return bckLine;
                } else if (y == hOffset || y == hOffset + hi - 1) {
                    return borderLine;
                } else {
                    return fillLine;
                }
            }).ToArray();
            return BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, bytes, sl);
        }

        /// <summary>
        /// Draws a 50-row strip whose width is the ratio of width to centralShown, with a marked
        /// band in the middle of each row.
        /// </summary>
        public static BitmapSource PositionInChestMovingTop(long width, long centralShown) {
            // SCALES
            double wTarget = Convert.ToDouble(width);
            double dTarget = Convert.ToDouble(centralShown);
            if (dTarget > wTarget) {
                wTarget = dTarget;
            }
            int MIN_CONVEYOR_WIDTH = 6;

            // Because wTarget is at least dTarget, the ratio is at least 1, and it is then raised
            // to at least 6 pixels.
            int lineWidth = (int)Math.Round(wTarget / dTarget);
            if (lineWidth < MIN_CONVEYOR_WIDTH) {
                lineWidth = MIN_CONVEYOR_WIDTH;
            }

            int stride = (((lineWidth * 32 + 31) / 32)) * 4; //  {int} '((width * 32 + 31)/32)*4

            List<byte> bgra = new List<byte> { 0, 0, 0, 1 };
            List<byte> ln = Enumerable.Range(0, lineWidth).SelectMany(i => bgra).ToList();
            // ofs is the byte index of the middle pixel. The writes below make pixels mid-1 and
            // mid opaque with zero colour, and pixels mid-3, mid-2, mid+1 and mid+2 opaque with G
            // = 0xD7 and R = 0xFF.
            int ofs = 4 * (lineWidth / 2);
            ln[ofs - 1] = 0xFF;
            // The minimum width of 6 keeps these indexes in range. With lineWidth 6, ofs = 12, and
            // the writes touch bytes 1 to 23 of a 24-byte row.
            ln[ofs + 3] = 0xFF;
            ln[ofs + 5] = 0xD7;
            ln[ofs + 6] = 0xFF;
            ln[ofs + 7] = 0xFF;
            ln[ofs + 9] = 0xD7;
            ln[ofs + 10] = 0xFF;
            ln[ofs + 11] = 0xFF;
            ln[ofs - 7] = 0xD7;
            ln[ofs - 6] = 0xFF;
            ln[ofs - 5] = 0xFF;
            ln[ofs - 11] = 0xD7;
            ln[ofs - 10] = 0xFF;
            ln[ofs - 9] = 0xFF;
            while (ln.Count < stride) {
                ln.Add(0x00);
            }

            byte[] bytes = Enumerable.Range(0, 50).SelectMany(i => ln).ToArray();
            return BitmapSource.Create(lineWidth, 50, 96, 96, PixelFormats.Bgra32, null, bytes, stride);
        }

        /// <summary>
        /// Renders a fitting's top face as fill colour with a border, showing the four walls.
        /// Colours are parsed from the fitting's colour strings.
        /// </summary>
        public static BitmapSource ChestTopFaceBitmapSource(FittingObj fitting) {
            Color fillColour = (Color)ColorConverter.ConvertFromString(fitting.Colour);
            Color borderColour = (Color)ColorConverter.ConvertFromString(fitting.BorderColour);

            double pixelWidth = fitting.Width;
            double borderWidth = fitting.BorderThickness;
            double leftWallW = fitting.LeftWall;
            double rightWallW = fitting.RightWall;
            // Width-related sizes are halved together until the width is at most 800, which keeps
            // proportions (2000 wide with border 8 becomes 500 with border 2). Depth is halved
            // separately.
            while (pixelWidth > 800) {
                pixelWidth /= 2;
                borderWidth /= 2;
                leftWallW /= 2;
                rightWallW /= 2;
            }
            double pixelHeight = fitting.Depth;
            double borderHeight = fitting.BorderThickness;
            double frontWallH = fitting.FrontWall;
            double backWallH = fitting.BackWall;
            while (pixelHeight > 800) {
                pixelHeight /= 2;
                borderHeight /= 2;
                frontWallH /= 2;
                backWallH /= 2;
            }

            int pW = Math.Max(1, Convert.ToInt32(pixelWidth));
            int bdrW = Math.Max(0, Convert.ToInt32(borderWidth));
            int leftWall = Math.Max(0, Convert.ToInt32(leftWallW));
            int rightWall = Math.Max(0, Convert.ToInt32(rightWallW));
            int pH = Math.Max(1, Convert.ToInt32(pixelHeight));
            int bdrH = Math.Max(0, Convert.ToInt32(borderHeight));
            int frontWall = Math.Max(0, Convert.ToInt32(frontWallH));
            int backWall = Math.Max(0, Convert.ToInt32(backWallH));

            int stride32 = (((pW * 32) + 31) / 32); // how many pixels, 32 bits per element
            int stride = stride32 * 4; // now stride is how many BYTES

            byte[] borderBGRA = [borderColour.B, borderColour.G, borderColour.R, borderColour.A];
            byte[] fillBGRA = [fillColour.B, fillColour.G, fillColour.R, fillColour.A];
            byte[] borderLine = Enumerable.Range(0, stride32).SelectMany(fn => borderBGRA).ToArray();
            // Pixel positions are 1-based here. With pW = 100 and bdrW = 2, pixels 1 to 2 are
            // border, 3 to 97 are fill, and 98 to 100 are border.
            int lastFillPixel = pW - bdrW - 1;
            byte[] fillLine = Enumerable.Range(1, stride32).SelectMany(fn => {
                if (fn > bdrW && fn <= lastFillPixel) {
                    return fillBGRA;
                } else {
                    return borderBGRA;
                }
            }).ToArray();
            // In wall rows, only the left-wall and right-wall strips get the fill colour, and the
            // space between them is painted in the border colour.
            int secondBorderStart = leftWall - bdrW;
            int secondBorderEnd = pW - rightWall + bdrW - 1;
            byte[] fillLineWithBorders = Enumerable.Range(1, stride32).SelectMany(fn => {
                if (fn > bdrW && (fn <= secondBorderStart || (fn > secondBorderEnd && fn < lastFillPixel))) {
                    return fillBGRA;
                } else {
                    return borderBGRA;
                }
            }).ToArray();
            List<byte[]> bytes = [borderLine, fillLine, fillLineWithBorders];
            int zones;
            List<int> zoneTypes = [];
            // Each row is classified top to bottom as border, back wall (full fill line), the span
            // between the walls, front wall (full fill line), then the bottom border.
            for (int y = 0; y < pH; y++) {
                if (y <= bdrH) {
                    zones = 0;
                } else if (y < backWall - bdrH) {
                    zones = 1;
                } else if (y < pH - frontWall + bdrH) {
                    zones = 2;
                } else if (y < pH - bdrH) {
                    zones = 1;
                } else {
                    zones = 0;
                }
                zoneTypes.Add(zones);
            }
            // zoneTypes indexes into the three prepared lines, so each row copies one of them.
            byte[] b = Enumerable.Range(0, pH).SelectMany(i => bytes[zoneTypes[i]]).ToArray();

            return BitmapSource.Create(pW, pH, 96, 96, PixelFormats.Bgra32, null, b, stride);
        }

        /// <summary>
        /// Draws a rectangle with a border of the given thickness. The border is first capped at
        /// half of each side, then each side is halved until it is at most 1024.
        /// </summary>
        public static BitmapSource FaceBitmapSource(Color colour, Color borderColour, int borderThickness, int width, int height) {
            int bdrThkW = Math.Min(borderThickness, width / 2);
            int bdrThkH = Math.Min(borderThickness, height / 2);
            // Borders halve with their side. For example, width 3000 with border 10 becomes 750
            // with border 2.
            while (height > 1024) {
                height /= 2;
                bdrThkH /= 2;
            }
            while (width > 1024) {
                width /= 2;
                bdrThkW /= 2;
            }

            int stride32 = ((width * 32 + 31) / 32); // how many pixels, 32 bits per element
            int stride = stride32 * 4; // now stride is how many BYTES

            byte[] borderBGRA = [borderColour.B, borderColour.G, borderColour.R, borderColour.A];
            byte[] fillBGRA = [colour.B, colour.G, colour.R, colour.A];
            byte[] borderLine = Enumerable.Range(0, stride32).SelectMany(fn => borderBGRA).ToArray();
            // A column is fill when its 1-based position is greater than the border and at most
            // width-border; rows are handled the same way below.
            byte[] fillLine = Enumerable.Range(1, stride32).SelectMany(fn => {
                if (fn > bdrThkW && fn <= width - bdrThkW) {
                    return fillBGRA;
                } else {
                    return borderBGRA;
                }
            }).ToArray();

            byte[] b = Enumerable.Range(1, height).SelectMany(fn => {
                if (fn > bdrThkH && fn <= height - bdrThkH) {
                    return fillLine;
                } else {
                    return borderLine;
                }
            }).ToArray();
            // Any exception from BitmapSource.Create makes this method return null. Errors raised
            // earlier, such as a negative count in Enumerable.Range, still propagate.
            try {
                return BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, b, stride);
            }
            catch {
                return null;
            }
        }

        #endregion

    }

}
