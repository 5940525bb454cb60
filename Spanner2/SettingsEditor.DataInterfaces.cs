/*
 * Handles the editor's clicks and focus changes for product library interfaces and sales data
 * interfaces. It adds them with default values, moves them up or down and deletes them, and it
 * edits each sales interface's sheet names, ignored sheet names and saved matches. Most handlers
 * start at the control that raised the event and climb the visual tree through a fixed chain of
 * StackPanel, ContentPresenter, ItemsPresenter, Border and ItemsControl to reach the
 * SalesDataInterfaceObj held in a panel's DataContext. They therefore depend on the XAML templates
 * keeping that nesting, and if any step does not match, the handler does nothing. The Tag string
 * of a button or text box picks the action or the field. After changing an interface's lists, most
 * handlers call CallPropertyChanged or refresh the ItemsControl so that bound views show the
 * change.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Runtime.CompilerServices;
using Microsoft.Win32;

namespace Spanner2 {
    /// <summary>
    /// Interaction logic for SettingsEditor.xaml
    /// </summary>
    public partial class SettingsEditor : Window, INotifyPropertyChanged {
        /// <summary>
        /// We create ObservableCollections for our ProductLibraryInterfaceObj and SalesDataInterfaceObj objects.
        /// </summary>
        public ObservableCollection<ProductLibraryInterfaceObj> ProductLibraryInterfaces { get; set; }
        /// <summary>
        /// New entries are appended at the end by the add handlers, and the move handlers reorder
        /// or remove entries in place.
        /// </summary>
        public ObservableCollection<SalesDataInterfaceObj> SalesDataInterfaces { get; set; }

        #region Sheet name events
        /// <summary>
        /// Deletes or adds an entry in a sales interface's sheet-name list, and which branch runs
        /// depends on where the button sits. A Delete button lies inside a row template, two visual
        /// levels below the interface's StackPanel. An Add button sits in a StackPanel directly
        /// inside the interface's panel. Only one list is ever edited: SheetNames when it has
        /// entries, otherwise IgnoreSheetNames, so the two lists act as alternatives.
        /// </summary>
        private void Button_MoveDataSheets_Click(object sender, RoutedEventArgs e) {
            if (sender is Button) {
                Button btn = (Button)sender;
                // Tag names the action ("Delete" or "Add"), and the button's logical parent must
                // be a StackPanel for the visual climb to begin.
                if (btn.Tag != null && btn.Tag is string && btn.Parent is StackPanel) {
                    DependencyObject parent21 = VisualTreeHelper.GetParent(btn.Parent as StackPanel);
                    if (parent21 != null && (parent21 as ContentPresenter) is ContentPresenter) {
                        DependencyObject parent211 = VisualTreeHelper.GetParent(parent21 as ContentPresenter);
                        if (parent211 != null && (parent211 as StackPanel) is StackPanel) {
                            StackPanel sp = parent211 as StackPanel;
                            if (sp.DataContext is SalesDataInterfaceObj) {
                                SalesDataInterfaceObj cs = sp.DataContext as SalesDataInterfaceObj;
                                if ((string)btn.Tag == "Delete") {
                                    // SheetNames wins whenever it is non-empty, and
                                    // IgnoreSheetNames is touched only when SheetNames is empty.
                                    // The button's DataContext is its row's name string and
                                    // removal goes by value, so with duplicate names the entry the
                                    // collection matches is removed, not necessarily the clicked
                                    // row.
                                    if (cs.SheetNames.Count > 0) {
                                        if (btn.DataContext is string && cs.SheetNames.Contains((string)btn.DataContext)) {
                                            cs.SheetNames.Remove((string)btn.DataContext);
                                        }
                                    } else if (cs.IgnoreSheetNames.Count > 0) {
                                        if (btn.DataContext is string && cs.IgnoreSheetNames.Contains((string)btn.DataContext)) {
                                            cs.IgnoreSheetNames.Remove((string)btn.DataContext);
                                        }
                                    }
                                    // Both names are raised because the branch above may have
                                    // edited either list.
                                    cs.CallPropertyChanged("SheetNames");
                                    cs.CallPropertyChanged("IgnoreSheetNames");
                                    // Climbs from the interface's panel through its ItemsPresenter
                                    // and that presenter's Border parent to the ItemsControl
                                    // listing the names, so its rows can be refreshed.
                                    DependencyObject parent212 = VisualTreeHelper.GetParent(sp);
                                    if (parent212 != null && (parent212 as ItemsPresenter) is ItemsPresenter && (parent212 as ItemsPresenter).Parent is Border) {
                                        DependencyObject parent2121 = VisualTreeHelper.GetParent((parent212 as ItemsPresenter).Parent);
                                        if (parent2121 != null && (parent2121 as ItemsControl) is ItemsControl) {
                                            ItemsControl missing = parent2121 as ItemsControl;
                                            missing.Items.Refresh();
                                            // When both lists are empty after the delete, the
                                            // Popup that directly holds the list's StackPanel is
                                            // closed.
                                            if (cs.SheetNames.Count == 0 && cs.IgnoreSheetNames.Count == 0 && missing.Parent is StackPanel && (missing.Parent as StackPanel).Parent is Popup) {
                                                ((Popup)(missing.Parent as StackPanel).Parent).IsOpen = false;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    } else if (parent21 is StackPanel) {
                        // Add path: here the button's StackPanel sits directly inside the
                        // interface's StackPanel.
                        if ((parent21 as StackPanel).DataContext is SalesDataInterfaceObj) {
                            SalesDataInterfaceObj sdi = (parent21 as StackPanel).DataContext as SalesDataInterfaceObj;
                            if ((string)btn.Tag == "Add") {
                                // Appends a localized placeholder name to whichever list is in
                                // use. If both lists are empty, nothing is added, so a first entry
                                // cannot be created from this button.
                                if (sdi.SheetNames.Count > 0) {
                                    sdi.SheetNames.Add(SpannerLanguage.Sheet + " " + SpannerLanguage.Name);
                                    sdi.CallPropertyChanged("SheetNames");
                                } else if (sdi.IgnoreSheetNames.Count > 0) {
                                    sdi.IgnoreSheetNames.Add(SpannerLanguage.Ignore + " " + SpannerLanguage.Sheet + " " + SpannerLanguage.Name);
                                    sdi.CallPropertyChanged("IgnoreSheetNames");
                                }
                            }
                            // The first ItemsControl in the panel is refreshed on every pass
                            // through this branch, whether or not the tag was Add.
                            if ((parent21 as StackPanel).Children.OfType<ItemsControl>().Count() > 0) {
                                (parent21 as StackPanel).Children.OfType<ItemsControl>().First().Items.Refresh();
                            }
                        }
                    }
                }
            }
        }
        #endregion

        #region Sales data matches
        /// <summary>
        /// Opens the popup tagged "SavedMatches" that is a sibling of the clicked button in the
        /// same StackPanel. Without such a popup the click does nothing, and if several popups
        /// share the tag only the first is opened.
        /// </summary>
        private void Button_OpenDataMatchesPopup_Click(object sender, RoutedEventArgs e) {
            if (sender is Button) {
                Button btn = sender as Button;
                if (btn.Parent is StackPanel) {
                    StackPanel sp = btn.Parent as StackPanel;
                    if (sp.Children.OfType<Popup>().Where(fn => fn.Tag != null && fn.Tag is string && (string)fn.Tag == "SavedMatches").Count() > 0) {
                        sp.Children.OfType<Popup>().Where(fn => fn.Tag != null && fn.Tag is string && (string)fn.Tag == "SavedMatches").First().IsOpen = true;
                    }
                }
            }
        }

        /// <summary>
        /// Same sibling lookup as the saved-matches handler, for the popup tagged
        /// "ClassificationColumns".
        /// </summary>
        private void Button_OpenClassificationColumnsPopup_Click(object sender, RoutedEventArgs e) {
            if (sender is Button) {
                Button btn = sender as Button;
                if (btn.Parent is StackPanel) {
                    StackPanel sp = btn.Parent as StackPanel;
                    if (sp.Children.OfType<Popup>().Where(fn => fn.Tag != null && fn.Tag is string && (string)fn.Tag == "ClassificationColumns").Count() > 0) {
                        sp.Children.OfType<Popup>().Where(fn => fn.Tag != null && fn.Tag is string && (string)fn.Tag == "ClassificationColumns").First().IsOpen = true;
                    }
                }
            }
        }

        /// <summary>
        /// Same sibling lookup again, for the popup tagged "CustomCommands".
        /// </summary>
        private void Button_OpenCustomCommandsPopup_Click(object sender, RoutedEventArgs e) {
            if (sender is Button) {
                Button btn = sender as Button;
                if (btn.Parent is StackPanel) {
                    StackPanel sp = btn.Parent as StackPanel;
                    if (sp.Children.OfType<Popup>().Where(fn => fn.Tag != null && fn.Tag is string && (string)fn.Tag == "CustomCommands").Count() > 0) {
                        sp.Children.OfType<Popup>().Where(fn => fn.Tag != null && fn.Tag is string && (string)fn.Tag == "CustomCommands").First().IsOpen = true;
                    }
                }
            }
        }

        /// <summary>
        /// Adds or removes one saved match of a sales interface. A button tagged "Add" whose
        /// DataContext is the interface itself appends a default Measures match. Any other tagged
        /// button bound to a StringStringStringObj row removes that row, whatever its Tag says.
        /// </summary>
        private void Button_MoveDataInterfaceMatch_Click(object sender, RoutedEventArgs e) {
            if (sender is Button) {
                Button btn = sender as Button;
                if (btn.Tag != null && btn.Tag is string) {
                    if ((string)btn.Tag == "Add" && btn.DataContext is SalesDataInterfaceObj) {
                        SalesDataInterfaceObj salesDataInterface = (SalesDataInterfaceObj)btn.DataContext;
                        // Each tuple is (dimension, external name, list of Spanner names), and
                        // Measures is one of the three dimension words that the Dimensions text
                        // box accepts.
                        salesDataInterface.savedMatches.Add(("Measures", SpannerLanguage.Value + " " + SpannerLanguage.Sales, new List<string> { "VALUE" }));
                        salesDataInterface.CallPropertyChanged("SavedMatches");
                    } else if (btn.DataContext is StringStringStringObj && btn.Parent is StackPanel) {
                        StackPanel sp = btn.Parent as StackPanel;
                        StringStringStringObj ss = btn.DataContext as StringStringStringObj;
                        // Climbs from the row's StackPanel through a ContentPresenter to the
                        // interface's StackPanel to get the SalesDataInterfaceObj.
                        DependencyObject parent2 = VisualTreeHelper.GetParent(sp);
                        if (parent2 != null && (parent2 as ContentPresenter) is ContentPresenter) {
                            DependencyObject parent21 = VisualTreeHelper.GetParent(parent2 as ContentPresenter);
                            if (parent21 != null && (parent21 as StackPanel) is StackPanel) {
                                StackPanel sp1 = parent21 as StackPanel;
                                if (sp1.DataContext is SalesDataInterfaceObj) {
                                    SalesDataInterfaceObj sdi = (SalesDataInterfaceObj)sp1.DataContext;
                                    // Walks the same path again to the interface's panel, then on
                                    // through ItemsPresenter and Border to the ItemsControl that
                                    // shows the matches.
                                    DependencyObject parent212 = VisualTreeHelper.GetParent(sp);
                                    if (parent212 != null && (parent212 as ContentPresenter) is ContentPresenter) {
                                        DependencyObject parent2121 = VisualTreeHelper.GetParent(parent212 as ContentPresenter);
                                        if (parent2121 != null && (parent2121 as StackPanel) is StackPanel) {
                                            StackPanel sp2 = parent2121 as StackPanel;
                                            DependencyObject parent21211 = VisualTreeHelper.GetParent(sp2);
                                            if (parent21211 != null && (parent21211 as ItemsPresenter) is ItemsPresenter && (parent21211 as ItemsPresenter).Parent is Border) {
                                                DependencyObject parent212111 = VisualTreeHelper.GetParent((parent21211 as ItemsPresenter).Parent as Border);
                                                if (parent212111 != null && (parent212111 as ItemsControl) is ItemsControl) {
                                                    ItemsControl ic = (ItemsControl)parent212111;
                                                    if (ic.ItemsSource is List<StringStringStringObj>) {
                                                        // The row's position in the bound list is used as
                                                        // its position in savedMatches, so the displayed
                                                        // list must keep savedMatches' order. For example,
                                                        // clicking the second row removes savedMatches[1],
                                                        // while -1 (row not found) removes nothing.
                                                        int remover = (ic.ItemsSource as List<StringStringStringObj>).IndexOf(ss);
                                                        if (remover > -1) {
                                                            sdi.savedMatches.RemoveAt(remover);
                                                            sdi.CallPropertyChanged("SavedMatches");
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes an edited field of a saved match back into the sales interface when its text box
        /// loses focus. The Tag names the field: Dimensions is String1, External is String2, and
        /// Spanner is String3, which holds the space-separated name list. The match is found by
        /// comparing all three strings, and the tuple at that index in savedMatches is replaced
        /// with a new one.
        /// </summary>
        private void TextBox_DataInterfaceSavedMatch_LostFocus(object sender, RoutedEventArgs e) {
            if (sender is TextBox) {
                TextBox tb = (TextBox)sender;
                if (tb.DataContext is StringStringStringObj && tb.Tag != null && tb.Tag is string && tb.Parent is StackPanel) {
                    StringStringStringObj sss = (StringStringStringObj)tb.DataContext;
                    string loc = (string)tb.Tag;
                    DependencyObject parent2 = VisualTreeHelper.GetParent(tb.Parent as StackPanel);
                    if (parent2 != null && (parent2 as ContentPresenter) is ContentPresenter) {
                        DependencyObject parent21 = VisualTreeHelper.GetParent(parent2 as ContentPresenter);
                        if (parent21 != null && (parent21 as StackPanel) is StackPanel) {
                            StackPanel sp = parent21 as StackPanel;
                            if (sp.DataContext is SalesDataInterfaceObj) {
                                SalesDataInterfaceObj tryFind = sp.DataContext as SalesDataInterfaceObj;
                                DependencyObject parent211 = VisualTreeHelper.GetParent(sp);
                                if (parent211 != null && (parent211 as ItemsPresenter) is ItemsPresenter && (parent211 as ItemsPresenter).Parent is Border) {
                                    DependencyObject parent2111 = VisualTreeHelper.GetParent((parent211 as ItemsPresenter).Parent as Border);
                                    // The ItemsControl is only checked for presence. A match with
                                    // all three strings equal to the row's must still exist, or
                                    // nothing is written.
                                    if (parent2111 != null && (parent2111 as ItemsControl) is ItemsControl && tryFind.SavedMatches.Any(fn => fn.String1 == sss.String1 && fn.String2 == sss.String2 && fn.String3 == sss.String3)) {
                                        List<StringStringStringObj> matchList = tryFind.SavedMatches;
                                        StringStringStringObj savedMatch = matchList.First(fn => fn.String1 == sss.String1 && fn.String2 == sss.String2 && fn.String3 == sss.String3);
                                        // As in the remove handler, the index in SavedMatches is
                                        // taken as the same index in savedMatches. If two matches
                                        // have identical strings, the first one is edited.
                                        int index = matchList.IndexOf(savedMatch);
                                        if (index > -1) {
                                            switch (loc) {
                                                case "Dimensions":
                                                    // Accepted only when the text is non-empty, has
                                                    // changed, and every space-separated word is
                                                    // Measures, Outlets or Time. For example, "Measures
                                                    // Time" passes, "Measures Sales" fails on Sales, and
                                                    // a double space yields an empty word, which also
                                                    // fails.
                                                    if (tb.Text.Length > 0
                                                        && tb.Text != sss.String1
                                                        && tb.Text.Split(" ").All(fn => fn == "Measures" || fn == "Outlets" || fn == "Time")) {
                                                        // The other two fields are kept, and String3 is
                                                        // split back into a list on spaces.
                                                        tryFind.savedMatches[index] = (tb.Text, sss.String2, sss.String3.Split(" ").ToList());
                                                    }
                                                    break;
                                                case "External":
                                                    // Any non-empty changed text is accepted as the
                                                    // external name.
                                                    if (tb.Text.Length > 0
                                                        && tb.Text != sss.String2) {
                                                        tryFind.savedMatches[index] = (sss.String1, tb.Text, sss.String3.Split(" ").ToList());
                                                    }
                                                    break;
                                                case "Spanner":
                                                    if (tb.Text.Length > 0
                                                        && tb.Text != sss.String3) {
                                                        // The text is split on single spaces, so "Outlet
                                                        // Description" becomes the two entries "Outlet" and
                                                        // "Description".
                                                        tryFind.savedMatches[index] = (sss.String1, sss.String2, tb.Text.Split(" ").ToList());
                                                    }
                                                    break;
                                            }
                                            // Raised after every case, including when the text was
                                            // rejected and nothing changed.
                                            tryFind.CallPropertyChanged("SavedMatches");
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        #endregion

        #region Add/move/delete events
        #region Product Library Interface
        /// <summary>
        /// Appends a product library interface with a localized name and a placeholder path, file
        /// type and table ID, and the ObservableCollection notifies bound views of the new item.
        /// </summary>
        private void Button_AddProductLibraryInterface_Click(object sender, RoutedEventArgs e) {
            this.ProductLibraryInterfaces.Add(new ProductLibraryInterfaceObj() {
                Name = SpannerLanguage.Product + " " + SpannerLanguage.Library + " " + SpannerLanguage.Interface,
                FilePath = @"C:\Spanner\X.xlsx",
                FileType = ".xlsx",
                TableID = SpannerLanguage.Table + SpannerLanguage.ID
            });
        }

        /// <summary>
        /// Up, Down and Delete act on the interface in the button's DataContext, and a move is a
        /// Remove followed by an Insert at the neighbouring index. For example, with three entries,
        /// Up on index 1 reinserts the entry at 0, Up on index 0 does nothing, and Down on index 2
        /// fails the bound check and does nothing.
        /// </summary>
        private void Button_MoveProductLibraryInterface_Click(object sender, RoutedEventArgs e) {
            if (sender is Button) {
                Button? btn = sender as Button;
                if (btn?.Tag is string && btn.DataContext is ProductLibraryInterfaceObj) {
                    string param = (string)btn.Tag;
                    ProductLibraryInterfaceObj productLibraryInterface = (ProductLibraryInterfaceObj)btn.DataContext;

                    int currhere = this.ProductLibraryInterfaces.IndexOf(productLibraryInterface);
                    if (param == "Up") {
                        if (currhere > 0) {
                            this.ProductLibraryInterfaces.Remove(productLibraryInterface);
                            this.ProductLibraryInterfaces.Insert(currhere - 1, productLibraryInterface);
                        }
                    } else if (param == "Down") {
                        if (currhere < this.ProductLibraryInterfaces.Count - 1) {
                            this.ProductLibraryInterfaces.Remove(productLibraryInterface);
                            this.ProductLibraryInterfaces.Insert(currhere + 1, productLibraryInterface);
                        }
                    } else if (param == "Delete") {
                        // IndexOf returns -1 when the item is not in the collection, so Delete
                        // removes only an entry that is present.
                        if (currhere > -1) {
                            this.ProductLibraryInterfaces.Remove(productLibraryInterface);
                        }
                    }
                }
            }
        }
        #endregion
        #region Sales Data Interface
        /// <summary>
        /// Creates a sales data interface with a placeholder path, column codes and MatchToSpanner
        /// turned on, seeds it with one saved match for each dimension word, then appends it.
        /// </summary>
        private void Button_AddSalesDataInterface_Click(object sender, RoutedEventArgs e) {
            SalesDataInterfaceObj cg = new SalesDataInterfaceObj() {
                Name = SpannerLanguage.Sales + " " + SpannerLanguage.Data + " " + SpannerLanguage.Interface,
                FilePath = @"C:\Spanner\X.xlsx",
                ProductIDCode = "A",
                ProductDescriptionCodes = "B",
                MeasureCode = "1",
                OutletCode = "2",
                TimeCode = "3",
                MatchToSpanner = true,
                savedMatches = new List<(string, string, List<string>)>()
            };
            // savedMatches must already exist from the initializer for these Adds. The three
            // tuples cover Measures, Outlets and Time, the only words the Dimensions field
            // accepts.
            cg.savedMatches.Add(("Measures", SpannerLanguage.Value + " " + SpannerLanguage.Sales, new List<string> { "VALUE" }));
            cg.savedMatches.Add(("Outlets", SpannerLanguage.Outlet + " " + SpannerLanguage.Description, new List<string> { SpannerLanguage.Outlet + " " + SpannerLanguage.Description }));
            cg.savedMatches.Add(("Time", SpannerLanguage.Time + " " + SpannerLanguage.Description, new List<string> { SpannerLanguage.Time + " " + SpannerLanguage.Description }));

            this.SalesDataInterfaces.Add(cg);
        }

        /// <summary>
        /// Writes an edited sheet name back into the sales interface. The row is located by its
        /// container index rather than by its text, so the right entry is updated even when two
        /// sheet names are equal.
        /// </summary>
        private void TextBox_SalesDataSheetName_LostFocus(object sender, RoutedEventArgs e) {
            if (sender is TextBox) {
                TextBox? btn = sender as TextBox;
                if (btn.DataContext is string && btn.Parent is StackPanel) {
                    // parent21 is this row's item container, and four visual levels above it there
                    // must be the ItemsControl listing the names, whose DataContext is the
                    // interface.
                    DependencyObject parent21 = VisualTreeHelper.GetParent(btn.Parent as StackPanel);
                    if (parent21 != null) {
                        DependencyObject parent211 = VisualTreeHelper.GetParent(parent21);
                        if (parent211 != null) {
                            DependencyObject parent212 = VisualTreeHelper.GetParent(parent211);
                            if (parent212 != null) {
                                DependencyObject parent213 = VisualTreeHelper.GetParent(parent212);
                                if (parent213 != null) {
                                    DependencyObject parent214 = VisualTreeHelper.GetParent(parent213);
                                    if (parent214 != null && parent214 as ItemsControl is ItemsControl) {
                                        ItemsControl ic = parent214 as ItemsControl;
                                        // IndexFromContainer returns -1 if parent21 is not one of
                                        // this ItemsControl's containers, and then nothing is
                                        // written.
                                        int sheetIndex = ic.ItemContainerGenerator.IndexFromContainer(parent21);
                                        if (sheetIndex > -1 && ic.DataContext as SalesDataInterfaceObj is SalesDataInterfaceObj) {
                                            SalesDataInterfaceObj cs = ic.DataContext as SalesDataInterfaceObj;
                                            // Same list choice as delete and add: SheetNames if
                                            // non-empty, otherwise IgnoreSheetNames, so the index
                                            // is taken to refer to that list.
                                            if (cs.SheetNames.Count > 0) {
                                                cs.SheetNames[sheetIndex] = btn.Text;
                                            } else if (cs.IgnoreSheetNames.Count > 0) {
                                                cs.IgnoreSheetNames[sheetIndex] = btn.Text;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same Up, Down and Delete logic as for product library interfaces, applied to
        /// SalesDataInterfaces.
        /// </summary>
        private void Button_MoveSalesDataInterface_Click(object sender, RoutedEventArgs e) {
            if (sender is Button) {
                Button? btn = sender as Button;
                if (btn?.Tag is string && btn.DataContext is SalesDataInterfaceObj) {
                    SalesDataInterfaceObj salesDataInterface = btn.DataContext as SalesDataInterfaceObj;
                    string param = (string)btn.Tag;

                    int currhere = this.SalesDataInterfaces.IndexOf(salesDataInterface);
                    if (param == "Up") {
                        if (currhere > 0) {
                            this.SalesDataInterfaces.Remove(salesDataInterface);
                            this.SalesDataInterfaces.Insert(currhere - 1, salesDataInterface);
                        }
                    } else if (param == "Down") {
                        if (currhere < this.SalesDataInterfaces.Count - 1) {
                            this.SalesDataInterfaces.Remove(salesDataInterface);
                            this.SalesDataInterfaces.Insert(currhere + 1, salesDataInterface);
                        }
                    } else if (param == "Delete") {
                        if (currhere > -1) {
                            this.SalesDataInterfaces.Remove(salesDataInterface);
                        }
                    }
                }
            }
        }
        #endregion
        #endregion
    }
}
