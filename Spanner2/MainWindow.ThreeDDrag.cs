/*
 * Runs mouse-driven drag and drop in the 3D planogram view, plus two document helpers.
 * PreviewMouseDown records the start point and sets dragable; MouseMove, once the pointer has
 * passed the system drag threshold with objects selected, fills a DataObject with an "Action"
 * string and start data and calls DoDragDrop; DragOver reads that Action and passes the data to
 * the matching planogram drag method; QueryContinueDrag cancels on Escape. While no drag can
 * start, MouseMove removes the insert and moving-block previews and brings back models hidden
 * earlier near the pointer. AnyImages scans the selected document for images, and
 * BuildCoverageModelMenu fills the demand-model menu.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using DocumentFormat.OpenXml.Packaging;
using LiveChartsCore.SkiaSharpView;
using Microsoft.Win32;
using Spanner2.Properties;
using static System.Net.WebRequestMethods;
using File = System.IO.File;
using MessageBox = System.Windows.MessageBox;

namespace Spanner2
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Runs on every pointer move over the 3D grid and does two jobs: it starts a drag when the
        /// start conditions hold, and otherwise removes drag previews; after either, it brings back
        /// hidden point-of-sale models and chest display faces.
        /// </summary>
        private void Grid_3DContainer_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                // Finds each open Popup by taking the logical parent of the root visual of every
                // current presentation source; a drag starts only when this list is empty, so an
                // open popup holds back dragging.
                List<Popup> popups = PresentationSource.CurrentSources.OfType<PresentationSource>()
                    .Where(s => s.RootVisual is UIElement)
                    .Select(s => LogicalTreeHelper.GetParent(s.RootVisual))
                    .OfType<Popup>().ToList();
                // Check for dragging
                if (e.LeftButton == MouseButtonState.Pressed
                    && dragable
                    && SpannerApp.SelectedDocument != null
                    && SpannerApp.SelectedDocument.SelectedPlanogram != null
                    && popups.Count == 0)
                {
                    // Both points are relative to ContainerUIElement3D_Planogram and only absolute
                    // values are compared, so direction does not matter; for example, a start of
                    // (100,100) and a current point of (112,100) give (-12,0).
                    Vector diff = dragStartPoint - e.GetPosition(ContainerUIElement3D_Planogram);

                    // Start the drag-and-drop operation if the cursor has moved
                    // beyond the drag threshold.
                    if ((Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                         Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
                        && SpannerApp.SelectedDocument.SelectedPlanogram.SelectedObjects.Count > 0)
                    {
                        // Determine whether which drag-and-drop operation can be initiated
                        if (Math.Abs(SpannerApp.SelectedDocument.SelectedPlanogram.AngleX) < 45
                            && Math.Abs(SpannerApp.SelectedDocument.SelectedPlanogram.AngleY) < 45)
                        {
                            // The view is close to face-on, with both angles strictly within ±45
                            // degrees, so the plain "Move" drag is used; this branch is tested
                            // first, so even chest or table positions take it at these angles.
                            DataObject data = new DataObject();
                            data.SetData("Action", "Move");
                            // Only the type of the first selected object is stored, even when
                            // several objects are selected.
                            data.SetData("SelectedObjectType",
                                SpannerApp.SelectedDocument.SelectedPlanogram.SelectedObjects[0].typeIndex);
                            data.SetData("DragStartPoint", dragStartPoint);
                            // The frontmost FrontZ of all selected objects sets the depth plane
                            // that the screen point is projected onto.
                            long startZ =
                                SpannerApp.SelectedDocument.SelectedPlanogram.SelectedObjects.Max((PhysicalObj fn) =>
                                    fn.FrontZ());
                            data.SetData("DragStartZ", startZ);
                            // The viewport's actual size is needed to turn a screen point into
                            // planogram coordinates.
                            Size size = new Size(Viewport3D_SelectedPlanogram.ActualWidth,
                                Viewport3D_SelectedPlanogram.ActualHeight);
                            // Stores the start point converted to planogram X and Y at depth
                            // startZ; only this branch sets SpannerStartXY and DragStartZ together
                            // with the "Move" action.
                            data.SetData("SpannerStartXY",
                                SpannerApp.SelectedDocument.SelectedPlanogram.ViewPortXY2SpannerXY(dragStartPoint, size,
                                    startZ));
                            // DoDragDrop needs a source element, so the element under the pointer
                            // is used, or a new Rectangle when the original source is not a
                            // DependencyObject; the call returns only once the drag is dropped or
                            // cancelled.
                            if (e.OriginalSource is DependencyObject dependencyObject)
                            {
                                DragDrop.DoDragDrop(dependencyObject, data, DragDropEffects.Move);
                            }
                            else
                            {
                                DragDrop.DoDragDrop(new System.Windows.Shapes.Rectangle(), data, DragDropEffects.Move);
                            }
                        }
                        else if (Math.Abs(SpannerApp.SelectedDocument.SelectedPlanogram.AngleX) < 45
                                 && SpannerApp.SelectedDocument.SelectedPlanogram.AngleY >= 45 &&
                                 SelectedPlanogram.FieldOfView > 0 && SelectedPlanogram.FieldOfView < 150
                                 && SelectedObject.typeIndex == PhysicalObj.TypeIndexPosition
                                 && ((PositionObj)SelectedObject).Fitting.FittingType == "Chest")
                        {
                            // Second case: nearly level sideways (AngleX within ±45) but AngleY at
                            // 45 or more, a field of view in the open range 0 to 150, and a
                            // selected position on a Chest fitting; the cast is safe to reach only
                            // because && checks typeIndex first.
                            DataObject data = new DataObject();
                            // This action sends DragOver to DragPosition3DinChest, and no
                            // DragStartZ or SpannerStartXY is stored for it.
                            data.SetData("Action", "Position in Chest Move");
                            data.SetData("SelectedObjectType",
                                SpannerApp.SelectedDocument.SelectedPlanogram.SelectedObjects[0].typeIndex);
                            data.SetData("DragStartPoint", dragStartPoint);
                            // A temporary object used only to size the preview block: it has the
                            // selection's width and depth, and a height of one hundredth of the
                            // object's height but never less than 1000; for example, 250000 gives
                            // 2500 and 50000 gives 1000.
                            PhysicalObj movingBlock = new PhysicalObj
                            {
                                typeIndex = PhysicalObj.TypeIndexFitting,
                                Height = Math.Max(1000, SelectedObject.Height / 100),
                                Width = SelectedObject.Width,
                                Depth = SelectedObject.Depth
                            };
                            // Reshapes every face of the planogram's shared moving-block model to
                            // the temporary block, then tints it yellow-green at alpha 128 of 255
                            // so the contents stay visible through it.
                            foreach (ThreeDFaceObj fc in SelectedPlanogram.movingBlockFaces)
                            {
                                movingBlock.UpdateMovingBlockFacePoints(fc);
                                fc.ColourBrush = new SolidColorBrush(new Color
                                    { A = 128, R = 192, G = 255, B = 0 });
                            }

                            // Dividing by 1000.0 turns object units into scene units, and Y is
                            // raised by the object's height; for example, X=1200, Y=500 and
                            // Height=300 move the block to (1.2, 0.8, Z/1000).
                            SelectedPlanogram.TranslateMovingBlockXYZ(SelectedObject.X / 1000.0,
                                SelectedObject.Y / 1000.0 + SelectedObject.Height / 1000.0, SelectedObject.Z / 1000.0);
                            // The flag keeps the same model from being added to the scene twice
                            // over repeated drags; the cleanup branch below checks it before
                            // removing the block.
                            if (!SelectedPlanogram.movingBlockInserted)
                            {
                                SpannerApp.AddExisting3D(SelectedPlanogram.movingBlockModel);
                                SelectedPlanogram.movingBlockInserted = true;
                            }

                            if (e.OriginalSource is DependencyObject dependencyObject)
                            {
                                DragDrop.DoDragDrop(dependencyObject, data, DragDropEffects.Move);
                            }
                            else
                            {
                                DragDrop.DoDragDrop(new System.Windows.Shapes.Rectangle(), data, DragDropEffects.Move);
                            }
                        }
                        else if (Math.Abs(SpannerApp.SelectedDocument.SelectedPlanogram.AngleX) < 80
                                 && SpannerApp.SelectedDocument.SelectedPlanogram.AngleY > -45 &&
                                 SelectedPlanogram.FieldOfView > 0 && SelectedPlanogram.FieldOfView < 160
                                 && SelectedObject.typeIndex == PhysicalObj.TypeIndexPosition
                                 && ((PositionObj)SelectedObject).Fitting.FittingType == "Table")
                        {
                            // Third case, for table positions: wider limits than the chest case
                            // (AngleX within ±80, AngleY above -45, field of view below 160); it
                            // reuses the "Move" action, so DragOver sends it to DragMove3D.
                            DataObject data = new DataObject();
                            data.SetData("Action", "Move");
                            data.SetData("SelectedObjectType",
                                SpannerApp.SelectedDocument.SelectedPlanogram.SelectedObjects[0].typeIndex);
                            data.SetData("DragStartPoint", dragStartPoint);
                            // Here the depth plane is the largest centre depth, Z plus half of
                            // Depth, rather than the front face used in the first case; no
                            // SpannerStartXY is stored in this branch.
                            long startZ =
                                SpannerApp.SelectedDocument.SelectedPlanogram.SelectedObjects.Max((PhysicalObj fn) =>
                                    fn.Z + fn.Depth / 2);
                            data.SetData("DragStartZ", startZ);
                            PhysicalObj movingBlock = new PhysicalObj
                            {
                                typeIndex = PhysicalObj.TypeIndexFitting,
                                Height = Math.Max(1000, SelectedObject.Height / 100),
                                Width = SelectedObject.Width,
                                Depth = SelectedObject.Depth
                            };
                            // Same preview block setup as in the chest case.
                            foreach (ThreeDFaceObj fc in SelectedPlanogram.movingBlockFaces)
                            {
                                movingBlock.UpdateMovingBlockFacePoints(fc);
                                fc.ColourBrush = new SolidColorBrush(new Color
                                    { A = 128, R = 192, G = 255, B = 0 });
                            }

                            // Moves the block to sit at the selected object's position, raised by
                            // its height.
                            SelectedPlanogram.TranslateMovingBlockXYZ(SelectedObject.X / 1000.0,
                                SelectedObject.Y / 1000.0 + SelectedObject.Height / 1000.0, SelectedObject.Z / 1000.0);
                            if (!SelectedPlanogram.movingBlockInserted)
                            {
                                SpannerApp.AddExisting3D(SelectedPlanogram.movingBlockModel);
                                SelectedPlanogram.movingBlockInserted = true;
                            }

                            // As above, a source element is always passed to DoDragDrop.
                            if (e.OriginalSource is DependencyObject dependencyObject)
                            {
                                DragDrop.DoDragDrop(dependencyObject, data, DragDropEffects.Move);
                            }
                            else
                            {
                                DragDrop.DoDragDrop(new System.Windows.Shapes.Rectangle(), data, DragDropEffects.Move);
                            }
                        }
                    }
                }
                else
                {
                    // End of drag-and-drop move
                    if (SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.SelectedPlanogram != null)
                    {
                        // Reached whenever a drag cannot start: button up, dragable false, no
                        // planogram, or a popup open. Because DoDragDrop blocks until the drop,
                        // the first move after a drop ends here and clears the previews.
                        if (SpannerApp.SelectedDocument.SelectedPlanogram.insertInserted)
                        {
                            SpannerApp.SelectedDocument.SelectedPlanogram.RemoveInsert();
                        }

                        if (SpannerApp.SelectedDocument.SelectedPlanogram.movingBlockInserted)
                        {
                            // The flag is checked first, so removal is attempted only when the
                            // moving block was added.
                            SpannerApp.SelectedDocument.SelectedPlanogram.RemoveMovingBlock();
                        }
                    }
                }

                // After the above retore product visibility that is hidden when outside the planogram
                if (SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.SelectedPlanogram != null)
                {
                    // Check for models that were turned off as the cursor moved outside the planogram
                    Point mousePosition = e.GetPosition(Viewport3D_SelectedPlanogram);
                    // Try to gain visibility on a product3D model turned off earlier.
                    // Could be a problem if the model jumps around

                    // Get all invisible Models
                    List<PointOfSaleObj> missingModels = SpannerApp.SelectedDocument.SelectedPlanogram.PointsOfSale
                        .Where(ps => ps.DisAppear && ps.threeDModels.Any(mdl => mdl.ui3D.Visibility == Visibility.Hidden))
                        .ToList();
                    // Only points of sale with DisAppear set and at least one hidden model are
                    // considered.
                    if (missingModels.Count > 0)
                    {
                        // Flattens to the hidden 3D elements only, so models that are already
                        // visible are left alone.
                        List<ModelUIElement3D> list = missingModels.SelectMany(ps => ps.threeDModels)
                            .Select(mdl => mdl.ui3D)
                            .Where(ui => ui.Visibility == Visibility.Hidden).ToList();
                        foreach (ModelUIElement3D pd3d in list)
                        {
                            // Find the bounds of the model
                            var bounds = VisualTreeHelper.GetDescendantBounds(pd3d);
                            // Projects the model's 3D bounds to a 2D rectangle in the viewport;
                            // the transform can be null when no such mapping exists, and then the
                            // model stays hidden.
                            var transformToVisual = pd3d.TransformToAncestor(Viewport3D_SelectedPlanogram);
                            if (transformToVisual != null)
                            {
                                // A model is shown again only once the pointer is outside its
                                // projected rectangle, with edges counted as inside; for example,
                                // bounds at X=50 with width 100 make X=151 outside but X=150
                                // inside.
                                Rect visualBounds =
                                    transformToVisual.TransformBounds(bounds);

                                // Check if the mouse pointer is over the visual's bounds
                                if (mousePosition.X < visualBounds.X ||
                                    mousePosition.X > visualBounds.X + visualBounds.Width ||
                                    mousePosition.Y < visualBounds.Y ||
                                    mousePosition.Y > visualBounds.Y + visualBounds.Height)
                                {
                                    // Mouse has exited the visual's bounds
                                    pd3d.Visibility = Visibility.Visible;
                                }
                            }
                        }
                    }

                    // Try to recover the model when it jumps to the left
                    List<FittingObj> fittingsWithPhantomModels = SelectedPlanogram.Fittings
                        .Where(ft => ft.FittingType == "Chest" &&
                                     ft.threeDModels.Any(td =>
                                         td.facingType >= 0 && td.ui3D.Model is Model3DGroup &&
                                         ((Model3DGroup)td.ui3D.Model).Children.Count == 5)).ToList();
                    // Picks chest fittings with a facing model whose group has exactly five
                    // children; the face added below raises the count above five, so a repaired
                    // fitting is not picked again on later moves.
                    foreach (FittingObj fitting in fittingsWithPhantomModels)
                    {
                        // Uses the first model with a non-negative facingType, which is the one
                        // whose group gets the face back.
                        ThreeDModelObj chestModel = fitting.threeDModels.First((ThreeDModelObj td) =>
                            td.facingType >= 0);
                        Model3DGroup m3dg = chestModel.ui3D.Model as Model3DGroup;
                        // Same projected-bounds test as for the point-of-sale models: the repair
                        // waits until the pointer has left the chest model.
                        var bounds = VisualTreeHelper.GetDescendantBounds(chestModel.ui3D);
                        var transformToVisual = chestModel.ui3D.TransformToAncestor(Viewport3D_SelectedPlanogram);
                        if (transformToVisual != null)
                        {
                            Rect visualBounds =
                                transformToVisual.TransformBounds(bounds);

                            // Check if the mouse pointer is over the visual's bounds
                            if (mousePosition.X < visualBounds.X ||
                                mousePosition.X > visualBounds.X + visualBounds.Width ||
                                mousePosition.Y < visualBounds.Y ||
                                mousePosition.Y > visualBounds.Y + visualBounds.Height)
                            {
                                // Mouse has exited the visual's bounds
                                // Add back the display surface
                                List<ThreeDFaceObj> matchingFaces = fitting.threeDFaces.FirstOrDefault(fcs =>
                                    fcs.Any((ThreeDFaceObj fc) => fc.facingType == chestModel.facingType));
                                if (matchingFaces != null)
                                {
                                    ThreeDFaceObj foundFace =
                                        matchingFaces.FirstOrDefault(fc => fc.side == 1);
                                    // The Contains check keeps the same geometry from being added
                                    // twice if the count test above still matches.
                                    if (foundFace != null && !m3dg.Children.Contains(foundFace.faceGeometry))
                                    {
                                        m3dg.Children.Add(foundFace.faceGeometry);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception goes to ProcessError instead of leaving the event handler.
                SpannerApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Escape removes both previews, cancels the drag and clears dragable, so moving with the
        /// button still held cannot start a new drag until the next mouse down. With no planogram
        /// selected, Escape leaves the drag's default handling unchanged.
        /// </summary>
        private void ContainerUIElement3D_Planogram_QueryContinueDrag(object sender, QueryContinueDragEventArgs e)
        {
            try
            {
                // Pressing escape cancels the drag-and-drop operation
                if (e.EscapePressed)
                {
                    if (SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.SelectedPlanogram != null)
                    {
                        SpannerApp.SelectedDocument.SelectedPlanogram.RemoveInsert();
                        SpannerApp.SelectedDocument.SelectedPlanogram.RemoveMovingBlock();
                        e.Action = DragAction.Cancel;
                        dragable = false;
                    }
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// A preview (tunnelling) event, so the press is seen before child elements handle it; the
        /// point is taken in the same coordinates MouseMove uses for its threshold test.
        /// </summary>
        private void ContainerUIElement3D_Planogram_PreviewMouseDown(object sender,
            MouseButtonEventArgs e)
        {
            try
            {
                // Only a left press arms dragging; other buttons leave the last start point and
                // flag as they were.
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    dragStartPoint = e.GetPosition(ContainerUIElement3D_Planogram);
                    dragable = true;
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }


        /// <summary>
        /// Called repeatedly while a drag is over the grid; it sends the drag data, current point
        /// and viewport size to the planogram method chosen by the "Action" string.
        /// </summary>
        public void Grid_3DContainer_DragOver(object sender, DragEventArgs e)
        {
            try
            {
                // Drags whose data is not a DataObject, such as some from other programs, are
                // ignored.
                if (e.Data is DataObject && SpannerApp.SelectedDocument != null
                                         && SpannerApp.SelectedDocument.SelectedPlanogram != null)
                {
                    Point dropPosition = e.GetPosition(ContainerUIElement3D_Planogram);
                    DataObject dataObject = e.Data as DataObject;
                    object action = dataObject.GetData("Action");
                    // A missing or non-string Action, or one matching none of the three names,
                    // does nothing; "AddProduct" is not set by the drags started in this file.
                    if (action is string)
                    {
                        string moveProduct = (string)action;
                        Size size = new Size(Viewport3D_SelectedPlanogram.ActualWidth,
                            Viewport3D_SelectedPlanogram.ActualHeight);
                        if (moveProduct == "Move")
                        {
                            SpannerApp.SelectedDocument.SelectedPlanogram.DragMove3D(dataObject, dropPosition, size);
                        }
                        else if (moveProduct == "AddProduct")
                        {
                            SpannerApp.SelectedDocument.SelectedPlanogram.DragPosition3D(dataObject, dropPosition, size);
                        }
                        else if (moveProduct == "Position in Chest Move")
                        {
                            // Matches the action set by the chest case in MouseMove.
                            SelectedPlanogram.DragPosition3DinChest(dataObject, dropPosition, size);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Returns true at the first image found, checking each planogram's bays, fittings and
        /// points of sale in that order, then the document's products; with no selected document it
        /// returns false.
        /// </summary>
        private bool AnyImages()
        {
            // It is faster to first find the number of Product Objects with images
            if (SpannerApp.SelectedDocument == null)
                return false;
            // Exits early only when both collections are empty; if just one is empty, its loop
            // simply does no work.
            if (SpannerApp.SelectedDocument.Planograms.Count < 1 && SpannerApp.SelectedDocument.Products.Count < 1)
            {
                return false;
            }

            foreach (PlanogramObj pog in SpannerApp.SelectedDocument.Planograms)
            {
                foreach (BayObj bay in pog.Bays)
                {
                    if (bay.Images.Count > 0)
                    {
                        return true;
                    }
                }

                foreach (FittingObj fit in pog.Fittings)
                {
                    if (fit.Images.Count > 0)
                    {
                        return true;
                    }
                }

                foreach (PointOfSaleObj pos in pog.PointsOfSale)
                {
                    if (pos.Images.Count > 0)
                    {
                        return true;
                    }
                }
            }

            foreach (ProductObj prd in SpannerApp.SelectedDocument.Products)
            {
                // Products are checked through ImagesCount rather than an Images list.
                if (prd.ImagesCount > 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Fills MenuItem_EditDemandModel with items built from the document's coverage model,
        /// substitutes, saved settings and demand model; it only adds items and does not clear them
        /// first.
        /// </summary>
        private void BuildCoverageModelMenu()
        {
            DocumentObj doc = SpannerApp.SelectedDocument;
            System.Collections.Specialized.StringCollection settings =
                global::Spanner2.Properties.Settings.Default.CoverageDemandModels;

            // A null document or null Substitutes list counts as zero substitutes.
            int docSubCount = doc == null || doc.Substitutes == null ? 0 : doc.Substitutes.Count;
            // && binds tighter than ||, so this is true when doc is null or when all four sources
            // are empty; a single saved setting with no document models is enough to show the
            // menu.
            bool noModels = doc == null || doc.CoverageModel == null && doc.DemandModel == null
                                        && docSubCount == 0 && settings.Count == 0;

            if (noModels)
            {
                MenuItem_EditDemandModel.Visibility = Visibility.Collapsed;
                return;
            }

            MenuItem_EditDemandModel.Visibility = Visibility.Visible;
            // Shared label text for the edit, use and remove items.
            string modelNoun = SpannerLanguage.Demand + " " + SpannerLanguage.Model;

            // Edit and Remove acting on the document's current CoverageModel
            if (doc.CoverageModel != null)
            {
                // The second argument is the action string for the item; Edit shows the current
                // coverage model's name.
                MenuItem_EditDemandModel.Items.Add(CreateMenuItem(
                    $"{SpannerLanguage.Edit} {modelNoun}: {doc.CoverageModel.Name}", "Edit Coverage Model"));
                MenuItem_EditDemandModel.Items.Add(CreateMenuItem(SpannerLanguage.Remove + " " + modelNoun, "Remove Coverage Model"));
            }

            // Build a new model from the document's substitutes
            if (docSubCount == 1)
            {
                // One substitute gets a direct item with index 0; several get a "Build from"
                // submenu whose children carry index i, so three substitutes give children 0, 1
                // and 2.
                MenuItem_EditDemandModel.Items.Add(CreateMenuItem(
                    $"Build {SpannerLanguage.from} {doc.Substitutes[0]} {SpannerLanguage.Substitutes}",
                    "Build Coverage Model", 0));
            }
            else if (docSubCount > 1)
            {
                MenuItem mi = CreateMenuItem("Build " + SpannerLanguage.from);
                for (int i = 0; i < docSubCount; i++)
                {
                    mi.Items.Add(CreateMenuItem(doc.Substitutes[i] + " " + SpannerLanguage.Substitutes,
                        "Build Coverage Model", i));
                }

                MenuItem_EditDemandModel.Items.Add(mi);
            }

            // Apply a saved coverage model from Settings
            if (settings.Count == 1)
            {
                // Same one-or-submenu pattern for saved models, with each label taken through
                // CoverageDemandModel.NameOf and the index pointing into the settings collection.
                MenuItem_EditDemandModel.Items.Add(CreateMenuItem(
                    $"{SpannerLanguage.Use} {modelNoun}: {CoverageDemandModel.NameOf(settings[0])}",
                    "Apply Coverage Model", 0));
            }
            else if (settings.Count > 1)
            {
                MenuItem mi = CreateMenuItem(SpannerLanguage.Use + " " + modelNoun);
                for (int i = 0; i < settings.Count; i++)
                {
                    mi.Items.Add(CreateMenuItem(CoverageDemandModel.NameOf(settings[i]), "Apply Coverage Model", i));
                }

                MenuItem_EditDemandModel.Items.Add(mi);
            }

            // Remove the document's earlier demand model
            if (doc.DemandModel != null)
            {
                // The demand model is handled apart from the coverage model and gets only a remove
                // item.
                MenuItem_EditDemandModel.Items.Add(CreateMenuItem(
                    $"{SpannerLanguage.Remove} earlier {modelNoun}: {doc.DemandModel.Name}",
                    "Remove Demand Model"));
            }
        }
    }
}
