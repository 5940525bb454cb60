/*
 * A test window: typing a product ID shows that product's main image in four image controls. It
 * also lists the points produced by three successive boundary stages in SpannerFunctions: raw
 * opacity boundary points, connected points and simplified points. It then walks the boundary step
 * by step from the first connected point, using NextBoundaryLocation over the image's raw BGRA
 * bytes. Any exception is shown in a message box, and its stack trace is copied to the clipboard.
 */
using LiveChartsCore.SkiaSharpView.Painting;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.LinearAlgebra;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace Spanner2
{
    /// <summary>
    /// Interaction logic for Tester.xaml
    /// </summary>
    public partial class Tester : Window
    {
        public Tester()
        {
            InitializeComponent();
        }
        private void TextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            try
            {
                TextBox? textBox = sender as TextBox;
                // Runs on every keystroke and needs an exact ID match. Text that matches no
                // product leaves the displays unchanged.
                ProductObj? prod = MainWindow.SharedApp.SelectedDocument.Products.FirstOrDefault(pr => pr.ID == textBox.Text);
                if (prod != null)
                {
                    TESTIMG1.Source = prod.MainImage;
                    // Each image is sized at one unit per pixel.
                    TESTIMG1.Height = prod.MainImage.PixelHeight;
                    TESTIMG1.Width = prod.MainImage.PixelWidth;
                    TESTIMG2.Source = prod.MainImage;
                    TESTIMG2.Height = prod.MainImage.PixelHeight;
                    TESTIMG2.Width = prod.MainImage.PixelWidth;
                    TESTIMG3.Source = prod.MainImage;
                    TESTIMG3.Height = prod.MainImage.PixelHeight;
                    TESTIMG3.Width = prod.MainImage.PixelWidth;
                    TESTIMG4.Source = prod.MainImage;
                    TESTIMG4.Height = prod.MainImage.PixelHeight;
                    TESTIMG4.Width = prod.MainImage.PixelWidth;

                    List<Tuple<int, int>> opacityBoundaryLocations = SpannerFunctions.BMSOpacityBoundaryPoints(prod.MainImage);
                    // gindx is captured by the lambda and incremented once per item, numbering the
                    // points 0, 1, 2 and so on in list order. It is reset before each list.
                    int gindx = 0;
                    IC_TEST1.ItemsSource = opacityBoundaryLocations.Select(tpl => new Tuple<int, int, int>(tpl.Item1, tpl.Item2, gindx++)).ToList();
                    IC_TEST1.Items.Refresh();

                    List<Tuple<int, int>> opacityConnectedBoundaryLocations = SpannerFunctions.ConnectOpacityBoundaryPoints(prod.MainImage, opacityBoundaryLocations);
                    gindx = 0;
                    IC_TEST2.ItemsSource = opacityConnectedBoundaryLocations.Select(tpl => new Tuple<int, int, int>(tpl.Item1, tpl.Item2, gindx++)).ToList();
                    IC_TEST2.Items.Refresh();

                    List<Tuple<int, int>> opacitySimplifiedBoundaryLocations = SpannerFunctions.SimplyfyOpacityBoundaryPoints(prod.MainImage, opacityConnectedBoundaryLocations);
                    gindx = 0;
                    IC_TEST3.ItemsSource = opacitySimplifiedBoundaryLocations.Select(tpl => new Tuple<int, int, int>(tpl.Item1, tpl.Item2, gindx++)).ToList();
                    IC_TEST3.Items.Refresh();
                    // First() throws when no connected points were found, and the catch reports
                    // it.
                    Tuple<int, int> startLoc = opacityConnectedBoundaryLocations.First();
                    BitmapSource bms = prod.MainImage;
                    // Converts to Bgra32 so each pixel is four bytes in the buffer handed to
                    // NextBoundaryLocation.
                    if (bms.Format != PixelFormats.Bgra32)
                    {
                        bms = new FormatConvertedBitmap(bms, PixelFormats.Bgra32, null, 0);
                    }
                    // Rounds each row's bits up to whole 32-bit words, then converts to bytes. At
                    // 32 bits per pixel this equals width × 4; for example, width 10 gives (320 +
                    // 31) / 32 * 4 = 40.
                    int stride = (bms.PixelWidth * 32 + 31) / 32 * 4;
                    byte[] pixelData = new byte[bms.PixelHeight * stride];
                    bms.CopyPixels(pixelData, stride, 0);
                    List<Tuple<int, int>> locs = new List<Tuple<int, int>>() { startLoc };
                    // dirs starts with the start location, receives every new location, and is
                    // passed to each NextBoundaryLocation call.
                    List<Tuple<int, int>> dirs = new List<Tuple<int, int>>() { startLoc };
                    // The walk is capped at 1000 steps, so it ends even if it never stops on its
                    // own.
                    for (int indx = 0; indx < 1000; indx++)
                    {
                        Tuple<int, int> dir = SpannerFunctions.NextBoundaryLocation(pixelData, stride, startLoc, dirs);
                        // == on Tuple compares references, so the loop stops only when the
                        // returned object is the very startLoc instance passed in, not merely an
                        // equal value.
                        if (dir == startLoc)
                            break;
                        // The returned tuple is treated as an offset and added to the current
                        // location.
                        startLoc = new Tuple<int, int>(startLoc.Item1 + dir.Item1, startLoc.Item2 + dir.Item2);
                        dirs.Add(startLoc);
                        locs.Add(startLoc);
                    }
                    IC_TEST4.ItemsSource = locs;
                    IC_TEST4.Items.Refresh();
                }
            }
            catch(Exception ex)
            {
                MessageBox.Show(ex.Message);
                Clipboard.SetText(ex.StackTrace);
            }
        }
    }
}
