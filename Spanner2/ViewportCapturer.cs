using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Spanner2
{
    /// <summary>
    /// Captures a 3D viewport as the graphics hardware shows it on screen: the screen pixels under
    /// the viewport are copied, so the image matches the hardware rendering rather than a
    /// software re-render. Returns null when the viewport is not on screen or has no size.
    /// </summary>
    public static class ViewportCapturer
    {
        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        public static BitmapSource? CaptureHardwareViewportToBitmapSource(Viewport3D viewport)
        {
            if (viewport == null || !viewport.IsVisible || viewport.ActualWidth < 1 || viewport.ActualHeight < 1 || PresentationSource.FromVisual(viewport) == null)
            {
                return null;
            }
            viewport.UpdateLayout();
            Point topLeft = viewport.PointToScreen(new Point(0, 0));
            Point bottomRight = viewport.PointToScreen(new Point(viewport.ActualWidth, viewport.ActualHeight));
            int width = (int)Math.Round(bottomRight.X - topLeft.X);
            int height = (int)Math.Round(bottomRight.Y - topLeft.Y);
            if (width < 1 || height < 1)
            {
                return null;
            }
            using System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(bitmap))
            {
                graphics.CopyFromScreen((int)Math.Round(topLeft.X), (int)Math.Round(topLeft.Y), 0, 0, new System.Drawing.Size(width, height));
            }
            IntPtr hBitmap = bitmap.GetHbitmap();
            try
            {
                BitmapSource source = Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                source.Freeze();
                return source;
            }
            finally
            {
                DeleteObject(hBitmap);
            }
        }
    }
}
