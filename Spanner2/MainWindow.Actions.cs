/*
 * Provides the WPF event handlers behind the main window's pallet, position, highlight,
 * point-of-sale, shape, texture and predicted-sales controls, plus a helper that builds the
 * substitution-measure text lines for a product. Most handlers follow the same path: they cast the
 * sender and its DataContext to a model object, check that the value really changed, and then
 * either pass a DoingObj or model-built change to a document's AddAndDo, or call a model method
 * whose name ends in AddUndo. The rest change only view state, such as menu item visibility,
 * CollectionViewSource sort keys, column widths in SharedApp, or the children of 3D model groups.
 * State shared across handlers includes SpannerApp.SelectedDocument, SelectedPlanogram and the
 * window resources "SelectedPlanogramPointsOfSale" and "PredictedAndIncremental". Each handler
 * wraps its body in try/catch and passes any exception to SpannerApp.ProcessError.
 */
using DocumentFormat.OpenXml.Bibliography;
using DocumentFormat.OpenXml.Drawing.Charts;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Extensions;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.Painting.Effects;
using LiveChartsCore.SkiaSharpView.SKCharts;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Solvers;
using Microsoft.Win32;
using PdfSharp.Pdf.Content.Objects;
using SharpGLTF.Memory;
using SharpGLTF.Schema2;
using SkiaSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.OleDb;
using System.IO.Compression;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Numerics;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Intrinsics.X86;
using System.Windows;
using System.Windows.Automation.Text;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Media.TextFormatting;
using System.Windows.Xps;

namespace Spanner2
{
    public partial class MainWindow
    {
        /// <summary>
        /// Turns the pallet type combo's index into a flow name and applies it to the bound
        /// fitting. The DataContext may be the FittingObj itself or a PositionObj, in which case
        /// the position's Fitting is used.
        /// </summary>
        private void ComboBox_PalletType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // The upper bound of 6 matches the six flow names below, so the index lookup stays
                // in range, and -1 (no selection) is skipped.
                if (sender is ComboBox combobox
                    && combobox.SelectedIndex >= 0
                    && combobox.SelectedIndex < 6
                    )
                {
                    FittingObj fittingObject = null;
                    if (combobox.DataContext is FittingObj objf)
                    {
                        fittingObject = objf;
                    }
                    else if (combobox.DataContext is PositionObj objp)
                    {
                        fittingObject = objp.Fitting;
                    }
                    // For a Pallet but stacking flow options the same as Fixtures ...
                    if (fittingObject != null
                        && fittingObject.Planogram != null
                        )
                    {
                        // The combo index is mapped by position, so the combo items must keep this
                        // order; for example SelectedIndex 1 gives "Row/Column" and 4 gives
                        // "Brick".
                        string flow = new List<string>() { "Block", "Row/Column", "Split Row", "Split Column", "Brick", "Pinwheel" } [combobox.SelectedIndex];
                        // Reselecting the current flow does nothing, so no extra change record is
                        // added to the document.
                        if (flow != fittingObject.Flow)
                        {
                            // The change object comes from SetFlow and goes to the planogram's own
                            // document through AddAndDo, rather than assigning Flow directly.
                            fittingObject.Planogram.Doc.AddAndDo(fittingObject.SetFlow(flow));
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
        /// Combo items are Tuple&lt;int, string&gt; pairs where Item1 is the orientation number. A
        /// change is recorded as a "Change Orientation" DoingObj with the old orientation in index1
        /// and the new one in index2.
        /// </summary>
        private void ComboBox_PalletOrientation2_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (sender is ComboBox combobox)
                {
                    if (combobox.DataContext is PositionObj position
                        && combobox.SelectedItem != null
                        )
                    {
                        // SelectedPlanogramNotNull is checked before the DoingObj is built,
                        // because it reads SelectedPlanogram.Doc.
                        if (combobox.SelectedItem is Tuple<int, string> item
                            && (position.SideCapOrientation != item.Item1
                                && SelectedPlanogramNotNull
                            ))
                        {
                            DoingObj doing = new DoingObj(SelectedPlanogram.Doc) { doingAction = "Change Orientation", targetObject = position, index1 = position.SideCapOrientation, index2 = item.Item1, doingReference = "Side Cap Orientation" };
                            SelectedPlanogram.Doc.AddAndDo(doing);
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
        /// Wired to both Checked and Unchecked, and works out the new state from which routed event
        /// fired.
        /// </summary>
        private void CheckBox_BrickSideCap_Checking(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is CheckBox checkBox)
                {
                    if (checkBox.DataContext is PositionObj position)
                    {
                        // Any event other than "Checked" (that is, Unchecked) gives false.
                        bool value = e.RoutedEvent.Name == "Checked";
                        if (value != position.HasSideCapLinearFacings)
                        {
                            // The bool becomes a facing count of 1 or 0. The compare above skips
                            // the call when the box only mirrors the current model state, such as
                            // when a binding sets it.
                            position.ChangeSideCapLinearFacingsAddUndo(value ? 1 : 0);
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
        /// Flips the highlight's ColourScaleScope flag and redraws position highlighting. It does
        /// nothing when no document is selected or the highlight type is "None".
        /// </summary>
        private void Button_ChangeColourScaleScope_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (SpannerApp.SelectedDocument != null
                    && SpannerApp.SelectedDocument.Highlight.Type != "None"
                    )
                {
                    SpannerApp.SelectedDocument.Highlight.ColourScaleScope = 
                        !SpannerApp.SelectedDocument.Highlight.ColourScaleScope;
                    // Highlighting is recomputed straight away so the new scope shows without
                    // another user action.
                    SpannerApp.SelectedDocument.UpdatePositionHighlight();
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Recomputes visibility of the tagged items each time the product list context menu opens.
        /// Items without a string Tag, or with a tag not listed below, keep their current
        /// visibility.
        /// </summary>
        private void ContextMenu_ProductList_Opened(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is ContextMenu contextMenu &&
                   contextMenu.DataContext is ProductObj product
                   )
                {
                    foreach (MenuItem menuItem in contextMenu.Items.OfType<MenuItem>())
                    {
                        if (menuItem.Tag is string tag)
                        {
                            switch (tag)
                            {
                                case "Add Positions":
                                    // Counts all products in the selected document that are
                                    // selected in the list and have dimensions, not only the
                                    // clicked product. For example, two selected products of which
                                    // only one has dimensions gives a count of 1, so the item is
                                    // hidden.
                                    menuItem.Visibility = SelectedPlanogramNotNull &&
                                        SpannerApp.SelectedDocument.Products.Where(pr => pr.SelectedInList && pr.HasDimensions).Count() > 1 ?
                                        Visibility.Visible : Visibility.Collapsed;
                                    break;
                                case "Copy Movement":
                                    // NaN, infinity, zero and negative movement all hide the copy
                                    // item.
                                    menuItem.Visibility = double.IsFinite(product.Movement) && product.Movement > 0 ? Visibility.Visible : Visibility.Collapsed;
                                    break;
                                case "Paste Movement":
                                    // Paste shows only when the clipboard has text, an outlet or
                                    // channel is selected (on the selected planogram or as the
                                    // document default), and the text parses to a finite positive
                                    // number. For example "12.5" with outlet index 0 shows it,
                                    // while "abc" or "-3" hides it.
                                    if (Clipboard.ContainsText())
                                    {
                                        if (
                                                (SelectedPlanogramNotNull &&
                                                (SelectedPlanogram.SelectedOutletIndex > -1 || SelectedPlanogram.SelectedChannelIndex > -1))
                                                || (product.Doc.DefaultSelectedOutletIndex > -1 || product.Doc.DefaultSelectedChannelIndex > -1)
                                            )
                                        {
                                            double testMovement;
                                            // double.TryParse uses the current culture here, so
                                            // the decimal separator must match the user's
                                            // settings.
                                            if (double.TryParse(Clipboard.GetText(), out testMovement))
                                            {
                                                menuItem.Visibility = double.IsFinite(testMovement) && testMovement > 0 ? Visibility.Visible : Visibility.Collapsed;
                                            }
                                            else
                                            {
                                                menuItem.Visibility = Visibility.Collapsed;
                                            }
                                        }
                                        else
                                        {
                                            menuItem.Visibility = Visibility.Collapsed;
                                        }
                                    }
                                    else
                                    {
                                        menuItem.Visibility = Visibility.Collapsed;
                                    }
                                    break;
                            }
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
        /// The Tag on the handling menu item picks the kind of highlight. For Classification and
        /// Calculated Measure, the chosen entry is the sub-item the Click bubbled up from, so it is
        /// read from e.OriginalSource instead of sender.
        /// </summary>
        private void MenuItem_SelectHighlight_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is MenuItem mnuItem &&
                    mnuItem.Tag is string tag &&
                    SpannerApp.SelectedDocument != null
                    )
                {
                    switch (tag)
                    {
                        case "None":
                            SpannerApp.SelectedDocument.ClearHighlight();
                            break;
                        case "Classification":
                            // The sub-item's DataContext must be a string classification name,
                            // otherwise nothing is highlighted.
                            if (e.OriginalSource is MenuItem menu)
                            {
                                if (menu.DataContext is string classification)
                                {
                                    SpannerApp.SelectedDocument.HighlightClassification(classification, "Planogram");
                                }
                            }
                            break;
                        case "Calculated Measure":
                            if (e.OriginalSource is MenuItem menus)
                            {
                                // The CalculatedMeasureObj is passed with "Planogram" and a null
                                // third argument.
                                if (menus.DataContext is CalculatedMeasureObj calculatedMeasure)
                                {
                                    SpannerApp.SelectedDocument.HighlightCalculatedMeasure(calculatedMeasure, "Planogram", null);
                                }
                            }
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Sorts the point-of-sale view by the property named in the menu item's Tag. Clicking the
        /// property that is already sorted ascending flips it to descending; any other case sorts
        /// ascending. For example, Name ascending becomes Name descending, and clicking again gives
        /// Name ascending.
        /// </summary>
        private void MenuItem_SortPOS_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is MenuItem mnuItem &&
                    mnuItem.Tag is string tag
                    )
                {
                    // The lookup uses the indexer, so the resource key must exist in this window's
                    // resources.
                    object pos = this.Resources["SelectedPlanogramPointsOfSale"];
                    if (pos != null)
                    {
                        if (pos is CollectionViewSource posView)
                        {
                            ListSortDirection direction = ListSortDirection.Ascending;
                            if (posView.SortDescriptions.Count > 0)
                            {
                                if (posView.SortDescriptions[0].PropertyName == tag)
                                {
                                    if (posView.SortDescriptions[0].Direction == ListSortDirection.Ascending)
                                    {
                                        direction = ListSortDirection.Descending;
                                    }
                                }
                            }
                            // Clearing first keeps a single sort key, so the previous column's
                            // order does not act as a tie-breaker.
                            posView.SortDescriptions.Clear();
                            posView.SortDescriptions.Add(new SortDescription(tag, direction));
                            // View is null until the source has been bound; Refresh re-applies the
                            // new sort order.
                            if (posView.View != null)
                            {
                                posView.View.Refresh();
                            }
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
        /// Toggles the selected parent table's ID in the favourites list, creating the list on
        /// first use.
        /// </summary>
        private void Button_SetFavouriteTable_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (SpannerApp.SelectedParentTable != null)
                {
                    if (SpannerApp.favouriteTables == null)
                    {
                        SpannerApp.favouriteTables = new List<string>();
                    }
                    // A table ID is removed when present and added when absent, so the list holds
                    // each ID at most once through this path.
                    if (SpannerApp.favouriteTables.Contains(SpannerApp.SelectedParentTable.ID))
                    {
                        SpannerApp.favouriteTables.Remove(SpannerApp.SelectedParentTable.ID);
                    }
                    else
                    {
                        SpannerApp.favouriteTables.Add(SpannerApp.SelectedParentTable.ID);
                    }
                    // List<string> raises no change events, so "IsFavouriteTable" is raised by
                    // hand for bindings to re-read it.
                    SpannerApp.CallPropertyChanged("IsFavouriteTable");
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }

        private void CheckBox_ExcludeProductReport_Checking(object sender, RoutedEventArgs e)
        {
            try
            {
                // IsChecked is a nullable bool compared with the fitting's flag; the change is
                // recorded only when they differ.
                if (sender is CheckBox cb && cb.DataContext is FittingObj fitObj)
                {
                    if (cb.IsChecked != fitObj.ExcludeProductReport)
                    {
                        if (SpannerApp.SelectedDocument != null)
                        {
                            // The new state is carried as "Y" or "N" in doingReference; any value
                            // other than true gives "N".
                            SpannerApp.SelectedDocument.AddAndDo(new DoingObj(SpannerApp.SelectedDocument)
                            {
                                doingAction = "Change Exclude from Product Report",
                                targetObject = fitObj,
                                doingReference = cb.IsChecked == true ? "Y" : "N"
                            }
                            );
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
        /// Despite the Click name, it acts only when the sender is a TextBox bound to a
        /// PointOfSaleObj.
        /// </summary>
        private void GreenTick_ApplyTextChange_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is TextBox txtb)
                {
                    if (txtb.DataContext is PointOfSaleObj pos)
                    {
                        // A null Txt always counts as a change, even when the box is empty.
                        if (pos.Txt == null || txtb.Text != pos.Txt)
                        {
                            if (SpannerApp.SelectedDocument != null)
                            {
                                // The old text is stored as an empty string rather than null, so
                                // both reference objects of the change record are strings (old in
                                // referenceObject1, new in referenceObject2).
                                string textWas = pos.Txt == null ? string.Empty : pos.Txt;
                                SpannerApp.SelectedDocument.AddAndDo(new DoingObj(SpannerApp.SelectedDocument)
                                {
                                    doingAction = "Change Point_of_Sale Text",
                                    targetObject = pos,
                                    referenceObject1 = textWas,
                                    referenceObject2 = txtb.Text
                                }
                                );
                            }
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
        /// The button's Tag names the axis, and 0 is passed as the new maximum for that axis.
        /// </summary>
        private void Button_RemoveMax_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button button)
                {
                    if (button.DataContext is PositionObj position)
                    {
                        if (button.Tag is string axis)
                        {
                            position.ChangeMaxAddUndo(axis, 0);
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
        /// When the pointer leaves the 3D view with no mouse button held, it makes the hidden
        /// point-of-sale models visible again and re-adds chest side faces. Leaving during a drag,
        /// with either button pressed, changes nothing.
        /// </summary>
        private void Grid_3DContainer_MouseLeave(object sender, MouseEventArgs e)
        {
            try
            {
                if (SelectedPlanogramNotNull && 
                    (e.LeftButton != MouseButtonState.Pressed && e.RightButton != MouseButtonState.Pressed)
                    )
                {
                    // Every ui3D of each point of sale flagged DisAppear is set back to Visible.
                    // ToList is needed because ForEach is a List method.
                    SelectedPlanogram.PointsOfSale.Where(ps => ps.DisAppear)
                        .SelectMany(ps => ps.threeDModels)
                        .Where(mdl => mdl.ui3D != null)
                        .Select(mdl => mdl.ui3D)
                        .ToList()
                        .ForEach(ui => ui.Visibility = Visibility.Visible);
                    // Runs after the visibility reset so the view reflects the restored models.
                    PointOfSaleDisAppearViewRefresh();
                    // Chest fittings with multiple textures (despite only one facingType)
                    foreach (ThreeDModelObj chestModel in SelectedPlanogram.Fittings.Where(ft => ft.FittingType == "Chest")
                        .SelectMany(ps => ps.threeDModels).Where(mdl =>
                        mdl != null && mdl.ui3D != null && mdl.facingType >= 0 && mdl.ui3D.Model  is Model3DGroup)
                        .ToList() )
                    {
                        // The cast works on the basis that these models were gathered from the
                        // fittings' threeDModels.
                        FittingObj ft = (FittingObj)chestModel.objectOf;
                        // need to know if the facingType of the selected child model has a front and side ThreeDFaceObj
                        List<ThreeDFaceObj> attributes = ft.threeDFaces.FirstOrDefault(fcs => fcs.Any(fc => fc.facingType == chestModel.facingType));
                        if (attributes != null)
                        {
                            // The side-1 face is added only when absent, so repeated mouse leaves
                            // do not stack duplicate geometry in the group.
                            ThreeDFaceObj sideAttr = attributes.FirstOrDefault(fc => fc.side == 1);
                            if (sideAttr != null && !((Model3DGroup)chestModel.ui3D.Model).Children.Contains(sideAttr.faceGeometry))
                            {
                                ((Model3DGroup)chestModel.ui3D.Model).Children.Add(sideAttr.faceGeometry);
                            }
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
        /// Runs each time the Shapes submenu opens, so the Front 2D Shapes item follows the current
        /// contents of SpannerApp.shapes.
        /// </summary>
        private void MenuItem_Shapes_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            try
            {
                if (SpannerApp.SelectedDocument != null)
                {
                    // show the front 2D shapes menu item only when some shape has a single front side
                    // whose points all have a Z of 1
                    if (SpannerApp.shapes.Select(dic => dic.Value).Where(sh => sh.SidesCount == 1 && sh.sides[0].sideIndex == 1)
                        .Where(sh => sh.sides[0].proportions.Count > 0 && sh.sides[0].proportions.All(p3d => p3d.Z == 1d)).ToList().Count > 0
                        )
                    {
                        MenuItem_Front2DShapes.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        MenuItem_Front2DShapes.Visibility = Visibility.Collapsed;
                    }
                }
                else
                {
                    // With no document selected the item stays hidden whatever shapes exist.
                    MenuItem_Front2DShapes.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Lets the user edit the transparency points of one side texture of a point of sale, then
        /// writes the edited points back into the same list stored in glbTextures.
        /// </summary>
        private void JellyButton_EditPointOfSale_GLBTextures_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is JellyButton jb)
                {
                    if (jb.DataContext is PointOfSaleObj pos && pos.HasGlbTextures)
                    {
                        // which sides do we need to deal with?
                        List<Tuple<int, string>> sides = new List<Tuple<int, string>>();
                        // The list index is the side key: 1 Front, 2 Right, 3 Top, 4 Bottom, 5
                        // Left, 6 Back. Index 0 has an empty label.
                        List<string> sidePositions = new List<string>() { string.Empty, SpannerLanguage.Front, SpannerLanguage.Right, SpannerLanguage.Top, SpannerLanguage.Bottom, SpannerLanguage.Left, SpannerLanguage.Back };
                        // A side is offered only when its image is a key in glbTextures, so the
                        // lookups further down find an entry.
                        foreach (KeyValuePair<int, BitmapSource> kvp in pos.Images)
                        {
                            if (pos.glbTextures.ContainsKey(kvp.Value))
                            {
                                sides.Add(new Tuple<int, string>(kvp.Key, sidePositions[kvp.Key]));
                            }
                        }
                        // Then determine if an additional choice dialog is needed, asking the user which side texture they want to edit
                        int activeSide = 0;
                        // With exactly one side it is chosen without a dialog. Otherwise a choice
                        // dialog lists the side labels, and cancelling leaves activeSide at 0,
                        // which skips the edit.
                        if (sides.Count == 1)
                        {
                            activeSide = sides[0].Item1;
                        }
                        else
                        {
                            ComboChoice cc = new ComboChoice($"{SpannerLanguage.Select} {SpannerLanguage.Side} {SpannerLanguage.to} {SpannerLanguage.Edit}",
                                sides.Select(tpl => tpl.Item2).ToList());
                            if (cc.ShowDialog() == true)
                            {
                                // The combo index matches the order of sides, because the dialog
                                // list was built from sides in that order.
                                activeSide = sides[cc.ComboBox_Choice.SelectedIndex].Item1;
                            }
                        }
                        // then perform the edit and update the pos glbTexture
                        if (activeSide > 0)
                        {
                            BitmapSource bs = pos.Images[activeSide];
                            // tpls is the list object held in glbTextures, so the in-place Clear
                            // and Add below update the stored texture points with no dictionary
                            // write.
                            List<Tuple<double, double>> tpls = pos.glbTextures[bs];
                            TransparencyTextureEdit tte = new TransparencyTextureEdit(bs, tpls);
                            tte.Owner = this;
                            if (tte.ShowDialog() == true)
                            {
                                // The points are replaced only when the edit dialog returns true;
                                // cancelling keeps the old points.
                                tpls.Clear();
                                foreach (TransparencyTextureEdit.ObservablePoint ovp in tte.Points)
                                {
                                    tpls.Add(new Tuple<double, double>(ovp.X, ovp.Y));
                                }
                            }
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
        /// The only action is to set SpannerApp.FullImageLoad to Collapsed.
        /// </summary>
        private void Button_CancelImageLoad_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SpannerApp.FullImageLoad = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Public, so other code can re-apply sorting and filtering on the predicted-sales view. It
        /// does nothing when the resource is missing or not yet bound.
        /// </summary>
        public void RefreshPredictedSalesCollectionViewSource()
        {
            try
            {
                if (this.Resources["PredictedAndIncremental"] is CollectionViewSource cvs && 
                    cvs.View != null
                    )
                {
                    cvs.View.Refresh();
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Asks for a new width and applies it to the column named by the Tag of the TextBlock the
        /// context menu was opened on. The ContextMenuOpening handler below sets that placement
        /// target.
        /// </summary>
        private void MenuItem_PredictedSalesColumnWidth_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                InputStringDialog isd = new InputStringDialog($"{SpannerLanguage.Column} {SpannerLanguage.Width}",
                    $"{SpannerLanguage.Enter} {SpannerLanguage.New} {SpannerLanguage.Column} {SpannerLanguage.Width} {SpannerLanguage._in} pixels", false);
                if (isd.ShowDialog() == true)
                {
                    // Only values strictly between 0 and 1000 are accepted. For example "120" is
                    // applied, while "0", "1500" or text that does not parse are ignored.
                    if (double.TryParse(isd.InputtedText, out double val) && val > 0d && val < 1000d)
                    {
                        if (sender is MenuItem mnu)
                        {
                            if (mnu.Parent is ContextMenu ctxtMnu)
                            {
                                if (ctxtMnu.PlacementTarget is TextBlock tb)
                                {
                                    if (tb.Tag is string col)
                                    {
                                        switch (col)
                                        {
                                            case "BaseSales":
                                                SharedApp.BaseSalesWidth = val;
                                                break;
                                            // Outlet and channel distribution columns share one
                                            // width setting.
                                            case "OutletDistribution":
                                            case "ChannelDistribution":
                                                SharedApp.DistributionWidth = val;
                                                break;
                                            case "BalanceIndex":
                                                SharedApp.BalanceWidth = val;
                                                break;
                                            // The tag text is matched exactly; a TextBlock tagged
                                            // with any other string changes no width.
                                            case "IncrentalSales":
                                                SharedApp.ListingContributionWidth = val;
                                                break;
                                            case "PredictedSales":
                                                SharedApp.PredictedSalesWidth = val;
                                                break;
                                        }
                                    }
                                }
                            }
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
        /// Double-clicking a predicted-sales header sorts by the property in its Tag; single clicks
        /// are ignored.
        /// </summary>
        private void TextBlock_Predicted_Product_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.ClickCount > 1)
                {
                    if (sender is TextBlock tb)
                    {
                        if (tb.Tag is string propName)
                        {
                            if (this.Resources["PredictedAndIncremental"] is CollectionViewSource cvs)
                            {
                                // The first sort on a column is ascending for "Name" and
                                // descending for every other column. For example, the first
                                // double-click on a sales column gives descending, and a second
                                // gives ascending.
                                ListSortDirection direction = propName == "Name" ? ListSortDirection.Ascending : ListSortDirection.Descending;
                                if (cvs.SortDescriptions.Count == 0)
                                {
                                    cvs.SortDescriptions.Add(new SortDescription(propName, direction));
                                }
                                else
                                {
                                    // Only a repeat click on the column already sorted flips the
                                    // direction; switching columns starts from that column's
                                    // default.
                                    if (cvs.SortDescriptions[0].PropertyName == propName)
                                    {
                                        direction = cvs.SortDescriptions[0].Direction == ListSortDirection.Ascending ? ListSortDirection.Descending : ListSortDirection.Ascending;
                                    }
                                    // Every earlier key is removed, so only one sort key is active
                                    // at a time.
                                    while (cvs.SortDescriptions.Any())
                                    {
                                        cvs.SortDescriptions.RemoveAt(0);
                                    }
                                    cvs.SortDescriptions.Add(new SortDescription(propName, direction));
                                }
                            }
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
        /// Records the TextBlock as the menu's PlacementTarget so the column width handler can read
        /// its Tag through the menu.
        /// </summary>
        private void TextBlock_Predicted_Product_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            try
            {
                if (sender is TextBlock tb && tb.ContextMenu != null)
                {
                    tb.ContextMenu.PlacementTarget = tb;
                }
            }
            catch (Exception ex) 
            { 
                SpannerApp.ProcessError(ex); 
            }
        }

        /// <summary>
        /// Builds the text lines that describe a product's substitution measures on the document's
        /// selected planogram. It returns an empty list when there is no document, no selected
        /// planogram, or no measures for the product.
        /// </summary>
        private static List<string> SubstitutionMeasureLines(ProductObj product)
        {
            List<string> lines = new List<string>();
            DocumentObj doc = product.Doc;
            if (doc == null || doc.SelectedPlanogram == null)
            {
                return lines;
            }
            // SubstitutionMeasures.For may return null; the null-conditional call then leaves m
            // null and the early return applies.
            SubstitutionMeasuresResult result = SubstitutionMeasures.For(doc.SelectedPlanogram);
            ProductSubstitutionMeasures m = result?.For(product);
            if (m == null)
            {
                return lines;
            }

            string scope = RangeScopeDisplay(doc.SubstitutionRangeScope);
            // A blank first line separates these lines from any text placed before them.
            lines.Add(string.Empty);
            // The heading names the substitute set picked by result.Signature.SubstituteIndex,
            // together with the range scope label.
            lines.Add($"{SpannerLanguage.Substitution} ({doc.Substitutes[result.Signature.SubstituteIndex]}, {SpannerLanguage.Scope} : {scope})");
            // Without data, only the contribution index is listed, plus the in-scope count of
            // products this one substitutes for when that count is positive.
            if (!m.HasData)
            {
                lines.Add($"{SpannerLanguage.No} {SpannerLanguage.Substitution} {SpannerLanguage.Data} : {SpannerLanguage.Contribution} {SpannerLanguage.Index} = {m.Index:N2}");
                if (m.SubstituteOf > 0)
                {
                    lines.Add($"{SpannerLanguage.Substitute} {SpannerLanguage.of} {SpannerLanguage.Products} {SpannerLanguage.On} {scope} = {m.SubstituteOfInRange} / {m.SubstituteOf}");
                }
                return lines;
            }

            // Counts are shown as in-scope over total, for example "3 / 5". The unmatched count is
            // appended only when it is above zero.
            lines.Add($"{SpannerLanguage.Substitutes} {SpannerLanguage.On} {scope} = {m.SubstitutesInRange} / {m.Substitutes}" +
                (m.UnmatchedSubstitutes > 0 ? $"  ({SpannerLanguage.Unmatched} {m.UnmatchedSubstitutes})" : string.Empty));
            lines.Add($"{SpannerLanguage.Substitute} {SpannerLanguage.of} {SpannerLanguage.Products} {SpannerLanguage.On} {scope} = {m.SubstituteOfInRange} / {m.SubstituteOf}");
            // The P1 format shows a fraction as a percentage, for example 0.375 as 37.5% (the
            // exact layout depends on culture).
            lines.Add($"{SpannerLanguage.Removal} {SpannerLanguage.Cover} = {m.Cover:P1}");
            // Products in range show contribution and removal impact; products out of range show
            // the impact if added instead.
            if (m.InRange)
            {
                lines.Add($"{SpannerLanguage.Contribution} {SpannerLanguage.Index} = {m.ContributionIndex:N2}  ({m.IncrementalDemand:N0} {SpannerLanguage.Demand})");
                lines.Add($"{SpannerLanguage.Removal} {SpannerLanguage.Impact} = {m.ImpactIndex:N2}");
            }
            else
            {
                lines.Add($"{SpannerLanguage.Impact} {SpannerLanguage._if} {SpannerLanguage.Added} = {m.ImpactIndex:N2}  ({m.IncrementalDemand:N0} {SpannerLanguage.Demand})");
            }
            if (m.UnknownShare > 0d)
            {
                lines.Add($"{SpannerLanguage.Unmatched} {SpannerLanguage.Substitutes} = {m.UnknownShare:P1}");
            }
            if (m.StandInDemand > 0d)
            {
                lines.Add($"{SpannerLanguage.Demand} {SpannerLanguage.from} {SpannerLanguage.Products} {SpannerLanguage.Not} {SpannerLanguage.On} {scope} = {m.StandInDemand:N0}");
            }
            // Redundancy is shown only for in-range products with a finite value, so NaN or
            // infinity is never printed.
            if (m.InRange && double.IsFinite(m.Redundancy))
            {
                lines.Add($"{SpannerLanguage.Redundancy} = {m.Redundancy:P1}");
            }
            // The detected group is shown only when the product is in one.
            if (m.Circle != null)
            {
                // The membership percentage is appended only when it is finite.
                lines.Add(m.Circle.Name + (double.IsFinite(m.CircleMembership) ? $" ({m.CircleMembership:P0})" : string.Empty));
                lines.Add("   " + GroupMeasureText(doc, m.Circle));
            }
            // The group comes from result.GroupOf and is listed apart from the circle, so a
            // product can show both, each followed by an indented measure line.
            SubstitutionGroupMeasures group = result.GroupOf(product);
            if (group != null)
            {
                lines.Add(doc.SubstitutionGroupHeading + " : " + group.Name);
                lines.Add("   " + GroupMeasureText(doc, group));
            }
            return lines;
        }
    }
}
