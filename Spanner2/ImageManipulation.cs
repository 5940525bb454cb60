/*
 * Static WPF bitmap helpers for hashing, encoding, a text form, flips, rotations, crops, pads,
 * trims, tiling, joins, scaling, corner warps and colour or transparency changes. Most pixel
 * methods follow one path: convert the input to Bgra32, copy its pixels into a byte array whose
 * stride is width times four, rewrite or re-index that array, and pass it to BitmapSource.Create,
 * which leaves the input bitmap untouched. The Clear methods instead edit a caller-owned BGRA
 * buffer in place. No state is kept, and some methods feed others: RenderToBitmapSource calls
 * TrimBitmapSource, GradientDarkenBitmapSource calls the edge darkeners, and ColourGray takes
 * GrayScale's result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using static System.Net.Mime.MediaTypeNames;
using static System.Runtime.CompilerServices.RuntimeHelpers;

namespace Spanner2
{
    public static class ImageManipulation
    {
        /// <summary>
        /// Builds a code from a SHA-256 of the raw pixel bytes plus a one-letter suffix saying
        /// whether the image counts as transparent, so identical pixels in the same format always
        /// give the same code. A null image gives an empty string. Pixels are read in the image's
        /// own format, so the same picture held in two formats yields two different codes.
        /// </summary>
        public static string RepeatableImageCode(BitmapSource img)
        {
            if (img == null) return string.Empty;
            // The stride here is the row size rounded up to whole bytes, not to four-byte words: a
            // 3-pixel-wide 24-bit image gives (72 + 7) / 8 = 9 bytes.
            int stride = (img.PixelWidth * img.Format.BitsPerPixel + 7) / 8;
            byte[] pixels = new byte[img.PixelHeight * stride];
            img.CopyPixels(pixels, stride, 0);
            bool transparent;
            // Formats under 32 bits count as opaque and formats over 32 bits as transparent,
            // without any pixel being read. Only formats of exactly 32 bits have their alpha bytes
            // averaged.
            if (img.Format.BitsPerPixel < 32) transparent = false;
            else if (img.Format.BitsPerPixel > 32) transparent = true;
            else
            {
                List<byte> alphasAsList = new List<byte>();
                // Every fourth byte from index 3 is read as an alpha value, which is where alpha
                // sits in a four-byte BGRA pixel.
                for (int i = 3; i < pixels.Length; i += 4) alphasAsList.Add(pixels[i]);
                // Mean alpha as a fraction of full opacity. With 100 pixels, 98 opaque and 2
                // clear, it is 98 × 255 / (255 × 100) = 0.98, below 0.99, so the image counts as
                // transparent. A 32-bit image with no pixels gives 0 / 0, which is NaN, and NaN <
                // 0.99 is false, so that image counts as opaque.
                double alpha = Convert.ToDouble(alphasAsList.Sum(b => Convert.ToInt64(b))) / (255.0 * alphasAsList.Count);
                transparent = alpha < 0.99;
            }
            // The hash bytes are passed to ToolkitFunctions.ToBase24, and the result gets 'p'
            // appended when the image is transparent and 'j' otherwise.
            using (var sha = SHA256.Create()) return ToolkitFunctions.ToBase24(sha.ComputeHash(pixels)) + (transparent ? "p" : "j");
        }


        /// <summary>
        /// Encodes the bitmap in memory as a single-frame PNG and returns the file bytes. PNG is
        /// lossless and keeps the alpha channel.
        /// </summary>
        public static byte[] ConvertBitmapSourceToPngBytes(BitmapSource bitmapSource)
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmapSource));
            using (var stream = new MemoryStream())
            {
                encoder.Save(stream);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Works like the PNG converter but uses the JPEG encoder. JPEG is lossy and has no alpha
        /// channel, so transparency is lost, and encoding the result again loses more detail.
        /// </summary>
        public static byte[] ConvertBitmapSourceToJpgBytes(BitmapSource bitmapSource)
        {
            var encoder = new JpegBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmapSource));
            using (var stream = new MemoryStream())
            {
                encoder.Save(stream);
                return stream.ToArray();
            }
        }
        /// <summary>
        /// Rasterises a vector DrawingImage into a frozen Pbgra32 bitmap at 96 DPI. A null image, a
        /// null drawing or empty bounds give null.
        /// </summary>
        public static BitmapSource RenderDrawingImageToBitmapSource(DrawingImage drawingImage)
        {
            if (drawingImage == null || drawingImage.Drawing == null) return null;
            var imgRect = drawingImage.Drawing.Bounds;
            if (imgRect.IsEmpty) return null;
            // The drawing is drawn at its own coordinates, so the bitmap has to reach from the
            // origin to the far edge of the bounds.
            var drawingVisual = new DrawingVisual();
            using (var drawingContext = drawingVisual.RenderOpen()) drawingContext.DrawDrawing(drawingImage.Drawing);
            // The offset is added to the size so that content placed away from the origin is not
            // cut off. Bounds at X 10 with width 20.3 give ceil(30.3) = 31 pixels, and the first
            // 10 columns stay transparent.
            var width = (int)Math.Ceiling(imgRect.Width + imgRect.X);
            var height = (int)Math.Ceiling(imgRect.Height + imgRect.Y);
            var renderBitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            renderBitmap.Render(drawingVisual);
            // Freezing makes the bitmap read-only, which lets other threads use it.
            if (renderBitmap.CanFreeze) renderBitmap.Freeze();
            return renderBitmap;
        }
        /// <summary>
        /// Extension method that returns the SHA-256 of the raw pixel bytes as 64 lowercase hex
        /// characters. It uses the same byte-rounded stride as RepeatableImageCode, so for a given
        /// image both methods hash the same bytes.
        /// </summary>
        public static string GetSha256Hash(this BitmapSource bitmapSource)
        {
            int stride = (bitmapSource.PixelWidth * bitmapSource.Format.BitsPerPixel + 7) / 8;
            byte[] pixels = new byte[bitmapSource.PixelHeight * stride];
            bitmapSource.CopyPixels(pixels, stride, 0);

            using (var sha256 = SHA256.Create())
            {
                byte[] hash = sha256.ComputeHash(pixels);
                // BitConverter writes pairs such as 'A3-0F'. Removing the dashes and lowering the
                // case turns that into 'a30f'.
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }
        /// <summary>
        /// Pastes each source onto a new Bgra32 canvas of the given size, at the point with the
        /// same index. A later source overwrites an earlier one where they overlap; pixels are not
        /// blended.
        /// </summary>
        public static BitmapSource CombineBitmapsSafe(int masterWidth, int masterHeight, List<BitmapSource> sources, List<Point> coordinates)
        {
            // A new WriteableBitmap starts with every byte at 0, so any area no source covers
            // stays transparent black.
            var writable = new WriteableBitmap(masterWidth, masterHeight, 96, 96, PixelFormats.Bgra32, null);
            int bytesPerPixel = (writable.Format.BitsPerPixel + 7) / 8;

            // Only as many pairs as the shorter list holds are drawn. Extra entries in the longer
            // list are ignored.
            int n = Math.Min(sources.Count, coordinates.Count);

            for (int i = 0; i < n; i++)
            {
                var point = coordinates[i];
                var source = sources[i];
                // Converting to Bgra32 gives the source the same byte layout as the canvas, so
                // whole rows can be written without changing any pixel.
                if (source.Format != PixelFormats.Bgra32) source = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
                int w = source.PixelWidth;
                int h = source.PixelHeight;
                // With four bytes per pixel this row length is the exact stride, so the copied
                // rows have no gaps between them.
                int strideBytes = w * bytesPerPixel;
                byte[] sourcePixels = new byte[h * strideBytes];
                source.CopyPixels(sourcePixels, strideBytes, 0);
                // Coordinates are cut toward zero, so (3.7, 2.2) puts the top-left corner at pixel
                // (3, 2). The rectangle has to fit inside the canvas, because WritePixels rejects
                // one that does not.
                writable.WritePixels(new Int32Rect((int)point.X, (int)point.Y, w, h), sourcePixels, strideBytes, 0);
            }
            // The canvas is frozen before it is returned, so the result is read-only and other
            // threads can use it.
            writable.Freeze();
            return writable;
        }
        /// <summary>
        /// n &amp; (n - 1) clears the lowest set bit, which leaves zero only when exactly one bit
        /// is set: 8 &amp; 7 = 0, but 6 &amp; 5 = 4. The n &gt; 0 test rules out zero and negative
        /// numbers first.
        /// </summary>
        static bool IsPowerOfTwo(int n) => n > 0 && (n & (n - 1)) == 0;
        /// <summary>
        /// Stretches the image so that each side becomes the next power of two. A side that is
        /// already a power of two keeps its length, and when both sides are, the image is returned
        /// as it is.
        /// </summary>
        public static BitmapSource POTImage(BitmapSource bitmapSource)
        {
            try
            {

                if (bitmapSource == null) return null;
                // An image with zero width or height has nothing to stretch and comes back
                // unchanged.
                if (bitmapSource.PixelHeight < 1 || bitmapSource.PixelWidth < 1) return bitmapSource;
                if (IsPowerOfTwo(bitmapSource.PixelHeight) && IsPowerOfTwo(bitmapSource.PixelWidth)) return bitmapSource;

                // A 300 × 200 image becomes 512 × 256, so the scales are 512 / 300 ≈ 1.707 across
                // and 256 / 200 = 1.28 down.
                var newWidth = Convert.ToDouble(BitOperations.RoundUpToPowerOf2(Convert.ToUInt32(bitmapSource.PixelWidth)));
                var newHeight = Convert.ToDouble(BitOperations.RoundUpToPowerOf2(Convert.ToUInt32(bitmapSource.PixelHeight)));
                double xScale = newWidth / bitmapSource.PixelWidth;
                double yScale = newHeight / bitmapSource.PixelHeight;

                ScaleTransform scale = new(xScale, yScale);

                // TransformedBitmap does the resampling with the platform's own scaling, not with
                // a pixel loop.
                return new TransformedBitmap(bitmapSource, scale);
            }
            catch
            {
                // Any failure during sizing or scaling returns the original image instead of
                // throwing.
                return bitmapSource;
            }
        }
        /// <summary>
        /// Finds the average colour weighted by alpha, so a fully clear pixel adds nothing and a
        /// half-clear pixel counts half. The colour returned is always fully opaque.
        /// </summary>
        public static Color ColorFromBitmapSource(BitmapSource bitmapSource)
        {
            if (bitmapSource.Format != PixelFormats.Bgra32) bitmapSource = new FormatConvertedBitmap(bitmapSource, PixelFormats.Bgra32, null, 0);
            // For 32-bit pixels this stride equals width × 4 exactly: width 5 gives (160 + 31) /
            // 32 × 4 = 20.
            int stride = (bitmapSource.PixelWidth * 32 + 31) / 32 * 4;
            byte[] pixels = new byte[bitmapSource.PixelHeight * stride];
            bitmapSource.CopyPixels(pixels, stride, 0);
            long tot = 0, gTot = 0, rTot = 0, bTot = 0;
            for (int y = 0; y < bitmapSource.PixelHeight; y++)
            {
                int sY = stride * y;
                for (int x = 0; x < bitmapSource.PixelWidth; x++)
                {
                    int index = sY + (4 * x);
                    long alpha = pixels[index + 3];
                    tot += alpha;
                    // In BGRA, offset 2 holds red and offset 1 holds green, so gTot sums red and
                    // rTot sums green. The assignments below pair gTot with r and rTot with g.
                    gTot += alpha * pixels[index + 2];
                    rTot += alpha * pixels[index + 1];
                    bTot += alpha * pixels[index + 0];
                }
            }
            // Each channel is its weighted sum divided by the total alpha, rounded and held to
            // 0..255. An opaque red pixel and a blue pixel of alpha 128 give red 255 × 255 / 383 ≈
            // 170 and blue 128 × 255 / 383 ≈ 85.
            byte r = (byte)Math.Min(255, Math.Max(0, (int)Math.Round((double)gTot / (double)tot)));
            byte g = (byte)Math.Min(255, Math.Max(0, (int)Math.Round((double)rTot / (double)tot)));
            byte b = (byte)Math.Min(255, Math.Max(0, (int)Math.Round((double)bTot / (double)tot)));
            return new System.Windows.Media.Color { A = 255, R = r, G = g, B = b };
        }
        /// <summary>
        /// Makes light pixels see-through: alpha falls to 255 minus the smallest colour channel.
        /// White becomes fully clear, black keeps its alpha, and the colour bytes are left as they
        /// were.
        /// </summary>
        public static BitmapSource WhiteColourMadeTransparent(BitmapSource bitmapSource)
        {
            if (bitmapSource.Format != PixelFormats.Bgra32) bitmapSource = new FormatConvertedBitmap(bitmapSource, PixelFormats.Bgra32, null, 0);
            int stride = (bitmapSource.PixelWidth * 32 + 31) / 32 * 4;
            byte[] pixels = new byte[bitmapSource.PixelHeight * stride];
            bitmapSource.CopyPixels(pixels, stride, 0);

            int w = bitmapSource.PixelWidth;
            int h = bitmapSource.PixelHeight;

            for (int row = 0; row < h; row++)
            {
                int rowStart = row * stride;
                for (int col = 0; col < w; col++)
                {
                    // BGRA: [B, G, R, A]
                    int idx = rowStart + col * 4;
                    byte b = pixels[idx + 0];
                    byte g = pixels[idx + 1];
                    byte r = pixels[idx + 2];
                    byte a = pixels[idx + 3];
                    // A pixel with B 200, G 220, R 240 and alpha 255 gets 255 − 200 = 55. Alpha is
                    // only ever lowered, so a pixel that is already fainter than the new value
                    // keeps its own alpha.
                    int newAlpha = 255 - Math.Min(Math.Min(b, g), r);
                    if (newAlpha < a && newAlpha >= 0 && newAlpha < 256) pixels[idx + 3] = Convert.ToByte(newAlpha);
                }
            }
            // The new bitmap is 96 DPI, whatever the DPI of the source was.
            BitmapSource result = BitmapSource.Create(
                w, h,
                96, 96,
                PixelFormats.Bgra32,
                null,
                pixels,
                stride
            );
            return result;
        }
        /// <summary>
        /// Paints the colour bytes of almost fully clear pixels white and keeps their alpha.
        /// </summary>
        public static BitmapSource TransparentColourWhitened(BitmapSource bitmapSource)
        {
            if (bitmapSource.Format != PixelFormats.Bgra32) bitmapSource = new FormatConvertedBitmap(bitmapSource, PixelFormats.Bgra32, null, 0);
            int stride = (bitmapSource.PixelWidth * 32 + 31) / 32 * 4;
            byte[] pixels = new byte[bitmapSource.PixelHeight * stride];
            bitmapSource.CopyPixels(pixels, stride, 0);

            int w = bitmapSource.PixelWidth;
            int h = bitmapSource.PixelHeight;

            for (int row = 0; row < h; row++)
            {
                int rowStart = row * stride;
                for (int col = 0; col < w; col++)
                {
                    // BGRA: [B, G, R, A]
                    int idx = rowStart + col * 4;
                    byte al = pixels[idx + 3];
                    // Alpha 0, 1 or 2 counts as clear. Pixels with alpha 3 or more are left as
                    // they were.
                    if (al < 3)
                    {
                        pixels[idx + 0] = 255;
                        pixels[idx + 1] = 255;
                        pixels[idx + 2] = 255;
                    }
                }
            }
            BitmapSource result = BitmapSource.Create(
                w, h,
                96, 96,
                PixelFormats.Bgra32,
                null,
                pixels,
                stride
            );
            return result;
        }
        /// <summary>
        /// Direction codes are 2 = right, 3 = top, 4 = bottom and 5 = left. Any other code returns
        /// an unchanged copy. The darkness, capped at 1, is how far the darkest edge is dimmed, as in
        /// DarkenBitmapSource: darkness 0.25 leaves that edge at 0.75 and the opposite edge unchanged.
        /// </summary>
        public static BitmapSource GradientDarkenBitmapSource(BitmapSource bitmapSource, double darkness, int from)
        {
            // A darkness of zero or less returns the same instance, not a copy.
            if (darkness <= 0) return bitmapSource;
            darkness = Math.Min(darkness, 1.0);
            if (bitmapSource.Format != PixelFormats.Bgra32) bitmapSource = new FormatConvertedBitmap(bitmapSource, PixelFormats.Bgra32, null, 0);
            int stride = (bitmapSource.PixelWidth * 32 + 31) / 32 * 4;
            byte[] pixels = new byte[bitmapSource.PixelHeight * stride];
            bitmapSource.CopyPixels(pixels, stride, 0);

            int w = bitmapSource.PixelWidth;
            int h = bitmapSource.PixelHeight;

            // Each helper changes the pixel array in place. An unknown code leaves the array as it
            // was copied.
            switch (from)
            {
                case 2: DarkRight(pixels, h, w, stride, darkness); break;
                case 3: DarkTop(pixels, h, w, stride, darkness); break;
                case 4: DarkBottom(pixels, h, w, stride, darkness); break;
                case 5: DarkLeft(pixels, h, w, stride, darkness); break;
            }

            BitmapSource result = BitmapSource.Create(
                w, h,
                96, 96,
                PixelFormats.Bgra32,
                null,
                pixels,
                stride
            );
            return result;
        }
        /// <summary>
        /// Shared pattern of the four edge darkeners: pixels with alpha 0 are skipped, the colour
        /// bytes are multiplied by the factor for their column or row, and alpha is kept. The
        /// factor stays between 0 and 1, so the product never leaves the byte range. Convert.ToByte
        /// rounds to the nearest value with ties to even, so 101 × 0.5 = 50.5 becomes 50.
        /// </summary>
        static void DarkRight(byte[] bytes, int h, int w, int stride, double mult)
        {
            for (int x = 0; x < w; x++)
            {
                // The multiplier falls from 1 at column 0 toward 1 - mult at the last column. With
                // mult 1 and width 4, the columns get 1, 0.75, 0.5 and 0.25.
                double m = 1.0 - mult * (((double)x) / ((double)w));
                for (int y = 0; y < h; y++)
                {
                    // The outer loop runs over columns, so the pixels it touches one after another
                    // are a stride apart.
                    int index = (y * stride) + (x * 4);
                    if (bytes[index + 3] > 0)
                    {
                        bytes[index] = Convert.ToByte(bytes[index] * m);
                        bytes[index + 1] = Convert.ToByte(bytes[index + 1] * m);
                        bytes[index + 2] = Convert.ToByte(bytes[index + 2] * m);
                    }
                }
            }
        }
        /// <summary>
        /// Mirror image of DarkRight: here the left edge is dimmed most.
        /// </summary>
        static void DarkLeft(byte[] bytes, int h, int w, int stride, double mult)
        {
            for (int x = 0; x < w; x++)
            {
                // The multiplier rises from 1 - mult at column 0 toward 1 at the right edge, which
                // is the reverse of DarkRight.
                double m = 1.0 - mult * (1.0 - (((double)x) / ((double)w)));
                for (int y = 0; y < h; y++)
                {
                    int index = (y * stride) + (x * 4);
                    if (bytes[index + 3] > 0)
                    {
                        bytes[index] = Convert.ToByte(bytes[index] * m);
                        bytes[index + 1] = Convert.ToByte(bytes[index + 1] * m);
                        bytes[index + 2] = Convert.ToByte(bytes[index + 2] * m);
                    }
                }
            }
        }
        /// <summary>
        /// Dims by row: the top row is untouched and the bottom row is dimmed most. Dividing by h
        /// rather than h − 1 means the last row never reaches the full 1 − mult. With h 4 and mult
        /// 0.5 the rows get 1, 0.875, 0.75 and 0.625.
        /// </summary>
        static void DarkBottom(byte[] bytes, int h, int w, int stride, double mult)
        {
            for (int y = 0; y < h; y++)
            {
                int Yofs = y * stride;
                // Row 0 gets multiplier 1, falling toward 1 - mult at the bottom row.
                double m = 1.0 - mult * (((double)y) / ((double)h));
                for (int x = 0; x < w; x++)
                {
                    int index = Yofs + (x * 4);
                    if (bytes[index + 3] > 0)
                    {
                        bytes[index] = Convert.ToByte(bytes[index] * m);
                        bytes[index + 1] = Convert.ToByte(bytes[index + 1] * m);
                        bytes[index + 2] = Convert.ToByte(bytes[index + 2] * m);
                    }
                }
            }
        }
        /// <summary>
        /// Vertical reverse of DarkBottom. With h 4 and mult 0.5 the rows get 0.5, 0.625, 0.75 and
        /// 0.875, so only the top row takes the full dimming.
        /// </summary>
        static void DarkTop(byte[] bytes, int h, int w, int stride, double mult)
        {
            for (int y = 0; y < h; y++)
            {
                int Yofs = y * stride;
                // Row 0 gets multiplier 1 - mult, rising toward 1 at the bottom row.
                double m = 1.0 - mult * (1.0 - (((double)y) / ((double)h)));
                for (int x = 0; x < w; x++)
                {
                    int index = Yofs + (x * 4);
                    if (bytes[index + 3] > 0)
                    {
                        bytes[index] = Convert.ToByte(bytes[index] * m);
                        bytes[index + 1] = Convert.ToByte(bytes[index + 1] * m);
                        bytes[index + 2] = Convert.ToByte(bytes[index + 2] * m);
                    }
                }
            }
        }
        /// <summary>
        /// Dims every visible pixel by one even factor. Darkness 0.25 keeps 75% of each colour
        /// byte, so 200 becomes 150. Darkness of 1 or more turns every visible pixel black but
        /// keeps its alpha. Darkness of 0 or less returns the input instance.
        /// </summary>
        public static BitmapSource DarkenBitmapSource(BitmapSource bitmapSource, double darkness)
        {
            if (darkness <= 0) return bitmapSource;
            double mult = 1.0 - Math.Min(darkness, 1.0);
            if (bitmapSource.Format != PixelFormats.Bgra32) bitmapSource = new FormatConvertedBitmap(bitmapSource, PixelFormats.Bgra32, null, 0);
            int stride = (bitmapSource.PixelWidth * 32 + 31) / 32 * 4;
            byte[] pixels = new byte[bitmapSource.PixelHeight * stride];
            bitmapSource.CopyPixels(pixels, stride, 0);

            // BGRA is 4 bytes per pixel
            int w = bitmapSource.PixelWidth;
            int h = bitmapSource.PixelHeight;

            for (int y = 0; y < h; y++)
            {
                int Yofs = y * stride;
                for (int x = 0; x < w; x++)
                {
                    int index = Yofs + (x * 4);
                    // Fully clear pixels are skipped, so their stored colour stays as it was.
                    if (pixels[index + 3] > 0)
                    {
                        pixels[index] = Convert.ToByte(pixels[index] * mult);
                        pixels[index + 1] = Convert.ToByte(pixels[index + 1] * mult);
                        pixels[index + 2] = Convert.ToByte(pixels[index + 2] * mult);
                    }
                }
            }

            BitmapSource result = BitmapSource.Create(
                w, h,
                96, 96,
                PixelFormats.Bgra32,
                null,
                pixels,
                stride
            );
            return result;
        }
        /// <summary>
        /// Copies a render target through an in-memory PNG into an independent BitmapImage, then
        /// cuts away fully clear edges. A null input, any failure, or an image with no visible
        /// pixel gives null; the last case comes from TrimBitmapSource returning null.
        /// </summary>
        public static BitmapSource RenderToBitmapSource(RenderTargetBitmap renderTargetBitmap)
        {
            if (renderTargetBitmap != null)
            {
                try
                {
                    // Encode to PNG in memory
                    using (MemoryStream stream = new MemoryStream())
                    {
                        PngBitmapEncoder encoder = new PngBitmapEncoder();
                        encoder.Frames.Add(BitmapFrame.Create(renderTargetBitmap));
                        encoder.Save(stream);
                        // The stream has to be rewound before decoding, or the decoder would start
                        // at the end of the data just written.
                        stream.Seek(0, SeekOrigin.Begin);

                        // Decode into a BitmapImage for WPF
                        var result = new BitmapImage();
                        result.BeginInit();
                        result.StreamSource = stream;
                        result.CacheOption = BitmapCacheOption.OnLoad; // Loads the data immediately
                        result.EndInit();
                        // The stream can be closed here because OnLoad caching has already read
                        // the whole image into memory.
                        stream.Close();
                        return TrimBitmapSource(result);
                    }
                }
                catch (Exception)
                {
                }
            }
            return null;
        }
        /// <summary>
        /// The same PNG round trip as RenderToBitmapSource, but with no trimming, so the result
        /// keeps the size of the render target.
        /// </summary>
        public static BitmapSource RenderToBitmapSourceNoTrim(RenderTargetBitmap renderTargetBitmap)
        {
            if (renderTargetBitmap != null)
            {
                try
                {
                    // Encode to PNG in memory
                    using (MemoryStream stream = new MemoryStream())
                    {
                        PngBitmapEncoder encoder = new PngBitmapEncoder();
                        encoder.Frames.Add(BitmapFrame.Create(renderTargetBitmap));
                        encoder.Save(stream);
                        stream.Seek(0, SeekOrigin.Begin);

                        // Decode into a BitmapImage for WPF
                        var result = new BitmapImage();
                        result.BeginInit();
                        result.StreamSource = stream;
                        result.CacheOption = BitmapCacheOption.OnLoad; // Loads the data immediately
                        result.EndInit();
                        stream.Close();
                        return result;
                    }
                }
                catch (Exception)
                {
                }
            }
            return null;
        }
        /// <summary>
        /// Copies the raw locked bytes of a System.Drawing bitmap into a 96 DPI BitmapSource. The
        /// bytes are not converted, so pixelFormat has to describe the same layout as the bitmap's
        /// own format. A 32-bit ARGB bitmap, for example, is stored in memory as B, G, R, A and
        /// matches Bgra32.
        /// </summary>
        public static BitmapSource ConvertBMP2BMS(System.Drawing.Bitmap bitmap,System.Windows.Media.PixelFormat pixelFormat)
        {
            var bitmapData = bitmap.LockBits(
           new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height),
           System.Drawing.Imaging.ImageLockMode.ReadOnly,
           bitmap.PixelFormat);

            int width = bitmapData.Width;
            int height = bitmapData.Height;
            // The stride comes from the locked data, so any row padding System.Drawing uses is
            // carried over and passed on to BitmapSource.Create.
            int stride = bitmapData.Stride;
            byte[] pixelData = new byte[stride * height];
            Marshal.Copy(bitmapData.Scan0, pixelData, 0, pixelData.Length);
            // The bits are unlocked once copied, and the returned image owns its own array.
            bitmap.UnlockBits(bitmapData);

            return BitmapSource.Create(
                width, height,
                96, 96, // DPI
                pixelFormat,
                null,
                pixelData,
                stride
            );
        }
        /// <summary>
        /// Widens the image by a factor above 1 and keeps its height, blending each output column
        /// from the source columns it covers. It reads four bytes per pixel without converting, so
        /// the input must already be a 32-bit format. A factor of 1 or less, a width under 2 or a
        /// height of 0 returns the input.
        /// </summary>
        public static BitmapSource BitmapSourceScaleXUp(BitmapSource bitmapSource, double scaleBy)
        {
            if (scaleBy <= 1d || bitmapSource.PixelWidth < 2 || bitmapSource.PixelHeight < 1) return bitmapSource;
            int stride = (bitmapSource.PixelWidth * 32 + 31) / 32 * 4;
            byte[] bytes = new byte[bitmapSource.PixelHeight * stride];
            bitmapSource.CopyPixels(bytes, stride, 0);
            // The new width is rounded: 10 pixels at a factor of 1.5 give 15.
            int newWidth = (int)Math.Round(bitmapSource.PixelWidth * scaleBy);
            int newStride = (newWidth * 32 + 31) / 32 * 4;
            // For each output column, xLines holds the source columns it reads and their weights,
            // which add up to 1.
            List<List<Tuple<int, double>>> xLines = new List<List<Tuple<int, double>>>();
            // Output column 0 always copies source column 0.
            xLines.Add(new List<Tuple<int, double>> { new Tuple<int, double>(0, 1.0) });
            for (int i = 1; i < newWidth; i++)
            {
                // Output column i takes the source span from (i − 1) / scaleBy to i / scaleBy.
                // With scaleBy 2.5, column 2 spans 0.4..0.8, which lies inside source column 0, so
                // it copies that column. Column 3 spans 0.8..1.2 and is split below.
                double sourceCoordinate = ((double)(i - 1)) / scaleBy;
                // The last span ends at (newWidth − 1) / scaleBy. Rounding makes newWidth at most
                // width × scaleBy + 0.5, so this end stays below the source width and no column
                // past the edge is read.
                double targetCoordinate = ((double)i) / scaleBy;
                int floorCoordinate = (int)Math.Floor(sourceCoordinate);
                int floorTarget = (int)Math.Floor(targetCoordinate);
                if (floorCoordinate == floorTarget) xLines.Add(new List<Tuple<int, double>> { new Tuple<int, double>(floorCoordinate, 1.0) });
                else
                {
                    // The weights are the parts of the span on each side of the column boundary:
                    // for 0.8..1.2 both are 0.2, which normalise to 0.5 each. A span is shorter
                    // than one column, so it touches at most two columns. With a factor above 1,
                    // both ends can't lie on column boundaries, so the total is never zero.
                    double firstWeight = Math.Ceiling(sourceCoordinate) - sourceCoordinate;
                    double lastWeight = targetCoordinate - Math.Floor(targetCoordinate);
                    double totWeight = firstWeight + lastWeight;
                    if (totWeight > 0d) xLines.Add(new List<Tuple<int, double>> { new Tuple<int, double>(floorCoordinate, firstWeight / totWeight), new Tuple<int, double>(floorTarget, lastWeight / totWeight) });
                }
            }
            int[] BGRA = new int[] { 0, 1, 2, 3 };
            // Each column entry becomes four byte entries, one per channel, at offset column × 4 +
            // channel, so blue blends only with blue and likewise for the other channels.
            var lineIndices = xLines.SelectMany(pi =>
                        BGRA.Select(i => pi.Select(iw => new Tuple<int, double>((iw.Item1 * 4) + i, iw.Item2)).ToList()))
                        .ToList();
            while (lineIndices.Count < newStride) lineIndices.Add(new List<Tuple<int, double>> { new Tuple<int, double>(0, 0.0) });

            // Each source row offset is paired with every byte entry. Each output byte is its
            // weighted sum, held to 0..255 and then cut to a byte.
            var newPxls = Enumerable.Range(0, bitmapSource.PixelHeight).Select(i => i * stride).ToList().
                SelectMany(ls => lineIndices.Select(lstTpl => (byte)Math.Max(0d, Math.Min(255d, lstTpl.Sum(iw => bytes[ls + iw.Item1] * iw.Item2))))).ToArray();
            BitmapSource result = BitmapSource.Create(newWidth, bitmapSource.PixelHeight, 96, 96, PixelFormats.Bgra32, null, newPxls, newStride);
            return result;
        }
        /// <summary>
        /// Enlarges both sides by the same whole factor, copying each pixel into a square block of
        /// xyMultiple × xyMultiple pixels with no smoothing. A factor below 2 returns the input.
        /// </summary>
        public static BitmapSource MultiplyImageDimensions(BitmapSource bitmapSource, int xyMultiple)
        {
            if (xyMultiple < 2) return bitmapSource;
            if (bitmapSource.Format != PixelFormats.Bgra32) bitmapSource = new FormatConvertedBitmap(bitmapSource, PixelFormats.Bgra32, null, 0);
            int stride = (bitmapSource.PixelWidth * 32 + 31) / 32 * 4;
            byte[] bytes = new byte[bitmapSource.PixelHeight * stride];
            bitmapSource.CopyPixels(bytes, stride, 0);
            int newStride = (bitmapSource.PixelWidth * xyMultiple * 32 + 31) / 32 * 4;
            int[] BGRA = new int[] { 0, 1, 2, 3 };
            // xRepeat lists the channel offsets 0..3 once for each copy, so for a factor of 2 it
            // is 0,1,2,3,0,1,2,3.
            var xRepeat = Enumerable.Range(0, xyMultiple).SelectMany(i => BGRA.Select(i2 => i2)).ToList();
            // Adding each pixel's base offset gives, for a 2-pixel row at factor 2,
            // 0,1,2,3,0,1,2,3,4,5,6,7,4,5,6,7, which writes each pixel twice in a row.
            var lineIndices = Enumerable.Range(0, bitmapSource.PixelWidth).SelectMany(i => xRepeat.Select(i2 => (i * 4) + i2)).ToList();
            while (lineIndices.Count < newStride) lineIndices.Add(-1);
            // Output row i reads source row i / xyMultiple by integer division, so at factor 2
            // rows 0 and 1 both copy source row 0. Entries of −1 become zero bytes.
            var newPxls = Enumerable.Range(0, bitmapSource.PixelHeight * xyMultiple).Select(i => (i / xyMultiple) * stride).ToList().SelectMany(ls => lineIndices.Select(i => i < 0 ? (byte)0 : bytes[ls + i])).ToArray();
            BitmapSource result = BitmapSource.Create(bitmapSource.PixelWidth * xyMultiple, bitmapSource.PixelHeight * xyMultiple, 96, 96, PixelFormats.Bgra32, null, newPxls, newStride);
            return result;
        }
        /// <summary>
        /// Enlarges by separate whole factors across and down. One factor may be 1, so factors of 1
        /// and 3 only triple the height. When both factors are below 2, or either is below 1, the
        /// input is returned.
        /// </summary>
        public static BitmapSource MultiplyImageDimensions(BitmapSource bitmapSource, int xMultiple, int yMultiple)
        {
            // Return original if no scaling required or invalid input
            if ((xMultiple < 2 && yMultiple < 2)) return bitmapSource;
            if ((xMultiple < 1 || yMultiple < 1)) return bitmapSource;

            // Convert to BGRA32 if needed
            if (bitmapSource.Format != PixelFormats.Bgra32)
                bitmapSource = new FormatConvertedBitmap(bitmapSource, PixelFormats.Bgra32, null, 0);

            int stride = (bitmapSource.PixelWidth * 32 + 31) / 32 * 4; // Original stride (aligned to 4 bytes)
            byte[] bytes = new byte[bitmapSource.PixelHeight * stride];
            bitmapSource.CopyPixels(bytes, stride, 0);

            int newStride = (bitmapSource.PixelWidth * xMultiple * 32 + 31) / 32 * 4;

            // Precompute indices for X-axis repetition
            int[] BGRA = new int[] { 0, 1, 2, 3 };
            // As in the single-factor version, each pixel's four bytes repeat xMultiple times
            // within a row.
            var xRepeat = Enumerable.Range(0, xMultiple).SelectMany(i => BGRA.Select(i2 => i2)).ToList();
            var lineIndices = Enumerable.Range(0, bitmapSource.PixelWidth).SelectMany(i => xRepeat.Select(i2 => (i * 4) + i2)).ToList();
            while (lineIndices.Count < newStride) lineIndices.Add(-1);

            // Generate new pixel data
            byte[] newPxls = Enumerable.Range(0, bitmapSource.PixelHeight * yMultiple)
                .Select(i => (i / yMultiple) * stride) // Precompute Y-axis offsets
                .ToList()
                .SelectMany(ls => lineIndices.Select(i =>
                    i < 0 ? (byte)0 : bytes[ls + i])) // Bounds check for padding
                .ToArray();

            // Create and return the new BitmapSource
            return BitmapSource.Create(
                bitmapSource.PixelWidth * xMultiple,
                bitmapSource.PixelHeight * yMultiple,
                96, 96,
                PixelFormats.Bgra32,
                null,
                newPxls,
                newStride
            );
        }
        /// <summary>
        /// Encodes the image as PNG and returns a data URI with the image/png media type and a
        /// Base64 body.
        /// </summary>
        public static string SVGBase64(BitmapSource bitmapSource)
        {
            // Converting to Bgra32 first means the PNG always carries an alpha channel.
            if (bitmapSource.Format != PixelFormats.Bgra32) bitmapSource = new FormatConvertedBitmap(bitmapSource, PixelFormats.Bgra32, null, 0);
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmapSource));
            string base64;
            using (var ms = new MemoryStream())
            {
                encoder.Save(ms);
                base64 = Convert.ToBase64String(ms.ToArray());
            }
            return "data:image/png;base64," + base64;
        }
        /// <summary>
        /// Writes the image as 'height:width:stride:base64 of the BGRA bytes'. DPI is not stored,
        /// and null gives an empty string. Base64 text never contains a colon, so the four fields
        /// can be split apart again.
        /// </summary>
        public static string ImageString(BitmapSource bitmapSource)
        {
            if (bitmapSource == null) return string.Empty;
            // The Bgra32 conversion gives the bytes the layout that BitmapSourceFromImageString
            // assumes when it rebuilds the image.
            if (bitmapSource.Format != PixelFormats.Bgra32) bitmapSource = new FormatConvertedBitmap(bitmapSource, PixelFormats.Bgra32, null, 0);
            int stride = (bitmapSource.PixelWidth * 32 + 31) / 32 * 4;
            byte[] pixels = new byte[bitmapSource.PixelHeight * stride];
            bitmapSource.CopyPixels(pixels, stride, 0);

            List<string> bmsElems = new()
            {
                bitmapSource.PixelHeight.ToString(),
                bitmapSource.PixelWidth.ToString(),
                stride.ToString(),
                Convert.ToBase64String(pixels)
            };
            return string.Join(":", bmsElems);
        }
        /// <summary>
        /// Rebuilds a 96 DPI Bgra32 image from the text that ImageString makes. Any of these gives
        /// null: a field count other than four, a field that is not an integer, bad Base64, a byte
        /// count other than height × stride, or a failure in Create. The string itself must not be
        /// null, because Split is called on it directly.
        /// </summary>
        public static BitmapSource BitmapSourceFromImageString(string imageString)
        {
            string[] elems = imageString.Split(":");
            if (elems.Length == 4)
            {
                // The fields are read in the order ImageString writes them: height, then width,
                // then stride.
                if (Int32.TryParse(elems[0], out int heights) && Int32.TryParse(elems[1], out int widths) && Int32.TryParse(elems[2], out int stride))
                {
                    try
                    {
                        byte[] pxls = Convert.FromBase64String(elems[3]);
                        // For '2:3:12:...', the Base64 must decode to 2 × 12 = 24 bytes, or the
                        // result is null.
                        if (pxls.Length == heights * stride) return BitmapSource.Create(widths, heights, 96, 96, PixelFormats.Bgra32, null, pxls, stride);
                        else return null;
                    }
                    catch { return null; }
                }
                else return null;
            }
            else return null;
        }
        /// <summary>
        /// True only when both images are non-null, have the same size and the same pixel format,
        /// and every B, G, R and A byte matches after conversion to Bgra32. Images that look the
        /// same but use different formats count as different.
        /// </summary>
        public static bool ImagesBGRAEqual(BitmapSource bitmapSource1, BitmapSource bitmapSource2)
        {
            if (bitmapSource1 == null || bitmapSource2 == null) return false;
            if (bitmapSource1.PixelHeight != bitmapSource2.PixelHeight) return false;
            if (bitmapSource1.PixelWidth != bitmapSource2.PixelWidth) return false;
            if (bitmapSource1.Format != bitmapSource2.Format) return false;
            if (bitmapSource1.Format != PixelFormats.Bgra32) bitmapSource1 = new FormatConvertedBitmap(
                bitmapSource1, PixelFormats.Bgra32, null, 0);
            if (bitmapSource2.Format != PixelFormats.Bgra32) bitmapSource2 = new FormatConvertedBitmap(
                bitmapSource2, PixelFormats.Bgra32, null, 0);
            int stride = (bitmapSource1.PixelWidth * 32 + 31) / 32 * 4;
            byte[] bytes1 = new byte[bitmapSource1.PixelHeight * stride];
            byte[] bytes2 = new byte[bitmapSource2.PixelHeight * stride];
            bitmapSource1.CopyPixels(bytes1, stride, 0);
            bitmapSource2.CopyPixels(bytes2, stride, 0);
            if (bytes1.Length != bytes2.Length) return false;
            for (int y = 0; y < bitmapSource1.PixelHeight; y++)
            {
                int yInd = y * stride;
                // Only width × 4 bytes per row are compared, which with this stride is the whole
                // row.
                for (int x = 0; x < bitmapSource1.PixelWidth * 4; x++)
                {
                    if (bytes1[yInd + x] != bytes2[yInd + x]) return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Works like ImagesBGRAEqual but ignores alpha, so pixels that differ only in transparency
        /// still count as equal.
        /// </summary>
        public static bool ImagesBGREqual(BitmapSource bitmapSource1, BitmapSource bitmapSource2)
        {
            if (bitmapSource1 == null || bitmapSource2 == null) return false;
            if (bitmapSource1.PixelHeight != bitmapSource2.PixelHeight) return false;
            if (bitmapSource1.PixelWidth != bitmapSource2.PixelWidth) return false;
            if (bitmapSource1.Format != bitmapSource2.Format) return false;
            {
                if (bitmapSource1.Format != PixelFormats.Bgra32) bitmapSource1 = new FormatConvertedBitmap(bitmapSource1, PixelFormats.Bgra32, null, 0);
                if (bitmapSource2.Format != PixelFormats.Bgra32) bitmapSource2 = new FormatConvertedBitmap(bitmapSource2, PixelFormats.Bgra32, null, 0);
                int stride = (bitmapSource1.PixelWidth * 32 + 31) / 32 * 4;
                byte[] bytes1 = new byte[bitmapSource1.PixelHeight * stride];
                byte[] bytes2 = new byte[bitmapSource2.PixelHeight * stride];
                bitmapSource1.CopyPixels(bytes1, stride, 0);
                bitmapSource2.CopyPixels(bytes2, stride, 0);
                if (bytes1.Length != bytes2.Length) return false;
                int[] lineIndixes = Enumerable.Range(0, bitmapSource1.PixelHeight).Select(fn => fn * stride).ToArray();
                int[] bgr = new int[] { 0, 1, 2 };
                // bgrs lists the blue, green and red offsets of every pixel in a row and skips
                // every fourth byte, which is alpha.
                int[] bgrs = Enumerable.Range(0, bitmapSource1.PixelWidth).SelectMany(f1 => bgr.Select(f2 => f1 * 4 + f2)).ToArray();
                // The images are equal when no row has a colour offset where they differ. Any
                // stops at the first mismatch.
                return !lineIndixes.Any(ls => bgrs.Any(i => !(bytes1[ls + i] == bytes2[ls + i])));
            }
        }
        /// <summary>
        /// Reads the image on the clipboard as Bgra32, or returns null when the clipboard holds no
        /// image.
        /// </summary>
        public static BitmapSource BitmapSourceFromClipboard()
        {
            if (System.Windows.Clipboard.ContainsImage())
            {
                BitmapSource bmpSrc = System.Windows.Clipboard.GetImage();
                // Converting first makes every pixel four bytes with alpha last, which the checks
                // below assume.
                if (bmpSrc.Format != PixelFormats.Bgra32) bmpSrc = new FormatConvertedBitmap(bmpSrc, PixelFormats.Bgra32, null, 0);
                int stride = (bmpSrc.PixelWidth * 32 + 31) / 32 * 4;
                byte[] pixels = new byte[bmpSrc.PixelHeight * stride];
                bmpSrc.CopyPixels(pixels, stride, 0);

                int[] bgr = new int[] { 0, 1, 2 };
                int[] opacities = Enumerable.Range(0, bmpSrc.PixelWidth).Select(fn => 3 + fn * 4).ToArray();
                int[] bgrs = Enumerable.Range(0, bmpSrc.PixelWidth).SelectMany(f1 => bgr.Select(f2 => f1 * 4 + f2)).ToArray();
                int[] lineIndixes = Enumerable.Range(0, bmpSrc.PixelHeight).Select(fn => fn * stride).ToArray();

                // When every alpha byte is 0 but some colour byte is above 0, the alpha channel is
                // treated as unset rather than as a fully clear picture, and every pixel is made
                // opaque. An image that is fully clear and also entirely black is left as it is.
                if (lineIndixes.All(ln => opacities.All(op => pixels[ln + op] == 0)) &&
                    lineIndixes.Any(ln => bgrs.Any(fn => pixels[ln + fn] > 0)))
                {
                    // Transparent image & no transparency values in BGR
                    foreach (var ln in lineIndixes) foreach (var op in opacities) pixels[ln + op] = 255;
                    // The rebuilt image keeps the DPI and palette of the clipboard image.
                    bmpSrc = BitmapSource.Create(bmpSrc.PixelWidth, bmpSrc.PixelHeight, bmpSrc.DpiX, bmpSrc.DpiY, PixelFormats.Bgra32, bmpSrc.Palette, pixels, stride);
                }
                if (bmpSrc.Format != PixelFormats.Bgra32) bmpSrc = new FormatConvertedBitmap(bmpSrc, PixelFormats.Bgra32, null, 0);
                return bmpSrc;
            }
            return null;
        }
        /// <summary>
        /// Counts the fully clear rows and columns at each edge and returns them in the order left,
        /// top, right, bottom. When two opposite counts would meet or cross, as in an image with no
        /// visible pixel, both counts of that pair are reported as 0.
        /// </summary>
        public static List<int> TrimableBitmapSource(BitmapSource bitmapSource)
        {
            if (bitmapSource.Format != PixelFormats.Bgra32) bitmapSource = new FormatConvertedBitmap(bitmapSource, PixelFormats.Bgra32, null, 0);
            int stride = (bitmapSource.PixelWidth * 32 + 31) / 32 * 4;
            byte[] pixels = new byte[bitmapSource.PixelHeight * stride];
            bitmapSource.CopyPixels(pixels, stride, 0);

            // alphasIndexes holds the alpha offset of each pixel in row 0; adding a row's start
            // offset tests that row.
            int[] alphasIndexes = Enumerable.Range(0, bitmapSource.PixelWidth).Select(fn => 3 + (4 * fn)).ToArray();
            int trimTop = 0;
            int high = pixels.Length;
            while (trimTop < high && alphasIndexes.All(fn => pixels[fn + trimTop] == 0)) trimTop += stride;
            // The scan moves in byte offsets of whole rows, so dividing by the stride gives a row
            // count. If no row has a visible pixel, the scan reaches the array length and the
            // count is the full height.
            trimTop /= stride;

            // Walks up from the last row. With 10 rows where rows 8 and 9 are clear, the scan
            // stops at row 7, and (9 − 7) × stride / stride gives 2.
            int trimBottom = (bitmapSource.PixelHeight - 1) * stride;
            while (trimBottom >= 0 && alphasIndexes.All(fn => pixels[fn + trimBottom] == 0)) trimBottom -= stride;
            trimBottom = (((bitmapSource.PixelHeight - 1) * stride) - trimBottom) / stride;

            // verticalAlphaLine holds the alpha offset of the first pixel in every row; adding 4 ×
            // column tests a whole column.
            int[] verticalAlphaLine = Enumerable.Range(0, bitmapSource.PixelHeight).Select(fn => 3 + (stride * fn)).ToArray();
            int trimLeft = 0;
            // The left scan moves 4 bytes per column and stops once it passes the offset of the
            // last pixel.
            int alMax = stride - 3;
            while (trimLeft < alMax && verticalAlphaLine.All(fn => pixels[fn + trimLeft] == 0)) trimLeft += 4;
            trimLeft /= 4;

            int trimRight = (bitmapSource.PixelWidth - 1) * 4;
            while (trimRight >= 0 && verticalAlphaLine.All(fn => pixels[fn + trimRight] == 0)) trimRight -= 4;
            trimRight = (((bitmapSource.PixelWidth - 1) * 4) - trimRight) / 4;
            // An image with no visible pixel gives counts equal to its width and height, and these
            // checks turn them into zeros.
            if (trimLeft + trimRight >= bitmapSource.PixelWidth)
            {
                trimLeft = 0;
                trimRight = 0;
            }
            if (trimTop + trimBottom >= bitmapSource.PixelHeight)
            {
                trimTop = 0;
                trimBottom = 0;
            }
            return [trimLeft, trimTop, trimRight, trimBottom];
        }
        /// <summary>
        /// Crops away fully clear edge rows and columns, using the same scans as
        /// TrimableBitmapSource, and returns a 96 DPI Bgra32 image. Unlike that method it returns
        /// null when nothing is visible. It also returns a new copy even when no edge is clear.
        /// </summary>
        public static BitmapSource TrimBitmapSource(BitmapSource bitmapSource)
        {
            if (bitmapSource.Format != PixelFormats.Bgra32) bitmapSource = new FormatConvertedBitmap(bitmapSource, PixelFormats.Bgra32, null, 0);
            int stride = (bitmapSource.PixelWidth * 32 + 31) / 32 * 4;
            byte[] pixels = new byte[bitmapSource.PixelHeight * stride];
            bitmapSource.CopyPixels(pixels, stride, 0);

            int[] alphasIndexes = Enumerable.Range(0, bitmapSource.PixelWidth).Select(fn => 3 + (4 * fn)).ToArray();
            int trimTop = 0;
            int high = pixels.Length;
            while (trimTop < high && alphasIndexes.All(fn => pixels[fn + trimTop] == 0)) trimTop += stride;
            trimTop /= stride;

            int trimBottom = (bitmapSource.PixelHeight - 1) * stride;
            while (trimBottom >= 0 && alphasIndexes.All(fn => pixels[fn + trimBottom] == 0)) trimBottom -= stride;
            trimBottom = (((bitmapSource.PixelHeight - 1) * stride) - trimBottom) / stride;

            int[] verticalAlphaLine = Enumerable.Range(0, bitmapSource.PixelHeight).Select(fn => 3 + (stride * fn)).ToArray();
            int trimLeft = 0;
            int alMax = stride - 3;
            while (trimLeft < alMax && verticalAlphaLine.All(fn => pixels[fn + trimLeft] == 0)) trimLeft += 4;
            trimLeft /= 4;

            int trimRight = (bitmapSource.PixelWidth - 1) * 4;
            while (trimRight >= 0 && verticalAlphaLine.All(fn => pixels[fn + trimRight] == 0)) trimRight -= 4;
            trimRight = (((bitmapSource.PixelWidth - 1) * 4) - trimRight) / 4;
            // A scan that covered the whole image means no pixel is visible, so null is returned.
            if (trimLeft + trimRight >= bitmapSource.PixelWidth ||
                trimTop + trimBottom >= bitmapSource.PixelHeight)
                return null;

            int newWidth = bitmapSource.PixelWidth - trimLeft - trimRight;
            int newHeight = bitmapSource.PixelHeight - trimTop - trimBottom;
            int newStride = (newWidth * 32 + 31) / 32 * 4;
            // The crop starts after the clear left and top edges and covers what remains. Trims of
            // 2 left, 1 top, 3 right and 0 bottom on a 20 × 10 image give a 15 × 9 rectangle at
            // (2, 1).
            Int32Rect crop = new Int32Rect(trimLeft, trimTop, newWidth, newHeight);
            byte[] newPxls = new byte[newHeight * newStride];
            bitmapSource.CopyPixels(crop, newPxls, newStride, 0);
            return BitmapSource.Create(newWidth, newHeight, 96, 96, PixelFormats.Bgra32, null, newPxls, newStride);
        }
        /// <summary>
        /// Crops away edge rows and columns that are pure white in blue, green and red. Alpha is
        /// ignored, so a clear pixel whose colour bytes are white is trimmed too. Returns null when
        /// the whole image is white.
        /// </summary>
        public static BitmapSource TrimWhite(BitmapSource bitmapSource)
        {
            if (bitmapSource.Format != PixelFormats.Bgra32) bitmapSource = new FormatConvertedBitmap(bitmapSource, PixelFormats.Bgra32, null, 0);
            int stride = (bitmapSource.PixelWidth * 32 + 31) / 32 * 4;
            byte[] pixels = new byte[bitmapSource.PixelHeight * stride];
            bitmapSource.CopyPixels(pixels, stride, 0);

            List<int> bgra = new() { 0, 1, 2 };
            // Despite its name, alphasIndexes here holds the B, G and R offsets of every pixel in
            // row 0. A row is trimmed only when all of these bytes are 255.
            int[] alphasIndexes = Enumerable.Range(0, bitmapSource.PixelWidth).SelectMany(fn => bgra.Select(f2 => 4 * fn + f2)).ToArray();
            int trimTop = 0;
            int high = pixels.Length;
            while (trimTop < high && alphasIndexes.All(fn => pixels[fn + trimTop] == 255)) trimTop += stride;
            trimTop /= stride;

            int trimBottom = (bitmapSource.PixelHeight - 1) * stride;
            while (trimBottom >= 0 && alphasIndexes.All(fn => pixels[fn + trimBottom] == 255)) trimBottom -= stride;
            trimBottom = (((bitmapSource.PixelHeight - 1) * stride) - trimBottom) / stride;

            // verticalAlphaLine likewise holds the B, G and R offsets of the first pixel in each
            // row, so each column is tested on its three colour bytes.
            int[] verticalAlphaLine = Enumerable.Range(0, bitmapSource.PixelHeight).SelectMany(fn => bgra.Select(f2 => f2 + stride * fn)).ToArray();
            int trimLeft = 0;
            int alMax = stride - 3;
            while (trimLeft < alMax && verticalAlphaLine.All(fn => pixels[fn + trimLeft] == 255)) trimLeft += 4;
            trimLeft /= 4;

            int trimRight = (bitmapSource.PixelWidth - 1) * 4;
            while (trimRight >= 0 && verticalAlphaLine.All(fn => pixels[fn + trimRight] == 255)) trimRight -= 4;
            trimRight = (((bitmapSource.PixelWidth - 1) * 4) - trimRight) / 4;
            // If the white scans cover the whole image, nothing is left to keep and null is
            // returned.
            if (trimLeft + trimRight >= bitmapSource.PixelWidth ||
                trimTop + trimBottom >= bitmapSource.PixelHeight)
                return null;

            int newWidth = bitmapSource.PixelWidth - trimLeft - trimRight;
            int newHeight = bitmapSource.PixelHeight - trimTop - trimBottom;
            int newStride = (newWidth * 32 + 31) / 32 * 4;
            Int32Rect crop = new Int32Rect(trimLeft, trimTop, newWidth, newHeight);
            byte[] newPxls = new byte[newHeight * newStride];
            bitmapSource.CopyPixels(crop, newPxls, newStride, 0);
            return BitmapSource.Create(newWidth, newHeight, 96, 96, PixelFormats.Bgra32, null, newPxls, newStride);
        }
        /// <summary>
        /// Clears the pixels to the left of a clicked point in a BGRA buffer the caller owns, by
        /// setting their alpha to 0. A pixel blocks the clearing when it is visible and its colour
        /// is outside the tolerance of the clicked colour. Clear pixels never block.
        /// </summary>
        public static void ClearLeft(byte[] bytes, int stride, int fromX, int fromY, System.Windows.Media.Color clickedColour, int tollerance)
        {
            // Any exception, such as a point outside the buffer, is shown in a message box, and
            // pixels cleared before it stay cleared.
            try
            {
                int fr = 0;
                // Scans up column fromX from the clicked row. fr becomes the first blocking row,
                // and setting fr = y ends the loop because the next test, y − 1 > y, fails. With
                // no blocking pixel, fr stays at row 0, which is never tested.
                for (int y = fromY; y > fr; y--) if (bytes[(y * stride) + (4 * fromX) + 3] > 0 &&
                            !inTollerance(bytes[(y * stride) + (4 * fromX) + 2], bytes[(y * stride) + (4 * fromX) + 1], bytes[(y * stride) + (4 * fromX)],
                            clickedColour, tollerance)) fr = y;
                // The downward scan works the same way: to becomes the first blocking row at or
                // below fromY, or the last row if none blocks. If the clicked pixel itself blocks,
                // both bounds equal fromY.
                int to = (bytes.Length / stride) - 1;
                for (int y = fromY; y < to; y++) if (bytes[(y * stride) + (4 * fromX) + 3] > 0 &&
                            !inTollerance(bytes[(y * stride) + (4 * fromX) + 2], bytes[(y * stride) + (4 * fromX) + 1], bytes[(y * stride) + (4 * fromX)],
                            clickedColour, tollerance)) to = y;
                // Each row between the bounds is cleared from fromX leftward until its first
                // blocking pixel. A bounding row found because its pixel at fromX blocks clears
                // nothing, since that pixel stops the walk at once.
                for (int y = fr; y <= to; y++)
                    for (int x = fromX; x >= 0; x--)
                    {
                        if (bytes[(y * stride) + (4 * x) + 3] != 0 &&
                            !inTollerance(bytes[(y * stride) + (4 * x) + 2], bytes[(y * stride) + (4 * x) + 1], bytes[(y * stride) + (4 * x)],
                            clickedColour, tollerance)) break;
                        else bytes[(y * stride) + (4 * x) + 3] = 0;
                    }
            }
            catch (Exception ex) { System.Windows.MessageBox.Show(ex.Message); }
        }
        /// <summary>
        /// Rightward twin of ClearLeft, with the same row bounds. It takes the row width as stride
        /// / 4, so the buffer must have no row padding.
        /// </summary>
        public static void ClearRight(byte[] bytes, int stride, int fromX, int fromY, System.Windows.Media.Color clickedColour, int tollerance)
        {
            try
            {
                int fr = 0;
                for (int y = fromY; y > fr; y--) if (bytes[(y * stride) + (4 * fromX) + 3] > 0 &&
                            !inTollerance(bytes[(y * stride) + (4 * fromX) + 2], bytes[(y * stride) + (4 * fromX) + 1], bytes[(y * stride) + (4 * fromX)],
                            clickedColour, tollerance)) fr = y;
                int to = (bytes.Length / stride) - 1;
                for (int y = fromY; y < to; y++) if (bytes[(y * stride) + (4 * fromX) + 3] > 0 &&
                            !inTollerance(bytes[(y * stride) + (4 * fromX) + 2], bytes[(y * stride) + (4 * fromX) + 1], bytes[(y * stride) + (4 * fromX)],
                            clickedColour, tollerance)) to = y;
                // For an unpadded buffer of four bytes per pixel, stride / 4 is the number of
                // pixels in a row: 40 for a stride of 160.
                int stridePixels = stride / 4;
                for (int y = fr; y <= to; y++)
                    for (int x = fromX; x < stridePixels; x++)
                    {
                        if (bytes[(y * stride) + (4 * x) + 3] != 0 &&
                            !inTollerance(bytes[(y * stride) + (4 * x) + 2], bytes[(y * stride) + (4 * x) + 1], bytes[(y * stride) + (4 * x)],
                            clickedColour, tollerance)) break;
                        else bytes[(y * stride) + (4 * x) + 3] = 0;
                    }
            }
            catch (Exception ex) { System.Windows.MessageBox.Show(ex.Message); }
        }
        /// <summary>
        /// Clears upward instead. The bounds are found along the clicked row, at the nearest
        /// blocking column on each side, and each column between them is cleared from fromY upward
        /// until its first blocking pixel.
        /// </summary>
        public static void ClearUp(byte[] bytes, int stride, int fromX, int fromY, System.Windows.Media.Color clickedColour, int tollerance)
        {
            try
            {
                int fr = 0;
                int fullYOfs = fromY * stride;
                for (int x = fromX; x > fr; x--) if (bytes[fullYOfs + (4 * x) + 3] > 0 &&
                            !inTollerance(bytes[fullYOfs + (4 * x) + 2], bytes[fullYOfs + (4 * x) + 1], bytes[fullYOfs + (4 * x)],
                            clickedColour, tollerance)) fr = x;
                // stridePixels starts as the last column index. The first blocking column to the
                // right replaces it, which also ends the scan.
                int stridePixels = (stride / 4) - 1;
                for (int x = fromX; x < stridePixels; x++) if (bytes[fullYOfs + (4 * x) + 3] > 0 &&
                            !inTollerance(bytes[fullYOfs + (4 * x) + 2], bytes[fullYOfs + (4 * x) + 1], bytes[fullYOfs + (4 * x)],
                            clickedColour, tollerance)) stridePixels = x;
                for (int x = fr; x <= stridePixels; x++)
                    for (int y = fromY; y >= 0; y--)
                    {
                        if (bytes[(y * stride) + (4 * x) + 3] != 0 &&
                            !inTollerance(bytes[(y * stride) + (4 * x) + 2], bytes[(y * stride) + (4 * x) + 1], bytes[(y * stride) + (4 * x)],
                            clickedColour, tollerance)) break;
                        else bytes[(y * stride) + (4 * x) + 3] = 0;
                    }
            }
            catch (Exception ex) { System.Windows.MessageBox.Show(ex.Message); }
        }
        /// <summary>
        /// Downward twin of ClearUp, with the same column bounds along the clicked row. Each column
        /// is cleared from fromY down to the bottom or to its first blocking pixel.
        /// </summary>
        public static void ClearDown(byte[] bytes, int stride, int fromX, int fromY, System.Windows.Media.Color clickedColour, int tollerance)
        {
            try
            {
                int fr = 0;
                int yofs = fromY * stride;
                for (int x = fromX; x > fr; x--) if (bytes[yofs + (4 * x) + 3] > 0 &&
                            !inTollerance(bytes[yofs + (4 * x) + 2], bytes[yofs + (4 * x) + 1], bytes[yofs + (4 * x)],
                            clickedColour, tollerance)) fr = x;
                int stridePixels = (stride / 4) - 1;
                for (int x = fromX; x < stridePixels; x++) if (bytes[yofs + (4 * x) + 3] > 0 &&
                            !inTollerance(bytes[yofs + (4 * x) + 2], bytes[yofs + (4 * x) + 1], bytes[yofs + (4 * x)],
                            clickedColour, tollerance)) stridePixels = x;
                // The row count comes from the buffer length, so the buffer must hold only whole
                // rows.
                int lineCount = bytes.Length / stride;
                for (int x = fr; x <= stridePixels; x++)
                    for (int y = fromY; y < lineCount; y++)
                    {
                        if (bytes[(y * stride) + (4 * x) + 3] != 0 &&
                            !inTollerance(bytes[(y * stride) + (4 * x) + 2], bytes[(y * stride) + (4 * x) + 1], bytes[(y * stride) + (4 * x)],
                            clickedColour, tollerance)) break;
                        else bytes[(y * stride) + (4 * x) + 3] = 0;
                    }
            }
            catch (Exception ex) { System.Windows.MessageBox.Show(ex.Message); }
        }
        /// <summary>
        /// Tolerance is the sum of the absolute red, green and blue differences. Clicked (100, 100,
        /// 100) against a pixel of (110, 95, 100) gives 10 + 5 + 0 = 15, which is within a
        /// tolerance of 20. Alpha is not compared.
        /// </summary>
        static bool inTollerance(byte r, byte g, byte b, System.Windows.Media.Color clickedColour, int tollerance)
        {
            return Math.Abs(r - clickedColour.R) + Math.Abs(g - clickedColour.G) + Math.Abs(b - clickedColour.B) <= tollerance;
        }
        /// <summary>
        /// Turns the image upside down by writing the source rows in reverse order, and keeps the
        /// DPI. A one-pixel image returns the input.
        /// </summary>
        public static BitmapSource Flip(BitmapSource bitmapSource)
        {
            if (bitmapSource.Format != PixelFormats.Bgra32) bitmapSource = new FormatConvertedBitmap(bitmapSource, PixelFormats.Bgra32, null, 0);

            if (bitmapSource.PixelHeight > 1 || bitmapSource.PixelWidth > 1)
            {
                int stride = (bitmapSource.PixelWidth * 32 + 31) / 32 * 4;
                byte[] bytes = new byte[bitmapSource.PixelHeight * stride];
                bitmapSource.CopyPixels(bytes, stride, 0);
                int[] LineIndices = Enumerable.Range(0, stride).ToArray();
                int pH = bitmapSource.PixelHeight;
                // Enumerable.Range(1, pH) with (pH − fn) × stride lists the row offsets from the
                // last row up to row 0. Each row is then copied byte for byte.
                byte[] b = Enumerable.Range(1, pH).Select(fn => (pH - fn) * stride).ToArray()
                    .SelectMany(f1 => LineIndices.Select(f2 => bytes[f1 + f2])).ToArray();
                return BitmapSource.Create(bitmapSource.PixelWidth, bitmapSource.PixelHeight, bitmapSource.DpiX, bitmapSource.DpiY, PixelFormats.Bgra32, null, b, stride);
            }
            else return bitmapSource;
        }
        /// <summary>
        /// Reverses the order of pixels in every row, mirroring the image left to right, and keeps
        /// alpha and DPI. A one-pixel image returns the input.
        /// </summary>
        public static BitmapSource Mirror(BitmapSource bitmapSource)
        {
            if (bitmapSource.Format != PixelFormats.Bgra32) bitmapSource = new FormatConvertedBitmap(bitmapSource, PixelFormats.Bgra32, null, 0);

            if (bitmapSource.PixelHeight > 1 || bitmapSource.PixelWidth > 1)
            {
                int stride = (bitmapSource.PixelWidth * 32 + 31) / 32 * 4;
                byte[] bytes = new byte[bitmapSource.PixelHeight * stride];
                bitmapSource.CopyPixels(bytes, stride, 0);
                int[] ZeroOneTwoThree = new int[] { 0, 1, 2, 3 };
                int pW = bitmapSource.PixelWidth;
                // Output pixel j takes source pixel pW − 1 − j, with its four channels kept in
                // order. For width 3 the byte list begins 8, 9, 10, 11, 4, 5 and so on.
                List<int> lis = Enumerable.Range(1, pW).SelectMany(f1 => ZeroOneTwoThree.Select(f2 => ((pW - f1) * 4) + f2)).ToList();
                while (lis.Count < stride) lis.Add(-1);
                int[] LineIndices = lis.ToArray();
                int[] Y_Indexes = Enumerable.Range(0, bitmapSource.PixelHeight).Select(fn => fn * stride).ToArray();
                byte zeroByte = 0;
                byte[] b = Y_Indexes.SelectMany(f1 => LineIndices.Select(f2 => f2 == -1 ? zeroByte : bytes[f1 + f2])).ToArray();
                return BitmapSource.Create(bitmapSource.PixelWidth, bitmapSource.PixelHeight, bitmapSource.DpiX, bitmapSource.DpiY, PixelFormats.Bgra32, null, b, stride);
            }
            else return bitmapSource;
        }
        /// <summary>
        /// Turns the image a quarter turn clockwise. Width and height swap, and output pixel (x, y)
        /// comes from source pixel (y, height − 1 − x), so source (0, 0) lands at the top-right.
        /// DPI resets to 96.
        /// </summary>
        public static BitmapSource Rotate90(BitmapSource bitmapSource)
        {
            if (bitmapSource.Format != PixelFormats.Bgra32) bitmapSource = new FormatConvertedBitmap(bitmapSource, PixelFormats.Bgra32, null, 0);

            if (bitmapSource.PixelHeight > 1 || bitmapSource.PixelWidth > 1)
            {
                int stride = (bitmapSource.PixelWidth * 32 + 31) / 32 * 4;
                // The new stride follows the new width, which is the old height.
                int newStride = (bitmapSource.PixelHeight * 32 + 31) / 32 * 4;
                byte[] bytes = new byte[bitmapSource.PixelHeight * stride];
                bitmapSource.CopyPixels(bytes, stride, 0);
                int[] ZeroOneTwoThree = new int[] { 0, 1, 2, 3 };
                int pH = bitmapSource.PixelHeight;
                // topLineIndices walks up the source's first column, starting from the bottom row,
                // and so builds output row 0.
                List<int> lis = Enumerable.Range(1, pH).SelectMany(f1 => ZeroOneTwoThree.Select(f2 => ((pH - f1) * stride) + f2)).ToList();
                for (int i = lis.Count; i < newStride; i++) lis.Add(-1);
                int[] topLineIndices = lis.ToArray();
                byte zeroByte = 0;
                byte[] newPxls = Enumerable.Range(0, bitmapSource.PixelWidth)
                    .SelectMany(f1 => topLineIndices.Select(f2 => f2 < 0 ? zeroByte : bytes[f2 + (4 * f1)])).ToArray();
                return BitmapSource.Create(pH, bitmapSource.PixelWidth, 96, 96, PixelFormats.Bgra32, null, newPxls, newStride);
            }
            else return bitmapSource;
        }
        /// <summary>
        /// Reading the rows bottom-up and the pixels within each row right to left turns the image
        /// half a turn. The DPI resets to 96.
        /// </summary>
        public static BitmapSource Rotate180(BitmapSource bitmapSource)
        {
            if (bitmapSource.Format != PixelFormats.Bgra32) bitmapSource = new FormatConvertedBitmap(bitmapSource, PixelFormats.Bgra32, null, 0);

            if (bitmapSource.PixelHeight > 1 || bitmapSource.PixelWidth > 1)
            {
                int stride = (bitmapSource.PixelWidth * 32 + 31) / 32 * 4;
                byte[] bytes = new byte[bitmapSource.PixelHeight * stride];
                bitmapSource.CopyPixels(bytes, stride, 0);
                // Maps each byte of an output row to the same channel of the mirrored pixel. For
                // width 3 (stride 12), byte 0 reads byte 8, and byte 5 reads byte 5 because pixel
                // 1 is the middle one.
                int[] topLineIndices = Enumerable.Range(0, stride).Select(fn => stride - 4 - (fn / 4 * 4) + (fn % 4)).ToArray();
                int pH = bitmapSource.PixelHeight;
                // Rows are taken from the last one upward, each read through the mirrored index
                // list.
                byte[] b = Enumerable.Range(1, pH).SelectMany(f1 => topLineIndices.Select(f2 => bytes[((pH - f1) * stride) + f2])).ToArray();
                return BitmapSource.Create(bitmapSource.PixelWidth, pH, 96, 96, PixelFormats.Bgra32, null, b, stride);
            }
            else return bitmapSource;
        }
        /// <summary>
        /// Turns the image a quarter turn anticlockwise. Output pixel (x, y) comes from source
        /// pixel (width − 1 − y, x), so source (0, 0) lands at the bottom-left. DPI resets to 96.
        /// </summary>
        public static BitmapSource Rotate270(BitmapSource bitmapSource)
        {
            if (bitmapSource.Format != PixelFormats.Bgra32) bitmapSource = new FormatConvertedBitmap(bitmapSource, PixelFormats.Bgra32, null, 0);

            if (bitmapSource.PixelHeight > 1 || bitmapSource.PixelWidth > 1)
            {
                int stride = (bitmapSource.PixelWidth * 32 + 31) / 32 * 4;
                int newStride = (bitmapSource.PixelHeight * 32 + 31) / 32 * 4;
                byte[] bytes = new byte[bitmapSource.PixelHeight * stride];
                bitmapSource.CopyPixels(bytes, stride, 0);
                int[] ZeroOneTwoThree = new int[] { 0, 1, 2, 3 };
                int topLeftIndex = (bitmapSource.PixelWidth - 1) * 4;
                int pH = bitmapSource.PixelHeight;
                // The base list walks down the source's last column from top to bottom.
                // Subtracting 4 × f1 moves it one column left for each output row.
                List<int> lis = Enumerable.Range(0, pH).SelectMany(f1 => ZeroOneTwoThree.Select(f2 => topLeftIndex + (f1 * stride) + f2)).ToList();
                for (int i = lis.Count; i < newStride; i++) lis.Add(-1);
                int[] topLineIndices = lis.ToArray();
                byte zeroByte = 0;
                byte[] b = Enumerable.Range(0, bitmapSource.PixelWidth)
                    .SelectMany(f1 => topLineIndices.Select(f2 => f2 < 0 ? zeroByte : bytes[f2 - (4 * f1)])).ToArray();
                return BitmapSource.Create(pH, bitmapSource.PixelWidth, 96, 96, PixelFormats.Bgra32, null, b, newStride);
            }
            else return bitmapSource;
        }
        /// <summary>
        /// Replaces colour with luminance, using the BT.709 weights 0.2126 for red, 0.7152 for
        /// green and 0.0722 for blue. Alpha and DPI are kept.
        /// </summary>
        public static BitmapSource ToGrayScale(BitmapSource bitmapSource)
        {
            if (bitmapSource.Format != PixelFormats.Bgra32) bitmapSource = new FormatConvertedBitmap(bitmapSource, PixelFormats.Bgra32, null, 0);
            int stride = (bitmapSource.PixelWidth * 32 + 31) / 32 * 4;
            byte[] bytes = new byte[bitmapSource.PixelHeight * stride];
            bitmapSource.CopyPixels(bytes, stride, 0);

            // BGRA is 4 bytes per pixel
            for (int i = 0; i < bytes.Length; i += 4)
            {
                // Stepping through the whole array in fours works because these rows have no
                // padding. The sum is cast, so the fraction is dropped: R 100, G 150, B 50 gives
                // 21.26 + 107.28 + 3.61 = 132.15, stored as 132.
                byte gray =(byte)((0.2126 * bytes[i + 2]) + (0.7152 * bytes[i + 1]) + (0.0722 * bytes[i]));
                bytes[i] = gray;     // Blue
                bytes[i + 1] = gray; // Green
                bytes[i + 2] = gray; // Red
                // bytes[i + 3] = unchanged alpha
            }
            return BitmapSource.Create(bitmapSource.PixelWidth, bitmapSource.PixelHeight, bitmapSource.DpiX, bitmapSource.DpiY, PixelFormats.Bgra32, null, bytes, stride);
        }
        /// <summary>
        /// Drops the top crop rows by copying from offset crop × stride onward: height 10 with crop
        /// 3 keeps source rows 3..9. A crop of 0 gives a same-sized copy. A crop at or above the
        /// height, or a null image, returns the input.
        /// </summary>
        public static BitmapSource CropTop(BitmapSource bitmapSource, int crop)
        {
            if (bitmapSource != null && crop < bitmapSource.PixelHeight)
            {
                if (bitmapSource.Format != PixelFormats.Bgra32) bitmapSource = new FormatConvertedBitmap(bitmapSource, PixelFormats.Bgra32, null, 0);

                int stride = (bitmapSource.PixelWidth * 32 + 31) / 32 * 4;
                byte[] bytes = new byte[bitmapSource.PixelHeight * stride];
                byte[] cps = new byte[(bitmapSource.PixelHeight - crop) * stride];
                bitmapSource.CopyPixels(bytes, stride, 0);
                Array.Copy(bytes, crop * stride, cps, 0, (bitmapSource.PixelHeight - crop) * stride);
                return BitmapSource.Create(bitmapSource.PixelWidth, bitmapSource.PixelHeight - crop,
                    bitmapSource.DpiX, bitmapSource.DpiY, PixelFormats.Bgra32, null, cps, stride);
            }
            else return bitmapSource;
        }
        /// <summary>
        /// Adds padOut rows above the image. The new rows are zero bytes, so they are transparent
        /// black. A null image or a padOut of 0 or less returns the input.
        /// </summary>
        public static BitmapSource PadTop(BitmapSource bitmapSource, int padOut)
        {
            if (bitmapSource != null && padOut > 0)
            {
                if (bitmapSource.Format != PixelFormats.Bgra32) bitmapSource = new FormatConvertedBitmap(bitmapSource, PixelFormats.Bgra32, null, 0);

                int stride = (bitmapSource.PixelWidth * 32 + 31) / 32 * 4;
                byte[] bytes = new byte[bitmapSource.PixelHeight * stride];
                byte[] cps = new byte[(bitmapSource.PixelHeight + padOut) * stride];
                bitmapSource.CopyPixels(bytes, stride, 0);
                
                // The old rows are copied in starting padOut rows down, which leaves the new rows
                // at the top empty.
                Array.Copy(bytes, 0, cps, padOut * stride, bitmapSource.PixelHeight * stride);
                return BitmapSource.Create(bitmapSource.PixelWidth, bitmapSource.PixelHeight + padOut,
                    bitmapSource.DpiX, bitmapSource.DpiY, PixelFormats.Bgra32, null, cps, stride);
            }
            else return bitmapSource;
        }
        /// <summary>
        /// Keeps the first height − crop rows, dropping rows from the bottom. The guard is the same
        /// as in CropTop.
        /// </summary>
        public static BitmapSource CropBottom(BitmapSource bitmapSource, int crop)
        {
            if (bitmapSource != null && crop < bitmapSource.PixelHeight)
            {
                if (bitmapSource.Format != PixelFormats.Bgra32) bitmapSource = new FormatConvertedBitmap(bitmapSource, PixelFormats.Bgra32, null, 0);

                int stride = (bitmapSource.PixelWidth * 32 + 31) / 32 * 4;
                byte[] bytes = new byte[bitmapSource.PixelHeight * stride];
                byte[] cps = new byte[(bitmapSource.PixelHeight - crop) * stride];
                bitmapSource.CopyPixels(bytes, stride, 0);
                Array.Copy(bytes, 0, cps, 0, (bitmapSource.PixelHeight - crop) * stride);
                return BitmapSource.Create(bitmapSource.PixelWidth, bitmapSource.PixelHeight - crop,
                    bitmapSource.DpiX, bitmapSource.DpiY, PixelFormats.Bgra32, null, cps, stride);
            }
            else return bitmapSource;
        }
        /// <summary>
        /// Cuts the given margins off all four sides in a single rectangle copy. The input is
        /// returned when the image is null or when two opposite margins together would use up the
        /// whole height or width.
        /// </summary>
        public static BitmapSource Crop(BitmapSource? bitmapSource, int cropTop, int cropBottom, int cropLeft, 
            int cropRight)
        {
            if (bitmapSource != null && (cropTop + cropBottom) < bitmapSource.PixelHeight && (cropLeft + cropRight) < bitmapSource.PixelWidth)
            {
                if (bitmapSource.Format != PixelFormats.Bgra32) bitmapSource = new FormatConvertedBitmap(bitmapSource, PixelFormats.Bgra32, null, 0);
                int width = bitmapSource.PixelWidth - cropLeft - cropRight;
                int newStride = (width * 32 + 31) / 32 * 4;
                int height = bitmapSource.PixelHeight - cropBottom - cropTop;
                byte[] cps = new byte[height * newStride];
                // Int32Rect takes x, y, width and height, so the left margin is the x offset and
                // the top margin the y offset.
                Int32Rect rect = new Int32Rect(cropLeft, cropTop, width, height);
                // CopyPixels with a rectangle reads only that region and packs it at the new
                // stride.
                bitmapSource.CopyPixels(rect, cps, newStride, 0);
                return BitmapSource.Create(width, height, bitmapSource.DpiX, bitmapSource.DpiY, PixelFormats.Bgra32, null, cps, newStride);
            }
            else return bitmapSource;
        }
        /// <summary>
        /// Trims edges whose pixels all match a named or hex colour, within a tolerance applied to
        /// each channel, with all four channels including alpha compared. A colour string the
        /// converter can't read returns the input.
        /// </summary>
        public static BitmapSource? Crop(BitmapSource bitmapSource, string outerColour, int tolerance = 0)
        {
            Color colour;
            try
            {
                // ColorConverter accepts names such as 'White' and hex forms such as '#FFFFFFFF'.
                colour = (Color)ColorConverter.ConvertFromString(outerColour);
            }
            catch { return bitmapSource; }

            if (bitmapSource.Format != PixelFormats.Bgra32)
                bitmapSource = new FormatConvertedBitmap(bitmapSource, PixelFormats.Bgra32, null, 0);

            int width = bitmapSource.PixelWidth;
            int height = bitmapSource.PixelHeight;
            int stride = (width * 32 + 31) / 32 * 4;
            byte[] bytes = new byte[height * stride];

            // Check if a pixel at (x, y) matches the colour within tolerance
            bool IsOuter(int i)
            {
                // A pixel matches only when each of B, G, R and A is within the tolerance of the
                // colour.
                return Math.Abs(bytes[i] - colour.B) <= tolerance &&
                       Math.Abs(bytes[i + 1] - colour.G) <= tolerance &&
                       Math.Abs(bytes[i + 2] - colour.R) <= tolerance &&
                       Math.Abs(bytes[i + 3] - colour.A) <= tolerance;
            }

            bool RowIsOuter(int y)
            {
                int k = y * stride;
                for (int x = 0; x < width; x++)
                    if (!IsOuter(k + x * 4)) return false;
                return true;
            }

            bool ColumnIsOuter(int x)
            {
                for (int y = 0; y < height; y++)
                    if (!IsOuter(y * stride + x * 4)) return false;
                return true;
            }

            bitmapSource.CopyPixels(bytes, stride, 0);
            // The local functions read tolerance at the moment they are called, so this clamp,
            // which runs before any scan, is the value they use.
            tolerance = Math.Clamp(tolerance, 0, 255);

            // Each side trims at most (size − 1) / 2 lines, so at least one row and one column
            // always remain. A height of 5 allows 2 rows from the top and 2 from the bottom.
            int cropTop = 0;
            while (cropTop < (height - 1) / 2 && RowIsOuter(cropTop)) cropTop++;

            int cropBottom = 0;
            while (cropBottom < (height - 1) / 2 && RowIsOuter(height - 1 - cropBottom)) cropBottom++;

            int cropLeft = 0;
            while (cropLeft < (width - 1) / 2 && ColumnIsOuter(cropLeft)) cropLeft++;

            int cropRight = 0;
            while (cropRight < (width - 1) / 2 && ColumnIsOuter(width - 1 - cropRight)) cropRight++;

            // When nothing matched, the same instance is returned. Otherwise the margin overload
            // cuts away the counted lines.
            if (cropLeft == 0 && cropRight == 0 && cropTop == 0 && cropBottom == 0)
                return bitmapSource; // Nothing to trim

            return Crop(bitmapSource, cropTop, cropBottom, cropLeft, cropRight);
        }
        /// <summary>
        /// Adds padOut transparent rows below the image by copying the old rows to the start of a
        /// taller buffer filled with zeros.
        /// </summary>
        public static BitmapSource PadBottom(BitmapSource bitmapSource, int padOut)
        {
            if (bitmapSource != null && padOut > 0)
            {
                if (bitmapSource.Format != PixelFormats.Bgra32) bitmapSource = new FormatConvertedBitmap(bitmapSource, PixelFormats.Bgra32, null, 0);

                int stride = (bitmapSource.PixelWidth * 32 + 31) / 32 * 4;
                byte[] bytes = new byte[bitmapSource.PixelHeight * stride];
                byte[] cps = new byte[(bitmapSource.PixelHeight + padOut) * stride];
                bitmapSource.CopyPixels(bytes, stride, 0);
                
                Array.Copy(bytes, 0, cps, 0, bitmapSource.PixelHeight * stride);
                return BitmapSource.Create(bitmapSource.PixelWidth, bitmapSource.PixelHeight + padOut,
                    bitmapSource.DpiX, bitmapSource.DpiY, PixelFormats.Bgra32, null, cps, stride);
            }
            else return bitmapSource;
        }
        /// <summary>
        /// Drops the crop leftmost columns by building a list of byte indices that starts at column
        /// crop.
        /// </summary>
        public static BitmapSource CropLeft(BitmapSource bitmapSource, int crop)
        {
            if (bitmapSource != null && crop < bitmapSource.PixelWidth)
            {
                if (bitmapSource.Format != PixelFormats.Bgra32) bitmapSource = new FormatConvertedBitmap(bitmapSource, PixelFormats.Bgra32, null, 0);

                int stride = (bitmapSource.PixelWidth * 32 + 31) / 32 * 4;
                byte[] bytes = new byte[bitmapSource.PixelHeight * stride];
                int width = (bitmapSource.PixelWidth - crop);
                int newStride = (width * 32 + 31) / 32 * 4;
                bitmapSource.CopyPixels(bytes, stride, 0);
                int[] ZeroOneTwoThree = new int[] { 0, 1, 2, 3 };
                // Columns crop through width − 1 of the source make up the new row: crop 2 on
                // width 5 reads from byte 8 onward, three pixels in all.
                var lis = Enumerable.Range(crop, width).SelectMany(f1 => ZeroOneTwoThree.Select(f2 => (f1 * 4) + f2)).ToList();
                while (lis.Count < newStride) lis.Add(-1);
                int[] yIndices = Enumerable.Range(0, bitmapSource.PixelHeight).Select(fn => fn * stride).ToArray();
                int[] xIndices = lis.ToArray();
                byte zeroByte = 0;
                byte[] b = yIndices.SelectMany(f1 => xIndices.Select(f2 => f2 == -1 ? zeroByte : bytes[f1 + f2])).ToArray();
                return BitmapSource.Create(bitmapSource.PixelWidth - crop, bitmapSource.PixelHeight,
                    bitmapSource.DpiX, bitmapSource.DpiY, PixelFormats.Bgra32, null, b, newStride);
            }
            else return bitmapSource;
        }
        /// <summary>
        /// Adds padOut transparent columns on the left by copying each old row into a wider
        /// zero-filled row, offset by padOut × 4 bytes. Width 3 with pad 2 has old stride 12 and
        /// new stride 20, and each row lands at bytes 8..19.
        /// </summary>
        public static BitmapSource PadLeft(BitmapSource bitmapSource, int padOut)
        {
            if (bitmapSource != null && padOut > 0)
            {
                if (bitmapSource.Format != PixelFormats.Bgra32) bitmapSource = new FormatConvertedBitmap(bitmapSource, PixelFormats.Bgra32, null, 0);

                int oldStride = (bitmapSource.PixelWidth * 32 + 31) / 32 * 4;
                int height = bitmapSource.PixelHeight;
                byte[] bytes = new byte[height * oldStride];
                int newStride = ((bitmapSource.PixelWidth + padOut) * 32 + 31) / 32 * 4;
                byte[] cps = new byte[height * newStride];
                bitmapSource.CopyPixels(bytes, oldStride, 0);
                int ofs = padOut * 4;
                for (int y = 0; y < height; y++) Array.Copy(bytes, y * oldStride, cps, (y * newStride) + ofs, oldStride);
                return BitmapSource.Create(bitmapSource.PixelWidth + padOut, bitmapSource.PixelHeight,
                    bitmapSource.DpiX, bitmapSource.DpiY, PixelFormats.Bgra32, null, cps, newStride);
            }
            else return bitmapSource;
        }
        /// <summary>
        /// Keeps columns 0 through width − crop − 1, dropping columns from the right. A crop at or
        /// above the width returns the input.
        /// </summary>
        public static BitmapSource CropRight(BitmapSource bitmapSource, int crop)
        {
            if (bitmapSource != null && crop < bitmapSource.PixelWidth)
            {
                if (bitmapSource.Format != PixelFormats.Bgra32) bitmapSource = new FormatConvertedBitmap(bitmapSource, PixelFormats.Bgra32, null, 0);

                int stride = (bitmapSource.PixelWidth * 32 + 31) / 32 * 4;
                byte[] bytes = new byte[bitmapSource.PixelHeight * stride];
                int width = bitmapSource.PixelWidth - crop;
                int newStride = (width * 32 + 31) / 32 * 4;
                bitmapSource.CopyPixels(bytes, stride, 0);
                int[] ZeroOneTwoThree = new int[] { 0, 1, 2, 3 };
                var lis = Enumerable.Range(0, width).SelectMany(f1 => ZeroOneTwoThree.Select(f2 => (f1 * 4) + f2)).ToList();
                while (lis.Count < newStride) lis.Add(-1);
                int[] yIndices = Enumerable.Range(0, bitmapSource.PixelHeight).Select(fn => fn * stride).ToArray();
                int[] xIndices = lis.ToArray();
                byte zeroByte = 0;
                byte[] b = yIndices.SelectMany(f1 => xIndices.Select(f2 => f2 == -1 ? zeroByte : bytes[f1 + f2])).ToArray();
                return BitmapSource.Create(bitmapSource.PixelWidth - crop, bitmapSource.PixelHeight,
                    bitmapSource.DpiX, bitmapSource.DpiY, PixelFormats.Bgra32, null, b, newStride);
            }
            else return bitmapSource;
        }
        /// <summary>
        /// Adds padOut transparent columns on the right by copying each old row to the start of a
        /// wider zero-filled row.
        /// </summary>
        public static BitmapSource PadRight(BitmapSource bitmapSource, int padOut)
        {
            if (bitmapSource != null && padOut > 0)
            {
                if (bitmapSource.Format != PixelFormats.Bgra32) bitmapSource = new FormatConvertedBitmap(bitmapSource, PixelFormats.Bgra32, null, 0);

                int oldStride = (bitmapSource.PixelWidth * 32 + 31) / 32 * 4;
                int height = bitmapSource.PixelHeight;
                byte[] bytes = new byte[height * oldStride];
                int newStride = ((bitmapSource.PixelWidth + padOut) * 32 + 31) / 32 * 4;
                byte[] cps = new byte[height * newStride];
                bitmapSource.CopyPixels(bytes, oldStride, 0);
                for (int y = 0; y < height; y++) 
                    Array.Copy(bytes, y * oldStride, cps, (y * newStride), oldStride);
                return BitmapSource.Create(bitmapSource.PixelWidth + padOut, bitmapSource.PixelHeight,
                    bitmapSource.DpiX, bitmapSource.DpiY, PixelFormats.Bgra32, null, cps, newStride);
            }
            else return bitmapSource;
        }
        /// <summary>
        /// Resamples the four-sided region set by the corner points, given as fractions of width
        /// and height, into an upright rectangle. Each point is clamped to 0..1. If the right
        /// corners are not to the right of the left ones, or the bottom corners not below the top
        /// ones, the input is returned. A null image or one under 2 × 2 also returns the input.
        /// </summary>
        public static BitmapSource BoxTransform(BitmapSource? bitmapSource, System.Windows.Point TopLeft, 
            System.Windows.Point TopRight, System.Windows.Point BottomLeft, System.Windows.Point BottomRight)
        {
            if (bitmapSource != null && bitmapSource.PixelHeight > 1  && bitmapSource.PixelWidth > 1)
            {
                TopLeft.X = Math.Min(1, Math.Max(0, TopLeft.X));
                TopLeft.Y = Math.Min(1, Math.Max(0, TopLeft.Y));
                TopRight.X = Math.Min(1, Math.Max(0, TopRight.X));
                TopRight.Y = Math.Min(1, Math.Max(0, TopRight.Y));
                BottomLeft.X = Math.Min(1, Math.Max(0, BottomLeft.X));
                BottomLeft.Y = Math.Min(1, Math.Max(0, BottomLeft.Y));
                BottomRight.X = Math.Min(1, Math.Max(0, BottomRight.X));
                BottomRight.Y = Math.Min(1, Math.Max(0, BottomRight.Y));
                if (TopRight.X <= TopLeft.X || BottomRight.X <= BottomLeft.X ||
                    BottomLeft.Y <= TopLeft.Y || BottomRight.Y <= TopRight.Y) return bitmapSource;
                if (bitmapSource.Format != PixelFormats.Bgra32)
                    bitmapSource = new FormatConvertedBitmap(bitmapSource, PixelFormats.Bgra32, null, 0);
                int oldStride = (bitmapSource.PixelWidth * 32 + 31) / 32 * 4;
                byte[] oldPixels = new byte[bitmapSource.PixelHeight * oldStride];
                bitmapSource.CopyPixels(oldPixels, oldStride, 0);
                // The width is the longer of the top and bottom edges in pixels, and the height
                // the longer of the left and right edges. On a 100 × 100 image with corners at 0.1
                // and 0.9, every edge is 80, which gives 80 × 80.
                int newWidth = Math.Max((int)Math.Round(Math.Sqrt(Math.Pow((TopRight.X - TopLeft.X) * bitmapSource.PixelWidth, 2) +
                    Math.Pow((TopRight.Y - TopLeft.Y) * bitmapSource.PixelHeight, 2))), (int)Math.Round(Math.Sqrt(
                    Math.Pow((BottomRight.X - BottomLeft.X) * bitmapSource.PixelWidth, 2) + Math.Pow((BottomRight.Y - BottomLeft.Y) * bitmapSource.PixelHeight, 2))));
                int newHeight = Math.Max((int)Math.Round(Math.Sqrt(Math.Pow((BottomLeft.Y - TopLeft.Y) * bitmapSource.PixelHeight, 2) +
                    Math.Pow((BottomLeft.X - TopLeft.X) * bitmapSource.PixelWidth, 2))), 
                    (int)Math.Round(Math.Sqrt(Math.Pow((BottomRight.Y - TopRight.Y) * bitmapSource.PixelHeight, 2) + Math.Pow((BottomRight.X - TopRight.X) * bitmapSource.PixelWidth, 2))));
                // An edge shorter than half a pixel rounds to 0, and in that case the input comes
                // back.
                if (newWidth <= 0 || newHeight <= 0) return bitmapSource;
                // The top-left corner, in source pixel coordinates, is where output row 0 starts.
                double fromX = TopLeft.X * (bitmapSource.PixelWidth - 1);
                double fromY = TopLeft.Y * (bitmapSource.PixelHeight - 1);
                int newStride = (newWidth * 32 + 31) / 32 * 4;
                byte[] newPixels = new byte[newHeight * newStride];
                // rite1 and rite2 are how far the top and bottom edges drop for each output pixel
                // across. Despite their names, lftY and lftX are the X and Y shifts of the left
                // edge from top to bottom, and riteY and riteX are the horizontal spans of the top
                // and bottom edges.
                double rite1 = ((TopRight.Y - TopLeft.Y) * bitmapSource.PixelHeight) / ((double)newWidth);
                double rite2 = ((BottomRight.Y - BottomLeft.Y) * bitmapSource.PixelHeight) / ((double)newWidth);
                double lftY = (BottomLeft.X - TopLeft.X) * bitmapSource.PixelWidth;
                double lftX = (BottomLeft.Y - TopLeft.Y) * bitmapSource.PixelHeight;
                double riteY = (TopRight.X - TopLeft.X) * bitmapSource.PixelWidth;
                double riteX = (BottomRight.X - BottomLeft.X) * bitmapSource.PixelWidth;
                int oldHeight = bitmapSource.PixelHeight;
                int oldWidth = bitmapSource.PixelWidth;
                for (int y = 0; y < newHeight; y++)
                {
                    // Each output row sits at the middle of its band. Row y lies at weight (y +
                    // 0.5) / height between the top edge (0) and the bottom edge (1), and the
                    // start, slope and span are blended by that weight.
                    double weight = (y + 0.5) / ((double)newHeight);
                    double heightRite = ((1.0 - weight) * rite1) + (weight * rite2);
                    double lineFromX = fromX + (lftY * weight);
                    double lineFromY = fromY + (lftX * weight);
                    double lineHypStep = ((1.0 - weight) * riteY) + (weight * riteX);
                    int newLineStride = y * newStride;
                    for (int x = 0; x < newWidth; x++)
                    {
                        // Samples are taken at pixel centres along the blended row, so x = 0
                        // samples half a step in.
                        double oldY = lineFromY + (((double)(x + 0.5)) * heightRite);
                        double oldX = lineFromX + (lineHypStep * ((double)(x + 0.5)) / ((double)newWidth));
                        int floorX = (int)Math.Floor(oldX);
                        int ceilingX = (int)Math.Ceiling(oldX);
                        int floorY = (int)Math.Floor(oldY);
                        int ceilingY = (int)Math.Ceiling(oldY);
                        // Each of the four surrounding pixels is weighted by 2 minus its squared
                        // distance, and the weights are then normalised. At (3.25, 7.5) the
                        // floor-floor weight is 2 − 0.0625 − 0.25 = 1.6875 and the ceiling-floor
                        // weight 1.1875, which normalise to about 0.29 and 0.21 for each pair.
                        // When a coordinate is a whole number, floor and ceiling are the same
                        // pixel, which then gets both weights.
                        double fxfy = 2 - (oldX - floorX) * (oldX - floorX) - (oldY - floorY) * (oldY - floorY);
                        double cxfy = 2 - (ceilingX - oldX) * (ceilingX - oldX) - (oldY - floorY) * (oldY - floorY);
                        double fxcy = 2 - (oldX - floorX) * (oldX - floorX) - (ceilingY - oldY) * (ceilingY - oldY);
                        double cxcy = 2 - (ceilingX - oldX) * (ceilingX - oldX) - (ceilingY - oldY) * (ceilingY - oldY);
                        double sum = fxfy + cxfy + fxcy + cxcy;
                        fxfy = sum == 0 ? 0.25 : fxfy / sum;
                        cxfy = sum == 0 ? 0.25 : cxfy / sum;
                        fxcy = sum == 0 ? 0.25 : fxcy / sum;
                        cxcy = sum == 0 ? 0.25 : cxcy / sum;
                        // Samples whose neighbours fall outside the source leave the output pixel
                        // as zero bytes, which is transparent.
                        if (floorX >= 0 && ceilingX < oldWidth && floorY >= 0 && ceilingY < oldHeight)
                        {
                            // Each channel is its weighted sum, cast to a byte with the fraction
                            // dropped.
                            newPixels[newLineStride + (x * 4)] = (byte)((fxfy * oldPixels[(floorY * oldStride) + (floorX * 4)]) +
                                (cxfy * oldPixels[(floorY * oldStride) + (ceilingX * 4)]) + (fxcy * oldPixels[(ceilingY * oldStride) + (floorX * 4)]) +
                                (cxcy * oldPixels[(ceilingY * oldStride) + (ceilingX * 4)]));
                            newPixels[newLineStride + (x * 4) + 1] = (byte)(fxfy * oldPixels[(floorY * oldStride) + (floorX * 4) + 1] +
                                (cxfy * oldPixels[(floorY * oldStride) + (ceilingX * 4) + 1]) + (fxcy * oldPixels[(ceilingY * oldStride) + (floorX * 4) + 1]) +
                                (cxcy * oldPixels[(ceilingY * oldStride) + (ceilingX * 4) + 1]));
                            newPixels[newLineStride + (x * 4) + 2] = (byte)(fxfy * oldPixels[(floorY * oldStride) + (floorX * 4) + 2] +
                                (cxfy * oldPixels[(floorY * oldStride) + (ceilingX * 4) + 2]) + (fxcy * oldPixels[(ceilingY * oldStride) + (floorX * 4) + 2]) +
                                (cxcy * oldPixels[(ceilingY * oldStride) + (ceilingX * 4) + 2]));
                            newPixels[newLineStride + (x * 4) + 3] = (byte)((fxfy * oldPixels[(floorY * oldStride) + (floorX * 4) + 3]) +
                                (cxfy * oldPixels[(floorY * oldStride) + (ceilingX * 4) + 3]) + (fxcy * oldPixels[(ceilingY * oldStride) + (floorX * 4) + 3]) +
                                (cxcy * oldPixels[(ceilingY * oldStride) + (ceilingX * 4) + 3]));
                        }
                    }
                }
                return BitmapSource.Create(newWidth, newHeight, 96, 96, PixelFormats.Bgra32, null, newPixels, newStride);
            }
            else return bitmapSource;
        }
        /// <summary>
        /// Works like BoxTransform but also bends each row along a half-ellipse. topHeight and
        /// bottomHeight set the depth of the bend, in source pixels, at the top and bottom edges;
        /// rows between them use a blend of the two.
        /// </summary>
        public static BitmapSource CylinderTransform(BitmapSource? bitmapSource, System.Windows.Point TopLeft,
            System.Windows.Point TopRight, System.Windows.Point BottomLeft, System.Windows.Point BottomRight, double topHeight, double bottomHeight)
        {
            if (bitmapSource != null && bitmapSource.PixelHeight > 1 && bitmapSource.PixelWidth > 1)
            {
                TopLeft.X = Math.Min(1, Math.Max(0, TopLeft.X));
                TopLeft.Y = Math.Min(1, Math.Max(0, TopLeft.Y));
                TopRight.X = Math.Min(1, Math.Max(0, TopRight.X));
                TopRight.Y = Math.Min(1, Math.Max(0, TopRight.Y));
                BottomLeft.X = Math.Min(1, Math.Max(0, BottomLeft.X));
                BottomLeft.Y = Math.Min(1, Math.Max(0, BottomLeft.Y));
                BottomRight.X = Math.Min(1, Math.Max(0, BottomRight.X));
                BottomRight.Y = Math.Min(1, Math.Max(0, BottomRight.Y));
                if (TopRight.X <= TopLeft.X || BottomRight.X <= BottomLeft.X ||
                    BottomLeft.Y <= TopLeft.Y || BottomRight.Y <= TopRight.Y) return bitmapSource;
                if (bitmapSource.Format != PixelFormats.Bgra32) bitmapSource = new FormatConvertedBitmap(bitmapSource, PixelFormats.Bgra32, null, 0);
                int oldStride = (bitmapSource.PixelWidth * 32 + 31) / 32 * 4;
                byte[] oldPixels = new byte[bitmapSource.PixelHeight * oldStride];
                bitmapSource.CopyPixels(oldPixels, oldStride, 0);
                int newWidth = Math.Max((int)Math.Round(Math.Sqrt(Math.Pow((TopRight.X - TopLeft.X) * bitmapSource.PixelWidth, 2) +
                    Math.Pow((TopRight.Y - TopLeft.Y) * bitmapSource.PixelHeight, 2))), (int)Math.Round(Math.Sqrt(
                    Math.Pow((BottomRight.X - BottomLeft.X) * bitmapSource.PixelWidth, 2) + Math.Pow((BottomRight.Y - BottomLeft.Y) * bitmapSource.PixelHeight, 2))));
                int newHeight = Math.Max((int)Math.Round(Math.Sqrt(Math.Pow((BottomLeft.Y - TopLeft.Y) * bitmapSource.PixelHeight, 2) +
                    Math.Pow((BottomLeft.X - TopLeft.X) * bitmapSource.PixelWidth, 2))), 
                    (int)Math.Round(Math.Sqrt(Math.Pow((BottomRight.Y - TopRight.Y) * bitmapSource.PixelHeight, 2) + Math.Pow((BottomRight.X - TopRight.X) * bitmapSource.PixelWidth, 2))));
                if (newWidth <= 0 || newHeight <= 0) return bitmapSource;
                // Corner positions in source pixel coordinates are scaled by size minus one, so a
                // fraction of 1 maps to the last pixel.
                double topLeftX = TopLeft.X * (bitmapSource.PixelWidth - 1);
                double topLeftY = TopLeft.Y * (bitmapSource.PixelHeight - 1);
                double topRightX = TopRight.X * (bitmapSource.PixelWidth - 1);
                double topRightY = TopRight.Y * (bitmapSource.PixelHeight - 1);
                double bottomLeftX = BottomLeft.X * (bitmapSource.PixelWidth - 1);
                double bottomLeftY = BottomLeft.Y * (bitmapSource.PixelHeight - 1);
                double bottomRightX = BottomRight.X * (bitmapSource.PixelWidth - 1);
                double bottomRightY = BottomRight.Y * (bitmapSource.PixelHeight - 1);
                int oldHeight = bitmapSource.PixelHeight;
                int oldWidth = bitmapSource.PixelWidth;
                int newStride = (newWidth * 32 + 31) / 32 * 4;
                byte[] newPixels = new byte[newHeight * newStride];
                // The shift of the left edge from top to bottom, in pixels, down and across.
                double totLeftY = (BottomLeft.Y - TopLeft.Y) * bitmapSource.PixelHeight;
                double totLeftX = (BottomLeft.X - TopLeft.X) * bitmapSource.PixelWidth;
                
                double rite1 = ((TopRight.Y - TopLeft.Y) * bitmapSource.PixelHeight) / ((double)newWidth);
                double rite2 = ((BottomRight.Y - BottomLeft.Y) * bitmapSource.PixelHeight) / ((double)newWidth);
                // northAngle and southAngle are the slopes of the top and bottom edges expressed
                // as angles. The clamp and order check above make each X difference positive, so
                // these divisions never divide by zero.
                double northAngle = Math.Atan((topRightY - topLeftY) / (topRightX - topLeftX));
                double southAngle = Math.Atan((bottomRightY - bottomLeftY) / (bottomRightX - bottomLeftX));
                double totTopX = (TopRight.X - TopLeft.X) * bitmapSource.PixelWidth;
                double totBottomX = (BottomRight.X - BottomLeft.X) * bitmapSource.PixelWidth;
                for (int y = 0; y < newHeight; y++)
                {
                    int newLineStride = y * newStride;
                    double weight = (y + 0.5) / ((double)newHeight);
                    double heightRite = ((1.0 - weight) * rite1) + (weight * rite2);
                    double fromX = topLeftX + (weight * totLeftX);
                    double fromY = topLeftY + (weight * totLeftY);
                    // The row's angle is blended between the two edge angles, the same way as the
                    // other row values.
                    double angle = ((1.0 - weight) * northAngle) + (weight * southAngle);
                    double sin = Math.Sin(angle);
                    double cos = Math.Cos(angle);
                    // The depth of the bend for this row, blended between topHeight and
                    // bottomHeight.
                    double height = ((1.0 - weight) * topHeight) + (weight * bottomHeight);
                    double lineHypStep = ((1.0 - weight) * totTopX) + (weight * totBottomX);
                    for (int x = 0; x < newWidth; x++)
                    {
                        double proportion = (x + 0.5) / ((double)newWidth);
                        // The bend follows sqrt(1 − (2p − 1)²), which is 0 at both ends of the row
                        // and 1 in the middle. At p 0.25 it is sqrt(0.75) ≈ 0.87 of the row's
                        // depth.
                        double innerHt = height * Math.Sqrt(1 - ((2 * proportion - 1) * (2 * proportion - 1)));
                        // The bend moves the sample point at right angles to the row's angle. On a
                        // level row sin is 0 and cos is 1, so the sample is taken innerHt pixels
                        // lower in the source.
                        double oldX = fromX + (proportion * lineHypStep) - (sin * innerHt);
                        double oldY = fromY + (x * heightRite) + (cos * innerHt);
                        int floorX = (int)Math.Floor(oldX);
                        int ceilingX = (int)Math.Ceiling(oldX);
                        int floorY = (int)Math.Floor(oldY);
                        int ceilingY = (int)Math.Ceiling(oldY);
                        double fxfy = 2 - (oldX - floorX) * (oldX - floorX) - (oldY - floorY) * (oldY - floorY);
                        double cxfy = 2 - (ceilingX - oldX) * (ceilingX - oldX) - (oldY - floorY) * (oldY - floorY);
                        double fxcy = 2 - (oldX - floorX) * (oldX - floorX) - (ceilingY - oldY) * (ceilingY - oldY);
                        double cxcy = 2 - (ceilingX - oldX) * (ceilingX - oldX) - (ceilingY - oldY) * (ceilingY - oldY);
                        double sum = fxfy + cxfy + fxcy + cxcy;
                        fxfy = sum == 0 ? 0.25 : fxfy / sum;
                        cxfy = sum == 0 ? 0.25 : cxfy / sum;
                        fxcy = sum == 0 ? 0.25 : fxcy / sum;
                        cxcy = sum == 0 ? 0.25 : cxcy / sum;
                        // Source pixels outside the range of the old image are undefined, so that must be checked.
                        if (floorX >= 0 && ceilingX < oldWidth && floorY >= 0 && ceilingY < oldHeight)
                        {
                            newPixels[newLineStride + (x * 4)] = (byte)((fxfy * oldPixels[(floorY * oldStride) + (floorX * 4)]) +
                                (cxfy * oldPixels[(floorY * oldStride) + (ceilingX * 4)]) + (fxcy * oldPixels[(ceilingY * oldStride) + (floorX * 4)]) +
                                (cxcy * oldPixels[(ceilingY * oldStride) + (ceilingX * 4)]));
                            newPixels[newLineStride + (x * 4) + 1] = (byte)(fxfy * oldPixels[(floorY * oldStride) + (floorX * 4) + 1] +
                                (cxfy * oldPixels[(floorY * oldStride) + (ceilingX * 4) + 1]) + (fxcy * oldPixels[(ceilingY * oldStride) + (floorX * 4) + 1]) +
                                (cxcy * oldPixels[(ceilingY * oldStride) + (ceilingX * 4) + 1]));
                            newPixels[newLineStride + (x * 4) + 2] = (byte)(fxfy * oldPixels[(floorY * oldStride) + (floorX * 4) + 2] +
                                (cxfy * oldPixels[(floorY * oldStride) + (ceilingX * 4) + 2]) + (fxcy * oldPixels[(ceilingY * oldStride) + (floorX * 4) + 2]) +
                                (cxcy * oldPixels[(ceilingY * oldStride) + (ceilingX * 4) + 2]));
                            newPixels[newLineStride + (x * 4) + 3] = (byte)((fxfy * oldPixels[(floorY * oldStride) + (floorX * 4) + 3]) +
                                (cxfy * oldPixels[(floorY * oldStride) + (ceilingX * 4) + 3]) + (fxcy * oldPixels[(ceilingY * oldStride) + (floorX * 4) + 3]) +
                                (cxcy * oldPixels[(ceilingY * oldStride) + (ceilingX * 4) + 3]));
                        }
                    }
                }
                return BitmapSource.Create(newWidth, newHeight, 96, 96, PixelFormats.Bgra32, null, newPixels, newStride);
            }
            else return bitmapSource;
        }
        /// <summary>
        /// Tiles the image xRepeat times across and yRepeat times down. Each count must be from 1
        /// to 100, or the input is returned. A 2 × 3 image repeated 3 across and 2 down becomes 6 ×
        /// 6.
        /// </summary>
        public static BitmapSource RepeatBitmapSource(BitmapSource bitmapSource,int xRepeat, int yRepeat)
        {
            if (xRepeat <= 0 || yRepeat <= 0 || xRepeat > 100 || yRepeat > 100) return bitmapSource;
            if (bitmapSource.Format != PixelFormats.Bgra32) bitmapSource = new FormatConvertedBitmap(bitmapSource, PixelFormats.Bgra32, null, 0);
            int stride = (bitmapSource.PixelWidth * 32 + 31) / 32 * 4;
            int newStride = (bitmapSource.PixelWidth * xRepeat * 32 + 31) / 32 * 4;
            byte[] bytes = new byte[bitmapSource.PixelHeight * stride];
            bitmapSource.CopyPixels(bytes, stride, 0);
            // The index list for a row is the source row's byte offsets, repeated xRepeat times.
            List<int> xIndices = Enumerable.Range(0, xRepeat).SelectMany(fn => Enumerable.Range(0, bitmapSource.PixelWidth * 4)).ToList();
            while(xIndices.Count < newStride) xIndices.Add(0);
            // The source row offsets repeat yRepeat times, giving rows 0..H−1, then 0..H−1 again,
            // and so on.
            byte[] newPxls = Enumerable.Range(0, yRepeat).SelectMany(fn => Enumerable.Range(0, bitmapSource.PixelHeight).Select(a => a * stride)).ToList().
                SelectMany(y => xIndices.Select(x => bytes[x + y])).ToArray();
            return BitmapSource.Create(xRepeat * bitmapSource.PixelWidth, yRepeat * bitmapSource.PixelHeight, 96, 96, PixelFormats.Bgra32, null, newPxls, newStride);
        }
        /// <summary>
        /// Places two images side by side with a gap of pad pixels, with the shorter image centred
        /// vertically. The background, gap included, is opaque white when fillWhite is set and
        /// transparent black otherwise.
        /// </summary>
        public static BitmapSource JoinLeftRightBitmapSource(BitmapSource leftBMS, BitmapSource rightBMS, int pad, bool fillWhite)
        {
            if (leftBMS.Format != PixelFormats.Bgra32) leftBMS = new FormatConvertedBitmap(leftBMS, PixelFormats.Bgra32, null, 0);
            if (rightBMS.Format != PixelFormats.Bgra32) rightBMS = new FormatConvertedBitmap(rightBMS, PixelFormats.Bgra32, null, 0);
            int totalWidth = leftBMS.PixelWidth + pad + rightBMS.PixelWidth;
            int height = Math.Max(leftBMS.PixelHeight, rightBMS.PixelHeight);
            int stride = (totalWidth * 32 + 31) / 32 * 4;
            // Filling every byte with 255 sets alpha as well, so the white is opaque.
            byte[] newPxls = fillWhite ? Enumerable.Repeat((byte)255, height * stride).ToArray() : new byte[height * stride];
            int leftYOff = 0;
            int rightYOff = 0;
            // Centring offset: heights 10 and 15 give (15 − 10) / 2 = 2 rows, and the odd row
            // falls below the shorter image. leftYOff moves the right image down and rightYOff
            // moves the left one.
            if (leftBMS.PixelHeight > rightBMS.PixelHeight) leftYOff = (leftBMS.PixelHeight - rightBMS.PixelHeight) / 2;
            else if (rightBMS.PixelHeight > leftBMS.PixelHeight) rightYOff = (rightBMS.PixelHeight - leftBMS.PixelHeight) / 2;
            // CopyPixels, given the wide buffer's stride and a byte offset, writes each image
            // straight into place: the left one at column 0, the right one at column leftWidth +
            // pad.
            leftBMS.CopyPixels(new Int32Rect(0, 0, leftBMS.PixelWidth, leftBMS.PixelHeight), newPxls, stride, rightYOff * stride);
            rightBMS.CopyPixels(new Int32Rect(0, 0, rightBMS.PixelWidth, rightBMS.PixelHeight), newPxls, stride, (leftYOff * stride) + (4 * (leftBMS.PixelWidth + pad)));
            return BitmapSource.Create(totalWidth, height, 96, 96, PixelFormats.Bgra32, null, newPxls, stride);
        }
        /// <summary>
        /// Shrinks the image by scaleBy using an area average: each output pixel is the mean of the
        /// source area it covers, with partial rows and columns weighted by how much they overlap.
        /// The input is returned when either new side would be 1 pixel or less, or when the source
        /// is under 2 × 2.
        /// </summary>
        public static BitmapSource ScaleDown(BitmapSource bitmapSource, double scaleBy)
        {
            if ((int)Math.Round(bitmapSource.PixelHeight * scaleBy) > 1 && (int)Math.Round(bitmapSource.PixelWidth * scaleBy) > 1 &&
                bitmapSource.PixelHeight > 1 && bitmapSource.PixelWidth > 1)
            {
                if (bitmapSource.Format != PixelFormats.Bgra32) bitmapSource = new FormatConvertedBitmap(
                    bitmapSource, PixelFormats.Bgra32, null, 0);
                int oldWidth = bitmapSource.PixelWidth;
                int oldHeight = bitmapSource.PixelHeight;
                int oldStride = (oldWidth * 32 + 31) / 32 * 4;
                byte[] pxls = new byte[oldHeight * oldStride];
                bitmapSource.CopyPixels(pxls, oldStride, 0);
                int newWidth = (int)Math.Round(oldWidth * scaleBy);
                int newHeight = (int)Math.Round(oldHeight * scaleBy);
                int newStride = (newWidth * 32 + 31) / 32 * 4;

                // The step is how many source pixels one output pixel covers. Subtracting 0.00001
                // keeps the end of the last span just short of the source width, and the clamp
                // below catches any remainder.
                double xStep = (double)oldWidth / (double)newWidth - 0.00001;
                // Selecting from an empty range only fixes the element type, giving an empty list
                // of lists of (Indx, Wt) tuples.
                var xBytes = Enumerable.Range(0, 0).Select(f1 => Enumerable.Range(0, 0).Select(f2 =>
                    (Indx: 0, Wt: 0d)).ToList()).ToList();
                for (int x = 0; x < newWidth; x++)
                {
                    double thisMark = xStep * x;
                    double nextMark = thisMark + xStep;
                    int firstX = (int)Math.Floor(thisMark);
                    int lastX = (int)Math.Floor(nextMark);
                    // The clamp stops the end of a span from landing one column past the edge.
                    if (lastX > oldWidth - 1) lastX = oldWidth - 1;
                    if (firstX == lastX)
                    {
                        xBytes.Add(new List<(int Indx, double Wt)> {(Indx: 4 * firstX, Wt: 1d)});
                        xBytes.Add(new List<(int Indx, double Wt)> { (Indx: 4 + firstX, Wt: 1d) });
                        xBytes.Add(new List<(int Indx, double Wt)> { (Indx: 4 + (2 * firstX), Wt: 1d) });
                        xBytes.Add(new List<(int Indx, double Wt)> { (Indx: 4 + (3 * firstX), Wt: 1d) });
                    }
                    else
                    {
                        // For a span that crosses columns, the first column gets the part it
                        // covers, inner columns get weight 1, and the last column gets the part it
                        // covers. Old width 10 and new width 4 give a step of 2.49999, so output
                        // column 0 spans 0..2.49999 with weights 1, 1 and 0.49999.
                        double whiteningX = 1 - thisMark + firstX;
                        double whiteningY = nextMark - lastX;
                        for (int c = 0; c < 4; c++)
                        {
                            var xes = Enumerable.Range(0, 0).Select(f2 =>
                            (Indx: 0, Wt: 0d)).ToList();
                            xes.Add((Indx: 4 * firstX + c, Wt: whiteningX));
                            for (int fill = firstX+1; fill < lastX; fill++) xes.Add((Indx: (4 * fill) + c, Wt: 1.0));
                            xes.Add((Indx: (4 * lastX) + c, Wt: whiteningY));
                            xBytes.Add(xes);
                        }
                    }
                }
                while (xBytes.Count < newStride) xBytes.Add(Enumerable.Range(0, 0).Select(f2 =>
                    (Indx: 0, Wt: 0d)).ToList());

                // Rows use the same span weighting with offsets in whole rows, so each output byte
                // sums weighted source bytes over its rows and columns.
                double yStep = (double)oldHeight / (double)newHeight - 0.00001;
                var yBytes = Enumerable.Range(0, 0).Select(f1 => Enumerable.Range(0, 0).Select(f2 =>
                    (Indx: 0, Wt: 0d)).ToList()).ToList();
                for (int y = 0; y < newHeight; y++)
                {
                    double thisMark = yStep * y;
                    double nextMark = thisMark + yStep;
                    int firstY = (int)Math.Floor(thisMark);
                    int lastY = (int)Math.Floor(nextMark);
                    if (lastY > oldHeight - 1) lastY = oldHeight - 1;
                    var ys = Enumerable.Range(0, 0).Select(f2 =>
                            (Indx: 0, Wt: 0d)).ToList();
                    if (firstY == lastY) ys.Add((Indx: oldStride * firstY, Wt: 1d));
                    else
                    {
                        ys.Add((Indx: oldStride * firstY, Wt: 1 - thisMark + firstY));
                        for (int fill = firstY + 1; fill < lastY; fill++) ys.Add((Indx: oldStride * fill, Wt: 1.0));
                        ys.Add((Indx: oldStride * lastY, Wt: nextMark - lastY));
                    }
                    yBytes.Add(ys);
                }
                // Dividing by the span area turns the weighted sum into a mean. For a step of
                // about 2.5 both ways, the covered weight is about 6.25, which matches the
                // denominator.
                double denom = xStep * yStep;
                // Each output byte is the sum of source byte × column weight × row weight ÷ denom
                // over its rows and columns, then cast to a byte.
                byte[] newPxls = yBytes.SelectMany(ys => xBytes.Select(xes =>
                        (byte)ys.Sum(y => xes.Sum(x => pxls[x.Indx + y.Indx] * x.Wt * y.Wt / denom)))).ToArray();
                return BitmapSource.Create(newWidth, newHeight, 96, 96, PixelFormats.Bgra32, null, newPxls, newStride);
            }
            else return bitmapSource;
        }
        /// <summary>
        /// Shrinks by whole factors, averaging each block of heightDenominator × widthDenominator
        /// pixels into one. Leftover rows and columns are dropped: width 10 with factor 3 gives 3
        /// columns, built from source columns 0..8. If a side would become 0, the input is
        /// returned. The output stride is exactly width × 4.
        /// </summary>
        public static BitmapSource IntegralFractionScale(BitmapSource bitmapSource, int heightDenominator, int widthDenominator)
        {
            if (bitmapSource.Format != PixelFormats.Bgra32) bitmapSource = new FormatConvertedBitmap(
                bitmapSource, PixelFormats.Bgra32, null, 0);
            int stride = (bitmapSource.PixelWidth * 32 + 31) / 32 * 4;
            byte[] pxls = new byte[bitmapSource.PixelHeight * stride];
            bitmapSource.CopyPixels(pxls, stride, 0);

            int newWidth = bitmapSource.PixelWidth / widthDenominator;
            int newStride = newWidth * 4;
            if (newStride < 1) return bitmapSource;
            int newHeight = bitmapSource.PixelHeight / heightDenominator;
            if (newHeight < 1) return bitmapSource;
            // Output byte nw reads channel nw % 4 of pixel nw / 4 from each of the
            // widthDenominator source pixels in its block. With factor 2, byte 5 reads source
            // bytes 9 and 13.
            int[][] xIndices = Enumerable.Range(0, newStride).Select(nw =>
                Enumerable.Range(0, widthDenominator).Select(fn => (nw % 4) +
                (((nw / 4) * 4) * widthDenominator) + (fn * 4)).ToArray()).ToArray();
            int[][] yIndices = Enumerable.Range(0, newHeight).Select(nw =>
                Enumerable.Range(0, heightDenominator).Select(fn => stride * ((nw * heightDenominator) + fn)).ToArray()).ToArray();

            // The extra 0.001 keeps the average below 255: four bytes of 255 give 1020 / 4.001 ≈
            // 254.94, stored as 254.
            double denom = (widthDenominator * heightDenominator) + 0.001;
            byte[] newPxls = yIndices.SelectMany(ys => xIndices.Select(xs => (byte)(ys.Sum(yi => xs.Sum(xi => (double)pxls[yi + xi])) / denom))).ToArray();
            return BitmapSource.Create(newWidth, newHeight, 96, 96, PixelFormats.Bgra32, null, newPxls, newStride);
        }
        /// <summary>
        /// Blends two images byte by byte, taking proportion of image2 and the rest from image1.
        /// Only the overlap at the top-left is kept, so 40 × 30 and 50 × 20 give 40 × 20.
        /// </summary>
        public static BitmapSource ProportionImages(BitmapSource image1, BitmapSource image2, double proportion)
        {
            if (image1.Format != PixelFormats.Bgra32) image1 = new FormatConvertedBitmap(
                image1, PixelFormats.Bgra32, null, 0);
            if (image2.Format != PixelFormats.Bgra32) image2 = new FormatConvertedBitmap(
                image2, PixelFormats.Bgra32, null, 0);
            int stride1 = (image1.PixelWidth * 32 + 31) / 32 * 4;
            byte[] pxls1 = new byte[image1.PixelHeight * stride1];
            image1.CopyPixels(pxls1, stride1, 0);
            int stride2 = (image2.PixelWidth * 32 + 31) / 32 * 4;
            byte[] pxls2 = new byte[image2.PixelHeight * stride2];
            image2.CopyPixels(pxls2, stride2, 0);
            // Since stride equals width × 4, the smaller stride is also the row length of the
            // narrower image.
            int newStride = Math.Min(stride1, stride2);
            int newHeight = Math.Min(image1.PixelHeight, image2.PixelHeight);
            int[] xIndixes = Enumerable.Range(0, newStride).ToArray();
            int[] heights = Enumerable.Range(0, newHeight).ToArray();
            int[] yIndices1 = Enumerable.Range(0, newHeight).Select(i => i * stride1).ToArray();
            int[] yIndices2 = Enumerable.Range(0, newHeight).Select(i => i * stride2).ToArray();
            byte[] b = heights.SelectMany(yi => xIndixes.Select(xi => ProportionByte(pxls1[yIndices1[yi] + xi], pxls2[yIndices2[yi] + xi], proportion))).ToArray();
            return BitmapSource.Create(Math.Min(image1.PixelWidth, image2.PixelWidth), newHeight, 96, 96, PixelFormats.Bgra32, null, b, newStride);
        }
        /// <summary>
        /// Blends two bytes linearly and rounds to the nearest value: 100 and 200 at 0.25 give 75 +
        /// 50 = 125. A proportion at or below 0 returns b1, and one at or above 1 returns b2,
        /// without any arithmetic.
        /// </summary>
        public static byte ProportionByte(byte b1, byte b2, double p)
        {
            if (p <= 0d) return b1;
            if (p >= 1.0) return b2;
            return Convert.ToByte(Math.Max(0d, Math.Min(255d, (b1 * (1d - p)) + (b2 * p))));
        }
        /// <summary>
        /// Makes a gray with weights of 0.3 for red, 0.59 for green and 0.11 for blue. These add up
        /// to 1, so white stays 255, and alpha is kept. R 200, G 100, B 40 gives 60 + 59 + 4.4 =
        /// 123.4, rounded to 123.
        /// </summary>
        public static System.Windows.Media.Color GrayColour(System.Windows.Media.Color colour)
        {
            byte gray = Convert.ToByte(Math.Max(0d, Math.Min(255d, (colour.B * 0.11) + (colour.R * 0.3) + (colour.G * 0.59))));
            return new System.Windows.Media.Color { A = colour.A, B = gray, R = gray, G = gray };
        }
        /// <summary>
        /// Uses the same gray weights on separate channel bytes and returns a gray colour with the
        /// given alpha.
        /// </summary>
        public static System.Windows.Media.Color GrayColour(byte b, byte g, byte r, byte a)
        {
            byte gray = Convert.ToByte(Math.Max(0d, Math.Min(255d, (b * 0.11) + (r * 0.3) + (g * 0.59))));
            return new System.Windows.Media.Color { A = a, B = gray, R = gray, G = gray };
        }
        /// <summary>
        /// Returns the gray value alone, with the same weights and rounding.
        /// </summary>
        public static byte GrayByte(byte b, byte g, byte r)
        {
            return Convert.ToByte(Math.Max(0d, Math.Min(255d, (b * 0.11) + (r * 0.3) + (g * 0.59))));
        }
        /// <summary>
        /// Yields B, G, R and A in that order, which is the byte order of a Bgra32 pixel.
        /// </summary>
        public static IEnumerable<byte> ColourBytes(System.Windows.Media.Color colour)
        {
            return Enumerable.Range(0, 4).Select(i =>
            {
                switch (i)
                {
                    case 0: return colour.B;
                    case 1: return colour.G;
                    case 2: return colour.R;
                    default: return colour.A;
                }
            });
        }
        /// <summary>
        /// Returns how much of the image is see-through, from 0 for fully opaque to 1 for fully
        /// clear: four pixels with alphas 255, 255, 0 and 0 give 0.5. Null gives NaN, and so does
        /// an image with no pixels, because 0 / 0 is NaN.
        /// </summary>
        public static double TransparencyProportion(BitmapSource bitmapSource)
        {
            if (bitmapSource == null) return double.NaN;
            // No transparency if the bitmapsource has no alpha channel
            if (bitmapSource.Format.BitsPerPixel < 32) return 0.0;
            if (bitmapSource.Format != PixelFormats.Bgra32) bitmapSource = new FormatConvertedBitmap(
                bitmapSource, PixelFormats.Bgra32, null, 0);

            // Alpha channel of each pixel lies at each yOfs + each xOfs + 3
            int stride = (bitmapSource.PixelWidth * 32 + 31) / 32 * 4;
            byte[] pxls = new byte[bitmapSource.PixelHeight * stride];
            bitmapSource.CopyPixels(pxls, stride, 0);

            long alphaTotal = 0;
            int totalPixels = 0;
            for (int y = 0; y < bitmapSource.PixelHeight; y++)
            {
                // Starting each row offset at 3 makes it point straight at the alpha bytes.
                int yOfs = (y * stride) + 3;
                for (int x = 0; x < bitmapSource.PixelWidth; x++)
                {
                    alphaTotal += pxls[yOfs + (x * 4)];
                    totalPixels++;
                }
            }
            return 1.0 - (Convert.ToDouble(alphaTotal) / (255.0 * totalPixels));
        }
        /// <summary>
        /// Scores how much of the opacity lies away from the centre rather than near it. Each
        /// pixel's distance from the centre, in fractions of width and height, is compared with the
        /// fixed circle below. Opacity outside the circle counts twice its squared distance beyond
        /// it, and opacity inside counts its squared distance within it. The result is outside over
        /// inside, so a higher value means more opacity near the edges.
        /// </summary>
        public static double PeripheryTransparencyIndex(BitmapSource bitmapSource)
        {
            if (bitmapSource == null) return double.NaN;
            // No transparency if the bitmapsource has no alpha channel
            if (bitmapSource.Format.BitsPerPixel < 32) return 1.0;
            if (bitmapSource.Format != PixelFormats.Bgra32) bitmapSource = new FormatConvertedBitmap(
                bitmapSource, PixelFormats.Bgra32, null, 0);

            // Alpha channel of each pixel lies at each yOfs + each xOfs + 3
            int stride = (bitmapSource.PixelWidth * 32 + 31) / 32 * 4;
            byte[] pxls = new byte[bitmapSource.PixelHeight * stride];
            bitmapSource.CopyPixels(pxls, stride, 0);

            // The centre is set at half the pixel count, so for width 4 the x offsets from it are
            // −2, −1, 0 and 1.
            double cyF = 0.5 * bitmapSource.PixelHeight;
            double cxF = 0.5 * bitmapSource.PixelWidth;
            // Area is 1.0 if average rad is 1/sqrt(2*pi) = 0.39894
            // is value of sqrt(1.0/(2.0*pi))
            double circleInnerRad = Math.Sqrt(1.0 / (2.0 * Math.PI));
            double innerRadSqSum = 0.0;
            double outerRadSqSum = 0.0;
            // Dividing by the full height and width, not by half of each, puts the corners at a
            // distance of sqrt(0.25 + 0.25) ≈ 0.707 and the middles of the edges at 0.5.
            double pxlRad = bitmapSource.PixelHeight / 1.0;
            double pxlWid = bitmapSource.PixelWidth / 1.0;
            for (int y = 0; y < bitmapSource.PixelHeight; y++)
            {
                double ySq = Math.Pow((y - cyF) / pxlRad, 2);
                int yOfs = y * stride;
                for (int x = 0; x < bitmapSource.PixelWidth; x++)
                {
                    double xSq = Math.Pow((x - cxF) / pxlWid, 2);
                    double sqTot = Math.Sqrt(ySq + xSq);
                    double thisAlpha = pxls[yOfs + (4 * x) + 3] / 255.0;
                    // A fully opaque corner pixel adds 2 × (0.707 − 0.399)² ≈ 0.19 to the outside
                    // total.
                    if (sqTot > circleInnerRad) outerRadSqSum += (2 * Math.Pow(sqTot - circleInnerRad, 2) * thisAlpha);
                    else innerRadSqSum += (Math.Pow(circleInnerRad - sqTot, 2) * thisAlpha);
                }
            }
            // Ratio of outside:inside opacity.
            if (innerRadSqSum > 0 && outerRadSqSum > 0) return outerRadSqSum / innerRadSqSum;
            // Fallbacks: opacity only inside gives 0, opacity only outside gives 1, and no opacity
            // at all gives 0.
            if (innerRadSqSum > 0) return 0.0;
            if (outerRadSqSum > innerRadSqSum) return 1.0;
            return 0.0;
        }
        /// <summary>
        /// Lays out a grid of images, where each inner list is one row placed left to right. The
        /// width is the total of the widest row, and each row is as tall as its tallest image; gaps
        /// stay transparent. Entries that are not Bgra32 are replaced in the caller's lists with
        /// converted bitmaps.
        /// </summary>
        public static BitmapSource JoinBitmapSourceMatrix(List<List<BitmapSource>> bitmapSources)
        {
            int xDim = bitmapSources.Max(y => y.Sum(x => x.PixelWidth));
            int yDim = bitmapSources.Sum(y => y.Max(x => x.PixelHeight));
            int stride = (xDim * 32 + 31) / 32 * 4;
            byte[] newPxls = new byte[yDim * stride];

            List<int> bgra = new() { 0, 1, 2, 3 };
            int yOff = 0;
            for (int y = 0; y < bitmapSources.Count; y++)
            {
                int xOff = 0;
                for (int x = 0; x < bitmapSources[y].Count; x++)
                {
                    if (bitmapSources[y][x].Format != PixelFormats.Bgra32)
                        bitmapSources[y][x] = new FormatConvertedBitmap(bitmapSources[y][x], PixelFormats.Bgra32, null, 0);
                    int stride2 = (bitmapSources[y][x].PixelWidth * 32 + 31) / 32 * 4;
                    byte[] pxls = new byte[bitmapSources[y][x].PixelHeight * stride];
                    bitmapSources[y][x].CopyPixels(pxls, stride2, 0);
                    // Each entry pairs a byte offset within the source row with its offset in the
                    // output row, shifted by xOff, which counts bytes, not pixels.
                    List<(int source, int target)> lineIndices = Enumerable.Range(0, bitmapSources[y][x].PixelWidth).SelectMany(i => bgra.Select(i2 => 
                    (source: i * 4 + i2, target: xOff + i * 4 + i2))).ToList();
                    Enumerable.Range(0, bitmapSources[y][x].PixelHeight).Select(i => (source: i * stride2, target: yOff + (i * stride)))
                        .ToList().ForEach(so => lineIndices.ForEach(ln => newPxls[so.target + ln.target] = pxls[so.source + ln.source]));
                    xOff += bitmapSources[y][x].PixelWidth * 4;
                }
                // The next row of images starts below the tallest image of this row. yOff is kept
                // in bytes.
                yOff += bitmapSources[y].Max(fn => fn.PixelHeight) * stride;
            }
            return BitmapSource.Create(xDim, yDim, 96, 96, PixelFormats.Bgra32, null, newPxls, stride);
        }
        /// <summary>
        /// Shrinks large images toward the pixel count held in the HighlightImagesPixels setting,
        /// by a whole factor, through IntegralFractionScale. A 1000 × 800 image with a target of
        /// 50,000 gives sqrt(50,000 / 800,000) = 0.25, a factor of 4, and so 250 × 200. An image
        /// under about 2.25 times the target rounds to a factor of 1 and comes back unchanged.
        /// </summary>
        public static BitmapSource HighlightSizeImage(BitmapSource bitmapSource)
        {
            int pixelArea = bitmapSource.PixelHeight * bitmapSource.PixelWidth;
            double pixelMult = Math.Sqrt(Spanner2.Properties.Settings.Default.HighlightImagesPixels / (double)pixelArea);
            int xyMult = (int)Math.Round(1.0 / pixelMult);
            if (xyMult > 1) return ImageManipulation.IntegralFractionScale(bitmapSource, xyMult, xyMult);
            return bitmapSource;
        }
        /// <summary>
        /// Tints the image toward a colour by proportion, scaling the colour by each pixel's
        /// brightness so that light and dark areas stay distinct. Alpha is copied, and the result
        /// is 96 DPI.
        /// </summary>
        public static BitmapSource ColourProportion(BitmapSource bitmapSource, System.Windows.Media.Color colour, double proportion)
        {
            if (bitmapSource.Format != PixelFormats.Bgra32) bitmapSource = new FormatConvertedBitmap(
                bitmapSource, PixelFormats.Bgra32, null, 0);
            int stride = (bitmapSource.PixelWidth * 32 + 31) / 32 * 4;
            byte[] oldPxls = new byte[bitmapSource.PixelHeight * stride];
            byte[] newPxls = new byte[bitmapSource.PixelHeight * stride];
            bitmapSource.CopyPixels(oldPxls, stride, 0);
            // Proportion is clamped first, so values below 0 act as 0, which returns the input,
            // and values above 1 act as 1.
            proportion = Math.Max(0, Math.Min(1, proportion));
            if (proportion == 0.0) return bitmapSource;
            for (int y = 0; y < bitmapSource.PixelHeight; y++)
            {
                int yOfs = y * stride;
                for (int x = 0; x < bitmapSource.PixelWidth; x++)
                {
                    int xOfs = x * 4;
                    byte bb = oldPxls[yOfs + xOfs];
                    byte gg = oldPxls[yOfs + xOfs + 1];
                    byte rr = oldPxls[yOfs + xOfs + 2];
                    // Brightness runs from 0.5 for black to just under 1.0 for white, because the
                    // blue, green and red factors times 255 are about 0.055, 0.295 and 0.15. A
                    // black pixel tinted toward red 255 gets 0.5 × 255 = 127.5, which
                    // Convert.ToByte rounds to the even 128.
                    double brightness = 0.5 + (bb * 0.000215686) + (rr * 0.000588235) + (gg * 0.00115686);
                    byte brnB = Convert.ToByte(brightness * colour.B);
                    byte brnG = Convert.ToByte(brightness * colour.G);
                    byte brnR = Convert.ToByte(brightness * colour.R);
                    // And what we are doing here is adjusting the brightness so that a transparent image
                    // Superimposed on white remains equal towards white both before and after this change
                    // average of 255 when coloured is supposed to equal 255 when proportionate.
                    // Bright bits are tougher than dark bits to make coloured.
                    newPxls[yOfs + xOfs] = ProportionByte(bb, brnB, proportion);
                    newPxls[yOfs + xOfs + 1] = ProportionByte(gg, brnG, proportion);
                    newPxls[yOfs + xOfs + 2] = ProportionByte(rr, brnR, proportion);
                    newPxls[yOfs + xOfs + 3] = oldPxls[yOfs + xOfs + 3];
                }
            }
            return BitmapSource.Create(bitmapSource.PixelWidth, bitmapSource.PixelHeight, 96, 96, PixelFormats.Bgra32, null, newPxls, stride);
        }
        /// <summary>
        /// Moves each pixel toward its own gray by proportion, using the weights 0.3, 0.59 and
        /// 0.11; at a proportion of 1 the image is fully gray. Alpha is kept, and a proportion of 0
        /// or less returns the input.
        /// </summary>
        public static BitmapSource GrayProportion(BitmapSource bitmapSource, double proportion)
        {
            if (bitmapSource.Format != PixelFormats.Bgra32) bitmapSource = new FormatConvertedBitmap(
                bitmapSource, PixelFormats.Bgra32, null, 0);
            int stride = (bitmapSource.PixelWidth * 32 + 31) / 32 * 4;
            byte[] oldPxls = new byte[bitmapSource.PixelHeight * stride];
            byte[] newPxls = new byte[bitmapSource.PixelHeight * stride];
            bitmapSource.CopyPixels(oldPxls, stride, 0);
            proportion = Math.Max(0, Math.Min(1, proportion));
            if (proportion == 0.0) return bitmapSource;
            for (int y = 0; y < bitmapSource.PixelHeight; y++)
            {
                int yOfs = y * stride;
                for (int x = 0; x < bitmapSource.PixelWidth; x++)
                {
                    int xOfs = x * 4;
                    byte bb = oldPxls[yOfs + xOfs];
                    byte gg = oldPxls[yOfs + xOfs + 1];
                    byte rr = oldPxls[yOfs + xOfs + 2];
                    byte aa = oldPxls[yOfs + xOfs + 3];
                    // The weights add up to 1, so the gray value stays within a byte.
                    byte gray = Convert.ToByte((bb * 0.11) + (rr * 0.3) + (gg * 0.59));
                    newPxls[yOfs + xOfs] = ProportionByte(bb, gray, proportion);
                    newPxls[yOfs + xOfs + 1] = ProportionByte(gg, gray, proportion);
                    newPxls[yOfs + xOfs + 2] = ProportionByte(rr, gray, proportion);
                    newPxls[yOfs + xOfs + 3] = aa;
                }
            }
            return BitmapSource.Create(bitmapSource.PixelWidth, bitmapSource.PixelHeight, 96, 96, PixelFormats.Bgra32, null, newPxls, stride);
        }
        /// <summary>
        /// Turns the image into a brightness multiplier and an alpha for each pixel, in row order,
        /// which ColourGray later recolours. Multipliers run from 0.099 for black to about 0.999
        /// for white.
        /// </summary>
        public static GrayImageObj GrayScale(BitmapSource bitmapSource)
        {
            if (bitmapSource.Format != PixelFormats.Bgra32) bitmapSource = new FormatConvertedBitmap(
                bitmapSource, PixelFormats.Bgra32, null, 0);
            int stride = (bitmapSource.PixelWidth * 32 + 31) / 32 * 4;
            byte[] pxls = new byte[bitmapSource.PixelHeight * stride];
            bitmapSource.CopyPixels(pxls, stride, 0);
            int[] yIndices = Enumerable.Range(0, bitmapSource.PixelHeight).Select(fn => fn * stride).ToArray();
            int[] xIndices = Enumerable.Range(0, bitmapSource.PixelWidth).Select(fn => fn * 4).ToArray();
            // Offsets 0, 1 and 2 are blue, green and red, so green carries the largest factor.
            double[] multipliers = yIndices.SelectMany(yi => xIndices.Select(xi => 0.099 +
            (0.0003882 * pxls[yi + xi]) + (0.002082 * pxls[yi + xi + 1]) +
            (0.0010588 * pxls[yi + xi + 2]))).ToArray();
            // alphas follows the same row-major order as multipliers, with one entry per pixel.
            byte[] alphas = yIndices.SelectMany(yi => xIndices.Select(xi => pxls[yi + xi + 3])).ToArray();
            return new GrayImageObj { multipliers = multipliers, alphas = alphas, height = bitmapSource.PixelHeight, width = bitmapSource.PixelWidth };
        }
        /// <summary>
        /// Recolours a GrayImageObj: each channel is the pixel's multiplier times that channel of
        /// the colour, with the fraction dropped, and alpha comes from the stored value. Black
        /// pixels keep a little colour, since 0.099 × 255 ≈ 25. Pixels beyond the length of the
        /// shorter array stay zero, which is transparent.
        /// </summary>
        public static BitmapSource ColourGray(GrayImageObj grayImage, System.Windows.Media.Color colour)
        {
            // The stride is exactly width × 4, one four-byte entry per pixel with no padding.
            int stride = grayImage.width * 4;
            byte[] newPxls = new byte[stride * grayImage.height];
            int pixelCount = Math.Min(grayImage.multipliers.Length, grayImage.alphas.Length);
            double r = colour.R;
            double g = colour.G;
            double b = colour.B;
            for (int i = 0; i < pixelCount; i++)
            {
                int bgrI = i * 4;
                // i is the pixel's row-major index, so i × 4 is its byte offset.
                newPxls[bgrI] = (byte)(grayImage.multipliers[i] * b);
                newPxls[bgrI + 1] = (byte)(grayImage.multipliers[i] * g);
                newPxls[bgrI + 2] = (byte)(grayImage.multipliers[i] * r);
                newPxls[bgrI + 3] = grayImage.alphas[i];
            }
            return BitmapSource.Create(grayImage.width, grayImage.height, 96, 96, PixelFormats.Bgra32, null, newPxls, stride);
        }
    }
}
