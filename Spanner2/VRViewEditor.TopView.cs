/*
 * Manages the top-view tab of the VR view editor. It scales the top-view canvas to fit the view's
 * depth and width, and it rebuilds the TopViews collection from the view's glbs, blocks and groups
 * that have no X or Z rotation. Mouse-down handlers select an element and record the drag mode,
 * start point and, for rotation, the starting RY in shared fields. A button exports the view's
 * primitives as GLB bytes and uploads them through an open VRPlanograms window. Errors go to
 * ProcessError, except in the resize handler, which ignores them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;

namespace Spanner2
{
    public partial class VRViewEditor : Window
    {
        // Handle the SizeChanged event of the Rectangle
        private void Rectangle_TopView_Resizer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            try
            {
                var rectangle = sender as Rectangle;
                // Zero sizes can occur before layout; skipping them keeps TopViewScaleFactor from
                // becoming zero.
                if (rectangle != null && rectangle.ActualHeight > 0 && rectangle.ActualWidth > 0)
                {
                    // The rectangle's X axis shows the view's Depth and its Y axis shows its
                    // Width. Taking the smaller factor fits both while keeping the aspect ratio: a
                    // 400×200 rectangle with Depth 100 and Width 100 gives factors 4 and 2, so the
                    // scale is 2.
                    var ScaleFactorX = rectangle.ActualWidth / VRView.Depth;
                    var ScaleFactorY = rectangle.ActualHeight / VRView.Width;
                    TopViewScaleFactor = Math.Min(ScaleFactorX, ScaleFactorY);
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Builds the wanted list, then updates TopViews in place by removing and adding only the
        /// differences, compared with the default equality comparer, so unchanged entries keep
        /// their place.
        /// </summary>
        private void RefreshTopViewGlbsBlocks()
        {
            var desiredElements = new List<VRPlanograms.ViewElement>();
            // Only elements not rotated about X or Z are listed in the top view.
            var glbs = VRView.Glbs.Where(glb => glb.RX == 0 && glb.RZ == 0).ToList();
            // At most one "First" glb is kept, or if there is none, one "Showcase" glb. With two
            // Showcase glbs and no First, only the earlier Showcase is added, and the other is
            // dropped.
            if (glbs.Any(glb => glb.Type == "First"))
            {
                desiredElements.Add(glbs.First(glb => glb.Type == "First"));
            }
            else if (glbs.Any(glb => glb.Type == "Showcase"))
            {
                desiredElements.Add(glbs.First(glb => glb.Type == "Showcase"));
            }
            // Glbs of every other type are all kept.
            glbs.Where(glb => glb.Type != "Showcase" && glb.Type != "First").ToList().ForEach(glb => desiredElements.Add(glb));

            // add all the blocks and groups that have RX==0 and RZ==0
            desiredElements.AddRange(VRView.Blocks.Where(bl => bl.RX == 0 && bl.RZ == 0));
            desiredElements.AddRange(VRView.Groups.Where(g => g.RX == 0 && g.RZ == 0));

            // now remove top views that are not in the desiredElements
            foreach (var fn in TopViews.GroupJoin(desiredElements, tv => tv, de => de, (tv, de) => new { tv, wanted = de.Count() > 0 }).Where(fn => fn.wanted == false).ToList())
                TopViews.Remove(fn.tv);
            // now add desiredElements if they aren't there
            foreach (var fn in desiredElements.GroupJoin(TopViews, de => de, tv => tv, (de, tv) => new { de, wanted = tv.Count() == 0 }).Where(fn => fn.wanted == true).ToList())
                TopViews.Add(fn.de);

            // Deselect the selected TopView if it is no longer in the list
            if (SelectedTopView != null && !TopViews.Contains(SelectedTopView))
            {
                // This keeps the selection from pointing at an element the list no longer shows.
                SelectedTopView = null;
            }
        }

        // refresh the TopViews list when the user selects the TopView tab
        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // SelectionChanged bubbles up from child selectors too, so the handler refreshes
                // only when the added item is the TopView tab itself.
                if (e.AddedItems.Count > 0 && e.AddedItems[0] == TabItem_TopView)
                {
                    RefreshTopViewGlbsBlocks();
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        // Handle the PreviewMouseDown event of the Border in the DataTemplate
        private void Border_TopViewElement_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var border = sender as Border;
                if (border != null)
                {
                    var viewElement = border.DataContext as VRPlanograms.ViewElement;
                    if (viewElement != null)
                    {
                        SelectedTopView = viewElement;
                        dragWhat = "TopView XYZ";
                        // The start point is taken relative to the rectangle whose size sets
                        // TopViewScaleFactor.
                        dragStartPoint = e.GetPosition(Rectangle_TopView_Resizer);
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        private void Ellipse_Rotate_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Rotating needs a selected element; with no selection, no drag starts.
                if (sender is Ellipse ellipse && selectedTopView != null)
                {
                    dragWhat = "TopView RY";
                    dragStartPoint = e.GetPosition(Rectangle_TopView_Resizer);
                    // Keeps the RY value from the start of the drag.
                    preDragValue = selectedTopView.RY;
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
        private void JellyButton_PrimitivesToGLB_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The upload goes through a VRPlanograms window, so nothing is exported unless one
                // is open and there are primitives.
                if (VRView.Primitives.Count > 0 && Application.Current.Windows.OfType<VRPlanograms>().Count() > 0)
                {
                    string title = VRView.Description + " " + SpannerLanguage.Items;
                    GLTFfunctions.ExportPrimitivesGLB(VRView.Primitives.ToList(), null, title, out byte[] tempGLBbytes);
                    // Null bytes mean the export produced nothing, so the upload is skipped.
                    if (tempGLBbytes != null)
                    {
                        // If several VRPlanograms windows are open, the first one is used.
                        Application.Current.Windows.OfType<VRPlanograms>().First().UploadGlb(tempGLBbytes, title);
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
    }
}
