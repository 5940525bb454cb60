/*
 * Handles the main window's menu commands: opening and saving documents, adding product libraries
 * and planograms, switching WPF between hardware and software rendering (optionally for a timed
 * period), highlighting sales from a context menu, and capturing the current view as an image.
 * GetRender is the shared capture step: it picks what to render from the selected tab and the
 * index argument. ScreenGrab3D, SavePlanogramImageTo, SavePlanogramImage and TakeSnapshot each
 * copy the planogram's selection, deselect everything, capture the image, then reselect the copied
 * objects, so selection visuals stay out of the image. Each command catches its own exceptions and
 * passes them to ProcessError instead of letting them propagate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using Spanner2.Properties;
using Microsoft.Win32;
using System.Windows.Media.Imaging;
using System.Windows.Media;
namespace Spanner2
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Creates an FFMpeg instance and calls Show on it; an exception from either the
        /// constructor or Show goes to ProcessError.
        /// </summary>
        private void JoinImagesIntoVideo()
        {
            try
            {
                FFMpeg fFMPEG = new();
                fFMPEG.Show();
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Changes the mode and raises notifications only when the mode differs, so a repeated call
        /// raises no property-changed events.
        /// </summary>
        public void SetGraphicsHardware()
        {
            if (RenderOptions.ProcessRenderMode != RenderMode.Default)
            {
                RenderOptions.ProcessRenderMode = RenderMode.Default;
                SpannerApp.CallPropertyChanged("GraphicsMode"); SpannerApp.CallPropertyChanged("GraphicsModeIndex");
            }
        }
        /// <summary>
        /// Same pattern as SetGraphicsHardware, but sets SoftwareOnly.
        /// </summary>
        public void SetGraphicsSoftware()
        {
            if (RenderOptions.ProcessRenderMode != RenderMode.SoftwareOnly)
            {
                RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
                SpannerApp.CallPropertyChanged("GraphicsMode"); SpannerApp.CallPropertyChanged("GraphicsModeIndex");
            }
        }
        /// <summary>
        /// Switches to hardware (Default) mode and starts a timer whose handler switches back to
        /// software. The period is clamped to at least one second: secs 0.2 gives 1000 ms, and secs
        /// 30 gives 30000 ms. If the mode is already Default, nothing happens and no timer is
        /// started, so the mode is not later reverted.
        /// </summary>
        public void HardwareForXXs(double secs)
        {
            if (RenderOptions.ProcessRenderMode != RenderMode.Default)
            {
                // The timer is held only by this local; it stays alive while running, and its
                // Elapsed handler disposes it.
                System.Timers.Timer hareForXXsTimer = new(Math.Max(1, secs) * 1000);

                hareForXXsTimer.Elapsed += HardwareFor60sElapsed;
                hareForXXsTimer.Start();

                RenderOptions.ProcessRenderMode = RenderMode.Default;
                SpannerApp.CallPropertyChanged("GraphicsMode"); SpannerApp.CallPropertyChanged("GraphicsModeIndex");
            }
        }

        /// <summary>
        /// Fixed 60-second version of HardwareForXXs; it shares the same Elapsed handler.
        /// </summary>
        private void HardwareFor60s()
        {
            if (RenderOptions.ProcessRenderMode != RenderMode.Default)
            {
                System.Timers.Timer hrdwr60s = new(60 * 1000);

                hrdwr60s.Elapsed += HardwareFor60sElapsed;
                hrdwr60s.Start();

                RenderOptions.ProcessRenderMode = RenderMode.Default;
                SpannerApp.CallPropertyChanged("GraphicsMode"); SpannerApp.CallPropertyChanged("GraphicsModeIndex");
            }
        }
        /// <summary>
        /// Sets SoftwareOnly whatever the mode is by then. It then disposes the sending timer, so
        /// the timer, which auto-resets by default, fires only once.
        /// </summary>
        private void HardwareFor60sElapsed(object sender, ElapsedEventArgs e)
        {
            RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
            SpannerApp.CallPropertyChanged("GraphicsMode"); SpannerApp.CallPropertyChanged("GraphicsModeIndex");
            if (sender is System.Timers.Timer tmr) { tmr.Dispose(); }
        }

        /// <summary>
        /// Walks upward from the menu item, looking for a MeasureObj in one ancestor's Tag and an
        /// outlet name in another's. It calls HighlightSales only if both are found and a document
        /// is selected.
        /// </summary>
        private void SalesHighlight(MenuItem menuItem, string timeCode)
        {
            try
            {
                FrameworkElement? fElem = menuItem; // because FrameworkElement is the top class for WPF elements.
                MeasureObj? measureObj = null; // not found yet!
                string? outletName = null;
                // Each pass moves to the parent first and checks the Tag afterwards, so the menu
                // item's own Tag is never examined. While the outlet is still missing, a
                // MeasureObj found higher up replaces one found lower down.
                while ((measureObj == null || outletName == null) && fElem != null) // so we don't keep going too far back up the tree, or cause an exception right away
                {
                    // we aren't there yet; either get me a parent
                    if (fElem.Parent != null && fElem.Parent is FrameworkElement) { fElem = (FrameworkElement?)fElem.Parent; }
                    else if (fElem != null) { DependencyObject parent = VisualTreeHelper.GetParent(fElem); if (parent != null && parent is FrameworkElement) { fElem = (FrameworkElement)parent; } else { fElem = null; } }

                    // OR a Tag! BUT...
                    if (fElem != null && fElem.Tag != null && fElem.Tag is MeasureObj) { measureObj = (MeasureObj)fElem.Tag; }
                    else if (fElem != null && fElem.Tag != null && fElem.Tag is string && SharedApp.SelectedDocument != null && SharedApp.SelectedDocument.Outlets.Contains((string?)fElem.Tag))
                    { outletName = (string?)fElem.Tag; }
                }
                // Both values must be found; an empty outlet name is also rejected. "Planogram" is
                // passed as the fixed last argument.
                if (SharedApp.SelectedDocument != null && measureObj != null && !string.IsNullOrEmpty(outletName)) { SharedApp.SelectedDocument.HighlightSales(measureObj.Code, outletName, timeCode, "Planogram"); }
            }
            catch (Exception ex) { SpannerApp.ProcessError(ex); }
        }

        /// <summary>
        /// Does nothing when no document is selected. Otherwise it asks for a .spanner path,
        /// suggesting the document's name when it has one.
        /// </summary>
        private void WriteOutDocumentFile()
        {
            try
            {
                if (SpannerApp.SelectedDocument != null)
                {
                    SaveFileDialog saveFileDialog = new();
                    saveFileDialog.AddExtension = true; saveFileDialog.Filter = "Spanner " + SpannerLanguage.Document + " " + SpannerLanguage.Files + "| *.spanner"; saveFileDialog.DefaultExt = "spanner";
                    if (!string.IsNullOrEmpty(SpannerApp.SelectedDocument.Name)) { saveFileDialog.FileName = SpannerApp.SelectedDocument.Name; }
                    saveFileDialog.Title = SpannerLanguage.Save + " " + SpannerLanguage.Document + " " + SpannerLanguage.File;
                    bool writeIt = false;
                    // ShowDialog returns a nullable bool, so both cancel (false) and null skip the
                    // write.
                    if (saveFileDialog.ShowDialog() == true) { writeIt = true; }
                    if (writeIt) { SpannerApp.SelectedDocument.WriteOutDocumentFile(saveFileDialog.FileName); }
                }
            }
            catch (Exception ex) { SpannerApp.ProcessError(ex); }
        }

        /// <summary>
        /// Lets the user pick an Excel (.xlsx/.xlsm) or Access (.mdb) file and passes its path to
        /// SpannerApp.AddNewProductLibrary; cancelling does nothing.
        /// </summary>
        private void AddNewProductLibrary()
        {
            try
            {
                OpenFileDialog openFileDialog = new();
                openFileDialog.AddExtension = true; openFileDialog.Filter = "Excel " + SpannerLanguage.Files + "| *.xlsx;*.xlsm|Access " + SpannerLanguage.Files + "|*.mdb"; openFileDialog.DefaultExt = "xlsx";
                openFileDialog.Title = SpannerLanguage.New + " " + SpannerLanguage.Product + " " + SpannerLanguage.Library;
                if (openFileDialog.ShowDialog() == true) { SpannerApp.AddNewProductLibrary(openFileDialog.FileName); }
            }
            catch (Exception ex) { SpannerApp.ProcessError(ex); }
        }

        /// <summary>
        /// Copies the 3D viewport to the clipboard, but only while the 3D tab is selected and a
        /// planogram exists. The selection is saved and cleared before capture, then restored
        /// afterwards.
        /// </summary>
        private void ScreenGrab3D()
        {
            try
            {
                if (SelectedPlanogramNotNull && TabItem_3DView.IsSelected)
                {
                    // The first entry of SelectedObject is kept separately so it can be reselected
                    // before the rest.
                    PhysicalObj? oneObj = SelectedPlanogram.SelectedObject.Count > 0 ? SelectedPlanogram.SelectedObject[0] : null;
                    List<PhysicalObj> objs = SelectedPlanogram.SelectedObjects.ToList();
                    SelectedPlanogram.DeSelectAll();

                    BitmapSource? bitmapSource = ViewportCapturer.CaptureHardwareViewportToBitmapSource(Viewport3D_SelectedPlanogram);

                    // With Shift held, the capture is edge-trimmed and cropped against the panel
                    // background colour; without Shift, it is copied as captured.
                    if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                    {
                        if (bitmapSource != null)
                        {
                            // Four pixels are cut from each edge only when both dimensions exceed
                            // 16, so very small captures keep their edges before the colour crop.
                            if (bitmapSource.PixelWidth > 16 && bitmapSource.PixelHeight > 16) { bitmapSource = ImageManipulation.Crop(bitmapSource, 4, 4, 4, 4); }
                            System.Windows.Clipboard.SetImage(ImageManipulation.Crop(bitmapSource, SpannerApp.PanelBackground.ToString(), 12));
                        }
                    }
                    else { if (bitmapSource != null) { System.Windows.Clipboard.SetImage(bitmapSource); } }

                    if (oneObj != null) { SelectedPlanogram.SelectObject(oneObj); }

                    // Skips objects that are already selected, such as the primary object restored
                    // just above, so none is selected twice.
                    foreach (PhysicalObj obj in objs) { if (!SelectedPlanogram.SelectedObjects.Contains(obj)) { SelectedPlanogram.SelectObject(obj); } }
                }
            }
            catch (Exception ex) { SpannerApp.ProcessError(ex); }
        }

        /// <summary>
        /// Renders the active tab to a bitmap. Index 0 captures at on-screen size. Higher indexes
        /// give enlarged or re-rendered output, and shading feeds the 3D re-render. asSnap renders
        /// the surrounding container instead of the inner element. It returns null when no tab
        /// branch applies, when the 3D path has no planogram, or on an exception.
        /// </summary>
        private BitmapSource? GetRender(int index, bool asSnap, double shading)
        {
            try
            {
                if (TabItem_FrontView.IsSelected)
                {
                    RenderTargetBitmap? renderTargetBitmap = null;
                    // Index 0 uses the scroll viewer's visible viewport size at 96 dpi, so only
                    // the visible area is captured.
                    if (index == 0)
                    {
                        renderTargetBitmap = new(
                            (int)Math.Ceiling(ScrollViewer_FrontOnDrawings.ViewportWidth),
                            (int)Math.Ceiling(ScrollViewer_FrontOnDrawings.ViewportHeight),
                            96,
                            96,
                            PixelFormats.Pbgra32);
                        if (asSnap) { renderTargetBitmap.Render(Grid_FrontOnDrawingsParent); }
                        else { renderTargetBitmap.Render(Grid_FrontOnDrawings); }
                    }
                    else
                    {
                        // Other indexes render the whole ItemsControl, capped at 8192 pixels on
                        // its longer side.
                        int hgt = (int)Math.Ceiling(ItemsControl_FrontOnDrawings.ActualHeight);
                        int wdt = (int)Math.Ceiling(ItemsControl_FrontOnDrawings.ActualWidth);
                        // Example: content 10000 wide and 5000 high gives m = 0.8192, a 8192×4096
                        // bitmap and a DPI of about 78.6. The lower DPI makes WPF draw the content
                        // scaled by m, so it fits the smaller bitmap.
                        if (hgt > 8192 || wdt > 8192)
                        {
                            double m = 8192 / Math.Ceiling(Math.Max(ItemsControl_FrontOnDrawings.ActualHeight, ItemsControl_FrontOnDrawings.ActualWidth));
                            hgt = Convert.ToInt32(m * hgt); wdt = Convert.ToInt32(m * wdt); 
                            renderTargetBitmap = new(wdt, hgt, m * 96, m * 96, PixelFormats.Pbgra32);
                            renderTargetBitmap.Render(ItemsControl_FrontOnDrawings);
                        }
                        else
                        {
                            renderTargetBitmap = new(wdt, hgt, 96, 96, PixelFormats.Pbgra32);
                            renderTargetBitmap.Render(ItemsControl_FrontOnDrawings);
                        }
                    }
                    return ImageManipulation.RenderToBitmapSource(renderTargetBitmap);
                }
                else if (TabItem_3DView.IsSelected)
                {
                    // Index 0 in 3D is sized from Rectangle_3DSizer. With asSnap, the viewport's
                    // parent is rendered only if that parent is a Grid; otherwise the bitmap stays
                    // blank.
                    if (index == 0) 
                    { 
                        RenderTargetBitmap renderTargetBitmap = new((int)Math.Ceiling(Rectangle_3DSizer.ActualWidth), (int)Math.Ceiling(Rectangle_3DSizer.ActualHeight), 96, 96, PixelFormats.Pbgra32);
                        if (asSnap) { if (Viewport3D_SelectedPlanogram.Parent is Grid) renderTargetBitmap.Render(((Grid)Viewport3D_SelectedPlanogram.Parent)); }
                        else { renderTargetBitmap.Render(Viewport3D_SelectedPlanogram); }

                        return ImageManipulation.RenderToBitmapSource(renderTargetBitmap);                        
                    }
                    else if (shading == 0 && index < 2)
                    {
                        double m = Math.Min(4096 / Rectangle_3DSizer.ActualWidth, 4096 / Rectangle_3DSizer.ActualHeight);
                        RenderTargetBitmap renderTargetBitmap = new((int)Math.Ceiling(Rectangle_3DSizer.ActualWidth * m), (int)Math.Ceiling(Rectangle_3DSizer.ActualHeight * m), m * 96, m * 96, PixelFormats.Default);
                        renderTargetBitmap.Render(Viewport3D_SelectedPlanogram);

                        return ImageManipulation.TransparentColourWhitened(ImageManipulation.RenderToBitmapSource(renderTargetBitmap));
                    }
                    else
                    {
                        // This branch covers nonzero shading or an index of 2 or more, and builds
                        // the image through the planogram's own 3D image methods. ViewPoint values
                        // are divided by 1000; Look values and FieldOfView are passed unchanged.
                        if (SelectedPlanogramNotNull)
                        {
                            double m = Math.Min(4096 / Rectangle_3DSizer.ActualWidth, 4096 / Rectangle_3DSizer.ActualHeight);
                            // An index above 1, or Alt held, renders untrimmed first and measures
                            // the blank margins. It re-renders tighter only when a margin is
                            // large.
                            if (index > 1 || Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt))
                            {
                                BitmapSource bitmapSource = SelectedPlanogram.Planogram3DImageNoTrim(Convert.ToInt32(Rectangle_3DSizer.ActualHeight * m), Convert.ToInt32(Rectangle_3DSizer.ActualWidth * m), 
                                    SelectedPlanogram.ViewPointX / 1000d,
                                    SelectedPlanogram.ViewPointY / 1000d,
                                    SelectedPlanogram.ViewPointZ / 1000d,
                                    SelectedPlanogram.LookX, SelectedPlanogram.LookY, SelectedPlanogram.LookZ, SelectedPlanogram.FieldOfView, shading);

                                // The four trim values are paired as 0 with 2 and 1 with 3. The
                                // smaller of each pair is used, so the same margin comes off both
                                // opposite sides.
                                List<int> trims = ImageManipulation.TrimableBitmapSource(bitmapSource);
                                int trimWidth = Math.Min(trims[0], trims[2]);
                                int trimHeight = Math.Min(trims[1], trims[3]);
                                // Example: a 4096×2048 render with trims [600, 150, 400, 200]
                                // gives trimWidth 400 and trimHeight 150. That leaves 3296×1748,
                                // which is then scaled so the shorter side is about 4096 and the
                                // width about 7723.
                                if (trimWidth > 100 || trimHeight > 100)
                                {
                                    int hdht = bitmapSource.PixelHeight - (2 * trimHeight);
                                    int wdth = bitmapSource.PixelWidth - (2 * trimWidth);
                                    double toMult = 4096d / Math.Min(hdht, wdth);

                                    hdht = Convert.ToInt32(Math.Floor(toMult * (hdht)));
                                    wdth = Convert.ToInt32(Math.Floor(toMult * (wdth)));

                                    // FieldOfView is converted to radians. Its half-angle tangent
                                    // is divided by the on-screen aspect ratio and multiplied by
                                    // the trimmed aspect. The atan result is then multiplied by
                                    // 720/(2π), which is twice the radians-to-degrees factor, so
                                    // useFOV is the full angle in degrees.
                                    double y_fov = SelectedPlanogram.FieldOfView * (Math.PI / 180);
                                    double aspect_ratio = Rectangle_3DSizer.ActualWidth / Rectangle_3DSizer.ActualHeight;
                                    double aspectHW = Convert.ToDouble(wdth) / Convert.ToDouble(hdht);
                                    double scale = Math.Tan(y_fov / 2) / aspect_ratio;
                                    double useFOV = Math.Atan((scale * aspectHW)) * (2 * 360) / (2 * Math.PI);
                                    // Planogram3DImage takes height before width, matching the
                                    // argument order used throughout this method.
                                    bitmapSource = SelectedPlanogram.Planogram3DImage(Convert.ToInt32(hdht), Convert.ToInt32(wdth),
                                        SelectedPlanogram.ViewPointX / 1000d,
                                        SelectedPlanogram.ViewPointY / 1000d,
                                        SelectedPlanogram.ViewPointZ / 1000d,
                                        SelectedPlanogram.LookX, SelectedPlanogram.LookY, SelectedPlanogram.LookZ, useFOV, shading);
                                }
                                bitmapSource = ImageManipulation.TransparentColourWhitened(bitmapSource);

                                return bitmapSource;
                            }
                            else
                            {                                
                                // Without Alt and with index 1 or below, a single render at the
                                // 4096-scaled sizer size is made using the planogram's own field
                                // of view.
                                BitmapSource? bitmapSource = ImageManipulation.TransparentColourWhitened(SelectedPlanogram.Planogram3DImage(Convert.ToInt32(Rectangle_3DSizer.ActualHeight * m), Convert.ToInt32(Rectangle_3DSizer.ActualWidth * m),
                                    SelectedPlanogram.ViewPointX / 1000d,
                                    SelectedPlanogram.ViewPointY / 1000d,
                                    SelectedPlanogram.ViewPointZ / 1000d,
                                    SelectedPlanogram.LookX, SelectedPlanogram.LookY, SelectedPlanogram.LookZ, SelectedPlanogram.FieldOfView, shading));
                                return bitmapSource;
                            }
                        }
                        else return null;
                    }
                }
                else if (TabItem_Graph.IsSelected && CartesianChart_Main.ActualWidth >= 1 && CartesianChart_Main.ActualHeight >= 1)
                {
                    int wdth = (int)CartesianChart_Main.ActualWidth;
                    int hght = (int)CartesianChart_Main.ActualHeight;
                    RenderTargetBitmap renderTargetBitmap = new(wdth, hght, 96, 96, PixelFormats.Pbgra32);
                    renderTargetBitmap.Render(CartesianChart_Main);
                    return ImageManipulation.RenderToBitmapSource(renderTargetBitmap);
                }
                else if (TabItem_ComparePlans.IsSelected)
                {
                    // The tab's content must be a Grid with a height over 1 and a width of at
                    // least 1; otherwise the method falls through and returns null.
                    if (TabItem_ComparePlans.Content is Grid comparisonGrid && comparisonGrid.ActualHeight > 1 && comparisonGrid.ActualWidth >= 1)
                    {
                        int wdth = (int)comparisonGrid.ActualWidth;
                        int hght = (int)comparisonGrid.ActualHeight;
                        RenderTargetBitmap renderTargetBitmap = new(wdth, hght, 96, 96, PixelFormats.Pbgra32);
                        renderTargetBitmap.Render(comparisonGrid);
                        return ImageManipulation.RenderToBitmapSource(renderTargetBitmap);
                    }                    
                }
            }
            catch (Exception ex) 
            { if (SharedApp != null) { SharedApp.ProcessError(ex); } }

            // Reached when no tab branch returned an image, or after an exception was handled.
            return null;
        }

        /// <summary>
        /// Writes a PNG of the current view to path, replacing any existing file. It returns true
        /// only when a render was produced and written. It returns false if there is no planogram,
        /// if the planogram has neither bays nor fittings, if the render is null, or if an
        /// exception occurs.
        /// </summary>
        public bool SavePlanogramImageTo(string path, int index, double shading)
        {
            try
            {
                if (SelectedPlanogramNotNull && !(SelectedPlanogram.Bays.Count == 0 && SelectedPlanogram.Fittings.Count == 0))
                {
                    List<PhysicalObj> physObjs = SelectedPlanogram.SelectedObjects.ToList();
                    PhysicalObj? oneObj = SelectedPlanogram.SelectedObject.Count > 0 ? SelectedPlanogram.SelectedObject[0] : null;
                    SelectedPlanogram.DeSelectAll();

                    // asSnap is false, so the inner drawing element is rendered rather than its
                    // container.
                    BitmapSource? bitmapSource = GetRender(index, false, shading);
                    if (bitmapSource != null)
                    {
                        PngBitmapEncoder pngImage = new();
                        pngImage.Frames.Add(BitmapFrame.Create(bitmapSource));
                        using (Stream fileStream = new FileStream(path, FileMode.Create)) { pngImage.Save(fileStream); }
                    }

                    if (oneObj != null) { SelectedPlanogram.SelectObject(oneObj); }

                    foreach (PhysicalObj obj in physObjs) { if (!SelectedPlanogram.SelectedObjects.Contains(obj)) { SelectedPlanogram.SelectObject(obj); } }

                    // The selection has already been restored above, so the result only reports
                    // whether an image existed.
                    return bitmapSource != null;
                }
                else return false;
            }
            catch (Exception ex) { SpannerApp.ProcessError(ex); return false; }
        }

        /// <summary>
        /// Renders first and only then asks for a path, so cancelling the dialog discards an image
        /// that was already rendered. The selection is restored whichever way the dialog closes.
        /// </summary>
        private void SavePlanogramImage(int index, double shading)
        {
            try
            {
                if (SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.SelectedPlanogram != null && !(SelectedPlanogram.Bays.Count == 0 && SelectedPlanogram.Fittings.Count == 0))
                {
                    List<PhysicalObj> physObjs;
                    PhysicalObj? oneObj = null;
                    if (SelectedPlanogramNotNull)
                    {
                        physObjs = SelectedPlanogram.SelectedObjects.ToList();
                        if (SelectedPlanogram.SelectedObject.Count > 0) { oneObj = SelectedPlanogram.SelectedObject[0]; }
                        SelectedPlanogram.DeSelectAll();
                    }
                    else { physObjs = new(); }

                    BitmapSource? bitmapSource = GetRender(index, false, shading);
                    if (bitmapSource != null)
                    {
                        SaveFileDialog saveFileDialog = new();
                        // Dialog text is built word by word through LanguageSubstitution so it
                        // follows the current language.
                        saveFileDialog.AddExtension = true; saveFileDialog.Filter = "png " + SpannerApp.LanguageSubstitution("Files") + " (*.png)| *.png"; saveFileDialog.DefaultExt = "png";
                        saveFileDialog.Title = SpannerApp.LanguageSubstitution("Save") + " " + SpannerApp.LanguageSubstitution("Image") + " " + SpannerApp.LanguageSubstitution("of") + " " + SpannerApp.LanguageSubstitution("Planogram");
                        if (saveFileDialog.ShowDialog() == true)
                        {
                            PngBitmapEncoder pngImage = new();
                            pngImage.Frames.Add(BitmapFrame.Create(bitmapSource));
                            using (Stream fileStream = new FileStream(saveFileDialog.FileName, FileMode.Create)) { pngImage.Save(fileStream); }
                        }
                    }

                    if (oneObj != null) { SelectedPlanogram.SelectObject(oneObj); }

                    foreach (PhysicalObj obj in physObjs) { if (!SelectedPlanogram.SelectedObjects.Contains(obj)) { SelectedPlanogram.SelectObject(obj); } }
                }
            }
            catch (Exception ex) { SpannerApp.ProcessError(ex); }
        }

        /// <summary>
        /// Copies a snapshot of the current view to the clipboard, with a colour legend added when
        /// a highlight is active. It renders with asSnap true, so the surrounding containers are
        /// included.
        /// </summary>
        private void TakeSnapshot(int index, double shading)
        {
            try
            {
                if (SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.SelectedPlanogram != null && !(SelectedPlanogram.Bays.Count == 0 && SelectedPlanogram.Fittings.Count == 0))
                {
                    List<PhysicalObj> physObjs;
                    PhysicalObj? oneObj = null;
                    if (SelectedPlanogramNotNull)
                    {
                        physObjs = SelectedPlanogram.SelectedObjects.ToList();
                        if (SelectedPlanogram.SelectedObject.Count > 0) { oneObj = SelectedPlanogram.SelectedObject[0]; }
                        SelectedPlanogram.DeSelectAll();
                    }
                    else { physObjs = new(); }

                    BitmapSource? bitmapSource = GetRender(index, true, shading);
                    if (bitmapSource != null)
                    {
                        // Renders taller than 100 pixels go through CropBottom with 1 before
                        // TrimWhite.
                        if (bitmapSource.PixelHeight > 100) { bitmapSource = ImageManipulation.CropBottom(bitmapSource, 1); }
                        bitmapSource = ImageManipulation.TrimWhite(bitmapSource);
                    }
                    // The Legend.Count check also keeps the Max call below from running on an
                    // empty list, which would throw.
                    if (SpannerApp.SelectedDocument.Highlight.Type != "None" && SpannerApp.SelectedDocument.Highlight.Legend.Count > 0)
                    {
                        Typeface typeface = new("Segoe UI");

                        Typeface boldType = new(typeface.FontFamily, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
                        double fontSize = 12, small = 10;
                        // For index 1, text is scaled to match the enlarged render. In 3D it uses
                        // the same m as GetRender's 4096 scaling; for example, a 1024×512 sizer
                        // gives fontSize 48 and small 40. Other views divide by PlanScale.
                        if (index == 1 && SelectedPlanogramNotNull)
                        {
                            if (TabItem_3DView.IsSelected && index == 1)
                            {
                                double m = Math.Min(4096 / Rectangle_3DSizer.ActualWidth, 4096 / Rectangle_3DSizer.ActualHeight);
                                fontSize *= m; small *= m; 
                            }
                            else { fontSize /= SelectedPlanogram.PlanScale; small /= SelectedPlanogram.PlanScale; }
                        }
                        FormattedText ftTitle = new(SpannerApp.SelectedDocument.Highlight.LegendTitle, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, boldType, fontSize, Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip);
                        // toAddY starts 1.5 title heights down, leaving a gap under the title;
                        // each entry then advances it by its own height.
                        double toAddX = ftTitle.Width; double toAddY = ftTitle.Height * 1.5;
                        DrawingVisual drawingVisual = new();

                        using (DrawingContext drawingContext = drawingVisual.RenderOpen())
                        {
                            Pen pen = new Pen(Brushes.Black, 0.5);
                            List<FormattedText> ft = new();
                            List<Brush> br = new();
                            foreach (StringStringObj ss in SpannerApp.SelectedDocument.Highlight.Legend)
                            {
                                ft.Add(new FormattedText(ss.String1, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, fontSize, Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip));
                                Color color;
                                // A colour string that cannot be parsed falls back to SlateGray,
                                // so one bad entry does not stop the legend.
                                try { color = (Color)ColorConverter.ConvertFromString(ss.String2); }  catch { color = Colors.SlateGray; }
                                br.Add(new SolidColorBrush(color));
                            }
                            // The width is the larger of the title and the widest entry plus its
                            // 1.25-line-height indent, which holds the swatch.
                            toAddX = Math.Max(ftTitle.Width, ft.Max(ft => ft.Width + (ft.Height * 1.25)));

                            // The background height equals the final toAddY after the entry loop,
                            // so the white box exactly covers the legend.
                            drawingContext.DrawRectangle(Brushes.White, null, new Rect(0, 0, toAddX, (toAddY + ft.Sum(ft => ft.Height))));
                            drawingContext.DrawText(ftTitle, new Point(0, 0));

                            // Each swatch is a square 0.8 of the line height, inset 0.1 from the
                            // line's top. The loop runs to the shorter of the two lists, though
                            // both are filled together.
                            for (int i = 0; i < Math.Min(ft.Count, br.Count); i++) { FormattedText ft0 = ft[i]; drawingContext.DrawRectangle(br[i], pen, new Rect(0, toAddY + ft0.Height * 0.1, ft0.Height * 0.8, ft0.Height * 0.8)); drawingContext.DrawText(ft0, new Point(ft0.Height * 1.25, toAddY)); toAddY += ft0.Height; } ;

                        }
                        // The legend bitmap uses the laid-out size rounded to whole pixels at 96
                        // dpi.
                        RenderTargetBitmap renderTargetBitmap = new((int)Math.Round(toAddX), (int)Math.Round(toAddY), 96, 96, PixelFormats.Pbgra32);
                        renderTargetBitmap.Render(drawingVisual);
                        BitmapSource bitmapSource1 = ImageManipulation.RenderToBitmapSource(renderTargetBitmap);

                        // The snapshot and legend are combined by JoinLeftRightBitmapSource, with
                        // the scaled small size rounded to an int.
                        bitmapSource = ImageManipulation.JoinLeftRightBitmapSource(bitmapSource, bitmapSource1, Convert.ToInt32(small), true);
                    }

                    if (bitmapSource != null) { System.Windows.Clipboard.SetImage(bitmapSource); }

                    if (oneObj != null) { SelectedPlanogram.SelectObject(oneObj); }

                    foreach (PhysicalObj obj in physObjs) { if (!SelectedPlanogram.SelectedObjects.Contains(obj)) { SelectedPlanogram.SelectObject(obj); } }
                }
            }
            catch (Exception ex) { SpannerApp.ProcessError(ex); }
        }

        #region document interaction
        /// <summary>
        /// Opens every selected file in turn through SpannerApp.OpenDocument. The dialog accepts
        /// several files and four extensions.
        /// </summary>
        private void OpenDocument()
        {
            try
            {
                OpenFileDialog openFileDialog = new();openFileDialog.AddExtension = true;
                openFileDialog.Filter = "Spanner " + SpannerLanguage.Files + "|*.spanner;*.spnnr;*.psa; *.psd"; openFileDialog.DefaultExt = "spanner";
                openFileDialog.Title = SpannerLanguage.Open + " Spanner " + SpannerLanguage.Document;
                openFileDialog.Multiselect = true;  // allow user to select multiple documents if sees fit

                // Starts in the last-used folder only if it is set and still exists; any failure
                // reading it is ignored, so the dialog opens anyway.
                try { if (!string.IsNullOrEmpty(Settings.Default.DocumentsLastDir) && Directory.Exists(Settings.Default.DocumentsLastDir)) { openFileDialog.DefaultDirectory = Settings.Default.DocumentsLastDir; } }
                catch { }
                if (openFileDialog.ShowDialog() == true && openFileDialog.FileNames != null) { foreach (string fileName in openFileDialog.FileNames) { SpannerApp.OpenDocument(fileName); ; } }
            }
            catch (Exception ex) { SpannerApp.ProcessError(ex); }
        }

        /// <summary>
        /// Adds a planogram to the selected document; it does nothing when no document is selected.
        /// </summary>
        private void AddNewPlanogram()
        {
            try
            {
                if (SpannerApp.SelectedDocument != null) { SpannerApp.SelectedDocument.AddPlanogram(); }
            }
            catch (Exception ex) { SpannerApp.ProcessError(ex); }
        }

        #endregion document interaction
    }
}
