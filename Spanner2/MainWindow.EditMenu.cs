/*
 * Rebuilds the Edit menu each time its submenu opens, so every caption and visible item matches
 * the current document, planogram selection, clipboard and focus. The handler reads shared state
 * from SpannerApp and from window members such as SelectedObject and SelectedPlanogram, and
 * changes only menu items. The demand-model branch rebuilds its child items from the saved
 * settings and the document's substitutes. Other items are not rebuilt; they are shown, hidden or
 * retitled. Any exception is passed to SpannerApp.ProcessError instead of escaping the open event.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Spanner2.Properties;

namespace Spanner2
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Nothing is cached between opens: each step recomputes from live state. Items that are
        /// skipped by a branch keep whatever caption or visibility the previous open left them.
        /// </summary>
        private void MenuItem_EditSubmenuOpened(object sender, RoutedEventArgs e)
        {
            try
            {
                // Clears the window's dragable flag first, so the flag is already false even if a
                // later step throws.
                dragable = false;
                // Undos and Redos are plain lists: the Undo and Redo menus read them again as the menu opens.
                if (SpannerApp.SelectedDocument != null) { System.Windows.Data.CollectionViewSource.GetDefaultView(SpannerApp.SelectedDocument.Undos).Refresh(); System.Windows.Data.CollectionViewSource.GetDefaultView(SpannerApp.SelectedDocument.Redos).Refresh(); }
                // With no objects selected neither branch runs, so the delete caption keeps the
                // text from the previous open.
                if (SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.SelectedPlanogram != null)
                {
                    if (SpannerApp.SelectedDocument.SelectedPlanogram.SelectedObjects.Count == 1)
                    {
                        TextBlock_MenuDeleteSelectedObjects.Text = SpannerApp.DescribeObject(SpannerApp.SelectedDocument.SelectedPlanogram.SelectedObjects[0]);
                    }
                    else if (SpannerApp.SelectedDocument.SelectedPlanogram.SelectedObjects.Count > 1)
                    {
                        // The label comes from the first selected object's type only. For example,
                        // three selected objects whose first is a bay read "3 Bays", even if the
                        // other two are fittings. Unmatched types fall to the generic "Items"
                        // label.
                        switch (SpannerApp.SelectedDocument.SelectedPlanogram.SelectedObjects[0].typeIndex)
                        {
                            case PhysicalObj.TypeIndexBay:
                                TextBlock_MenuDeleteSelectedObjects.Text = SpannerApp.SelectedDocument.SelectedPlanogram.SelectedObjects.Count.ToString() + " " + SpannerApp.LanguageSubstitution("Bays");
                                break;
                            case PhysicalObj.TypeIndexFitting:
                                TextBlock_MenuDeleteSelectedObjects.Text = SpannerApp.SelectedDocument.SelectedPlanogram.SelectedObjects.Count.ToString() + " " + SpannerApp.LanguageSubstitution("Fittings");
                                break;
                            case PhysicalObj.TypeIndexPosition:
                                TextBlock_MenuDeleteSelectedObjects.Text = SpannerApp.SelectedDocument.SelectedPlanogram.SelectedObjects.Count.ToString() + " " + SpannerApp.LanguageSubstitution("Positions");
                                break;
                            case 4:
                                TextBlock_MenuDeleteSelectedObjects.Text = SpannerApp.SelectedDocument.SelectedPlanogram.SelectedObjects.Count.ToString() + " " + SpannerApp.LanguageSubstitution("Points of Sale");
                                break;
                            default:
                                TextBlock_MenuDeleteSelectedObjects.Text = SpannerApp.SelectedDocument.SelectedPlanogram.SelectedObjects.Count.ToString() + " " + SpannerApp.LanguageSubstitution("Items");
                                break;
                        }
                    }
                }

                // Cleared on every open so that the items added below do not pile up across
                // repeated opens.
                MenuItem_EditDemandModel.Items.Clear();
                // This flag chooses between the demand-model items built inline here and the
                // coverage-model menu built by BuildCoverageModelMenu.
                if (CoverageDemandModel.EarlierScreens)
                {
                    // && binds tighter than ||. The submenu is hidden when there is no document,
                    // or when the document has no demand model and no models are saved. A document
                    // that has a model but no saved models still shows the submenu.
                    if (SpannerApp.SelectedDocument == null || SpannerApp.SelectedDocument.DemandModel == null && Settings.Default.DemandModels.Count == 0)
                    {
                        MenuItem_EditDemandModel.Visibility = System.Windows.Visibility.Collapsed;
                    }
                    else
                    {
                        MenuItem_EditDemandModel.Visibility = System.Windows.Visibility.Visible;
                        if (SpannerApp.SelectedDocument.DemandModel != null)
                        {
                            // Each item is identified by its Tag string. Where several items share
                            // a Tag, CommandParameter carries the index that tells them apart.
                            MenuItem mIRemove = new MenuItem();
                            mIRemove.Header = $"{SpannerLanguage.Remove} {SpannerLanguage.Demand} {SpannerLanguage.Model}";
                            mIRemove.Foreground = Brushes.Black;
                            mIRemove.Tag = "Remove Demand Model";

                            MenuItem_EditDemandModel.Items.Add(mIRemove);
                        }

                        // A single saved model gets a direct item with index 0. Several saved
                        // models go under a parent "Use" item, with one child per saved entry.
                        if (Settings.Default.DemandModels.Count == 1)
                        {
                            // Saved entries are pipe-separated with the name in the first field,
                            // and a literal pipe inside a name is stored as "<pipe>". For example,
                            // "A<pipe>B|rest" splits to "A<pipe>B", which then becomes "A|B".
                            string demandModelName = Settings.Default.DemandModels[0].Split("|")[0].Replace("<pipe>", "|");
                            MenuItem mIThis = new MenuItem();
                            mIThis.Header = $"{SpannerLanguage.Use} {SpannerLanguage.Demand} {SpannerLanguage.Model}: {demandModelName}";
                            mIThis.Foreground = Brushes.Black;
                            mIThis.Tag = "Apply Demand Model";
                            mIThis.CommandParameter = 0;

                            MenuItem_EditDemandModel.Items.Add(mIThis);
                        }
                        else if (Settings.Default.DemandModels.Count > 1)
                        {
                            // The parent has no Tag and serves only as a container for the
                            // per-model children.
                            MenuItem mIUse = new MenuItem();
                            mIUse.Header = $"{SpannerLanguage.Use} {SpannerLanguage.Demand} {SpannerLanguage.Model}";
                            mIUse.Foreground = Brushes.Black;

                            MenuItem_EditDemandModel.Items.Add(mIUse);
                            for (int i = 0; i < Settings.Default.DemandModels.Count; i++)
                            {
                                string demandModelName = Settings.Default.DemandModels[i].Split("|")[0].Replace("<pipe>", "|");
                                MenuItem mIThis = new MenuItem();
                                mIThis.Header = $"{SpannerLanguage.Use} {SpannerLanguage.Demand} {SpannerLanguage.Model}: {demandModelName}";
                                mIThis.Foreground = Brushes.Black;
                                mIThis.Tag = "Apply Demand Model";
                                // CommandParameter is the index into
                                // Settings.Default.DemandModels, so the children follow the order
                                // of the saved list.
                                mIThis.CommandParameter = i;

                                mIUse.Items.Add(mIThis);
                            }
                        }

                        // Manual editing is offered only when the document already has a demand
                        // model.
                        if (SpannerApp.SelectedDocument.DemandModel != null)
                        {
                            MenuItem mIEdit = new MenuItem();
                            mIEdit.Header = SpannerLanguage.Manual + " " + SpannerLanguage.Edit;
                            mIEdit.Foreground = Brushes.Black;
                            mIEdit.Tag = "Edit Demand Model without Substitutes";
                            MenuItem_EditDemandModel.Items.Add(mIEdit);
                        }

                        // The substitute items do not check DemandModel. They appear whenever the
                        // submenu is visible and the document has substitutes, even if it has no
                        // model yet.
                        if (SpannerApp.SelectedDocument.Substitutes.Count == 1)
                        {
                            MenuItem mIEditWithSubs = new MenuItem();
                            mIEditWithSubs.Header = $"{SpannerLanguage.Edit} {SpannerLanguage.@with} {SpannerApp.SelectedDocument.Substitutes[0]} {SpannerLanguage.Substitutes}";
                            mIEditWithSubs.Foreground = Brushes.Black;
                            mIEditWithSubs.Tag = "Edit Demand Model with Substitutes";
                            mIEditWithSubs.CommandParameter = 0;
                            MenuItem_EditDemandModel.Items.Add(mIEditWithSubs);
                        }
                        else if (SpannerApp.SelectedDocument.Substitutes.Count > 1)
                        {
                            // With several substitutes, the top-level "Edit with" item is an
                            // untagged container, and each child carries its index in Substitutes.
                            MenuItem mIEditWithSubs = new MenuItem();
                            mIEditWithSubs.Header = SpannerLanguage.Edit + " " + SpannerLanguage.@with;
                            mIEditWithSubs.Foreground = Brushes.Black;
                            MenuItem_EditDemandModel.Items.Add(mIEditWithSubs);
                            for (int i = 0; i < SpannerApp.SelectedDocument.Substitutes.Count; i++)
                            {
                                MenuItem mIEditWithSubSpecific = new MenuItem();
                                mIEditWithSubSpecific.Header = $"{SpannerLanguage.Edit} {SpannerLanguage.@with} {SpannerApp.SelectedDocument.Substitutes[i]} {SpannerLanguage.Substitutes}";
                                mIEditWithSubSpecific.Foreground = Brushes.Black;
                                mIEditWithSubSpecific.Tag = "Edit Demand Model with Substitutes";
                                mIEditWithSubSpecific.CommandParameter = i;
                                mIEditWithSubs.Items.Add(mIEditWithSubSpecific);
                            }
                        }
                    }
                }
                else
                {
                    BuildCoverageModelMenu();
                }

                if (SpannerApp.SelectedDocument != null)
                {
                    // The tagged items are searched only among the direct MenuItem children of the
                    // submenu that raised the event. If the sender is not a MenuItem, these three
                    // updates are skipped.
                    if (sender is MenuItem mISubMenu)
                    {
                        MenuItem mI1 = mISubMenu.Items.OfType<MenuItem>().FirstOrDefault(itm => itm.Tag != null && itm.Tag is string && (string)itm.Tag == "RemoveUnUsedProducts");
                        if (mI1 != null)
                        {
                            // Removing unused products is offered only when at least one product
                            // has no positions.
                            if (SpannerApp.SelectedDocument.Products.Any(pr => pr.Positions.Count == 0))
                            {
                                mI1.Visibility = System.Windows.Visibility.Visible;
                            }
                            else
                            {
                                mI1.Visibility = System.Windows.Visibility.Collapsed;
                            }
                        }
                        MenuItem mI2 = mISubMenu.Items.OfType<MenuItem>().FirstOrDefault(mI => mI.Tag != null && mI.Tag is string && (string)mI.Tag == "Enclose Shelves with Point of Sale");
                        if (mI2 != null)
                        {
                            // OfType filters out non-fitting selections before All runs. A
                            // selection of shelves plus a bay therefore still shows this item, as
                            // long as SelectedObject itself is a fitting.
                            if (SelectedPlanogramNotNull && SelectedObject != null && SelectedObject.typeIndex == PhysicalObj.TypeIndexFitting && SelectedPlanogram.SelectedObjects.OfType<FittingObj>().All(ft => ft.FittingType == "Shelf"))
                            {
                                mI2.Visibility = System.Windows.Visibility.Visible;
                            }
                            else
                            {
                                mI2.Visibility = System.Windows.Visibility.Collapsed;
                            }
                        }
                        // Calculate appears if any measure has parsed or any calculated measure
                        // exists.
                        MenuItem_Calculate.Visibility = SpannerApp.SelectedDocument.Measures.Any(msr => msr.Parsed) || SpannerApp.SelectedDocument.CalculatedMeasures.Count > 0 ?
                            System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                    }
                }

                // Merging needs at least two products.
                MenuItem_MergeProducts.Visibility = SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.Products.Count > 1 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                MenuItem_SelectDisAppear.Visibility = SelectedPlanogramNotNull && SelectedPlanogram.PointsOfSale.Any(ps => ps.DisAppear) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

                // Repeat needs a selected object that is not a position, at least one other object
                // of the same type in the planogram, and at least one undo entry. The header is
                // built from entry 0 of Undos.
                if (SelectedObject != null && SelectedObject.typeIndex != PhysicalObj.TypeIndexPosition && SelectedPlanogramNotNull && SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.Undos.Count > 0 &&
                    SelectedPlanogram.PlanogramPhysicalObjects().Where(obj => obj.typeIndex == SelectedObject.typeIndex && obj != SelectedObject).Count() > 0)
                {
                    PhysicalObj physicalTarget = SpannerApp.SelectedDocument.Undos[0].targetObject as PhysicalObj;
                    // The repeated action must target the same type as the selection. Clone, Move
                    // and Add actions are excluded, except for exactly "Add Image". For example,
                    // with a fitting selected, an undo entry of "Add Image" on a fitting shows
                    // Repeat, while "Add Fitting" hides it.
                    if (physicalTarget != null && physicalTarget.typeIndex == SelectedObject.typeIndex && !SpannerApp.SelectedDocument.Undos[0].doingAction.StartsWith("Clone") &&
                        !SpannerApp.SelectedDocument.Undos[0].doingAction.StartsWith("Move") &&
                        (!SpannerApp.SelectedDocument.Undos[0].doingAction.StartsWith("Add") || SpannerApp.SelectedDocument.Undos[0].doingAction == "Add Image"))
                    {
                        MenuItem_Repeat.Header = SpannerLanguage.Repeat + " [" + SpannerApp.SelectedDocument.Undos[0].DoingDescription + "] " + SpannerLanguage.to + " " + SpannerLanguage.Any + " " + SpannerLanguage.Other + " " + SelectedObject.SimpleTypeDescription;
                        MenuItem_Repeat.Visibility = System.Windows.Visibility.Visible;
                    }
                    else
                    {
                        MenuItem_Repeat.Visibility = Visibility.Collapsed;
                    }
                }
                else
                {
                    MenuItem_Repeat.Visibility = Visibility.Collapsed;
                }

                // Copy depends on which area DocumentFocus reports. Any unlisted focus string hits
                // the empty default, so Copy keeps its visibility and caption from the previous
                // open.
                string docFO = DocumentFocus();
                switch (docFO)
                {
                    case "None":
                        MenuItem_Copy.Visibility = Visibility.Collapsed;
                        break;
                    case "Product List":
                        // In the product list, the caption describes every product flagged
                        // SelectedInList.
                        if (SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.Products.Any(pr => pr.SelectedInList))
                        {
                            MenuItem_Copy.Visibility = Visibility.Visible;
                            TextBlock_CopyDesc.Text = SpannerLanguage.Copy + " " + SpannerApp.DescribeObjects(SpannerApp.SelectedDocument.Products.Where(pr => pr.SelectedInList));
                        }
                        else
                        {
                            MenuItem_Copy.Visibility = Visibility.Collapsed;
                        }
                        break;
                    case "Planogram List":
                        if (SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.SelectedPlanogram != null)
                        {
                            MenuItem_Copy.Visibility = Visibility.Visible;
                            TextBlock_CopyDesc.Text = SpannerLanguage.Copy + " " + SpannerApp.DescribeObject(SpannerApp.SelectedDocument.SelectedPlanogram);
                        }
                        else
                        {
                            MenuItem_Copy.Visibility = Visibility.Collapsed;
                        }
                        break;
                    case "Selected Planogram":
                        if (SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.SelectedPlanogram != null && SpannerApp.SelectedDocument.SelectedPlanogram.SelectedObjects.Count > 0)
                        {
                            MenuItem_Copy.Visibility = Visibility.Visible;
                            TextBlock_CopyDesc.Text = SpannerLanguage.Copy + " " + SpannerApp.DescribeObjects(SpannerApp.SelectedDocument.SelectedPlanogram.SelectedObjects);
                        }
                        else
                        {
                            MenuItem_Copy.Visibility = Visibility.Collapsed;
                        }
                        break;
                    case "Report":
                        // Copy is offered only when the focused table is either the selected
                        // parent table or the selected sub table. Any other focused table hides
                        // it.
                        if (SpannerApp.SelectedParentTable != null && SpannerApp.focusTable != null)
                        {
                            MenuItem_Copy.Visibility = Visibility.Visible;
                            if (SpannerApp.focusTable == SpannerApp.SelectedParentTable)
                            {
                                TextBlock_CopyDesc.Text = SpannerLanguage.Copy + " " + SpannerApp.SelectedParentTable.Name;
                            }
                            else if (SpannerApp.SelectedSubTable != null && SpannerApp.focusTable == SpannerApp.SelectedSubTable)
                            {
                                TextBlock_CopyDesc.Text = SpannerLanguage.Copy + " " + SpannerApp.SelectedSubTable.Name;
                            }
                            else
                            {
                                MenuItem_Copy.Visibility = Visibility.Collapsed;
                            }
                        }
                        else
                        {
                            MenuItem_Copy.Visibility = Visibility.Collapsed;
                        }
                        break;
                    default:
                        break;
                }

                // A single clipboard entry is described on its own and several are described
                // together. A null or empty clipboard hides Paste.
                if (SpannerApp.SpannerClipboard != null && SpannerApp.SpannerClipboard.Count > 0)
                {
                    MenuItem_Paste.Visibility = Visibility.Visible;
                    if (SpannerApp.SpannerClipboard.Count == 1)
                    {
                        TextBlock_PasteDesc.Text = SpannerLanguage.Paste + " " + SpannerApp.DescribeObject(SpannerApp.SpannerClipboard.First());
                    }
                    else
                    {
                        TextBlock_PasteDesc.Text = SpannerLanguage.Paste + " " + SpannerApp.DescribeObjects(SpannerApp.SpannerClipboard);
                    }
                }
                else
                {
                    MenuItem_Paste.Visibility = Visibility.Collapsed;
                }

                // Moving all fittings needs the planogram to have both bays and fittings.
                if (SelectedPlanogramNotNull && SelectedPlanogram.Bays.Count > 0 && SelectedPlanogram.Fittings.Count > 0)
                {
                    MenuItem_MoveAllFittings.Visibility = Visibility.Visible;
                }
                else
                {
                    MenuItem_MoveAllFittings.Visibility = Visibility.Collapsed;
                }

                // The PositionObj casts run only after the typeIndex check, because &&
                // short-circuits. Distribute appears when the selected position sits on a "Table"
                // fitting and at least two selected positions share that same fitting.
                if (SelectedObject != null && SelectedObject.typeIndex == PhysicalObj.TypeIndexPosition && ((PositionObj)SelectedObject).Fitting.FittingType == "Table" &&
                    SelectedPlanogram != null && SelectedPlanogram.SelectedObjects.Where(obj => obj.typeIndex == PhysicalObj.TypeIndexPosition && ((PositionObj)obj).Fitting == ((PositionObj)SelectedObject).Fitting).Count() > 1)
                {
                    MenuItem_DistributePositions.Visibility = Visibility.Visible;
                }
                else
                {
                    MenuItem_DistributePositions.Visibility = Visibility.Collapsed;
                }

                // Manage Images follows AnyImages() on every open.
                MenuItem_ManageImages.Visibility = AnyImages() ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                // An exception ends the update part-way. Items not yet reached keep their state
                // from the previous open.
                SpannerApp.ProcessError(ex);
            }
        }
    }
}
