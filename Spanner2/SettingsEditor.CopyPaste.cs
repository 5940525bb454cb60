/*
 * Event handlers for the settings editor window that manage its editable collections: assortment
 * product lists and their lines, presets, product matrices, shapes, product library interfaces and
 * preset images. Most handlers read the clicked button's DataContext to find the item and its Tag
 * to choose the action, then find that item's index in the owning collection. Reordering removes
 * the item and reinserts it one place away. Paste handlers build a new object from clipboard text
 * and insert it directly after the clicked item. Every handler catches its own exceptions and
 * passes them to MainWindow.SharedApp.ProcessError, so a bad clipboard string or file is reported
 * and does not escape the event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace Spanner2
{
///////////////////////// Settings Editor Window  <<========================================================
    public partial class SettingsEditor : Window
    {
        /// <summary>
        /// Handles every button in the assortment editor; the DataContext type picks the level (an
        /// AppObj, a product list, or one line item in a list) and the Tag string picks the action,
        /// so an unknown Tag or DataContext does nothing.
        /// </summary>
        private void Button_AssortmentDataList_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button button)
                {
                    // A button without a string Tag is ignored, because the Tag is the only thing
                    // that says which action was meant.
                    string buttonAction = button.Tag as string;
                    if (buttonAction != null)
                    {
                        // With an AppObj as DataContext, "Add" is the only action handled, and it
                        // appends a new empty product list at the end rather than after any
                        // particular list.
                        if (button.DataContext is AppObj)
                        {
                            if (buttonAction == "Add")
                            {
                                // The new list is built from a pipe-delimited seed string that
                                // starts with the SpannerLanguage.Name text; the remaining fields
                                // are left as the constructor receives them.
                                AssortmentProductLists.Add(new AssortmentProductListObj(SpannerLanguage.Name + "||300|0"));
                            }
                        }
                        else if (button.DataContext is AssortmentProductListObj product)
                        {
                            // The index is taken before any change, because the Up and Down cases
                            // need the original position once the item has been removed.
                            int productIndex = AssortmentProductLists.IndexOf(product);
                            switch (buttonAction)
                            {
                                case "Delete":
                                    if (productIndex > -1) AssortmentProductLists.Remove(product);
                                    break;
                                case "Up":
                                    // Up is a remove followed by an insert one place earlier; for
                                    // [A,B,C], moving C (index 2) gives [A,B] after removal, then
                                    // an insert at 1 gives [A,C,B]. Index 0 is left alone.
                                    if (productIndex > 0)
                                    {
                                        AssortmentProductLists.Remove(product);
                                        AssortmentProductLists.Insert(productIndex - 1, product);
                                    }
                                    break;
                                case "Down":
                                    // Down requires the list not to be last; for [A,B,C], moving A
                                    // (index 0) gives [B,C] after removal, then an insert at 1
                                    // gives [B,A,C].
                                    if (productIndex > -1 && productIndex < AssortmentProductLists.Count - 1)
                                    {
                                        AssortmentProductLists.Remove(product);
                                        AssortmentProductLists.Insert(productIndex + 1, product);
                                    }
                                    break;
                                case "Add":
                                    // At list level, "Add" appends a new line item to the end of
                                    // this list's Line collection, seeded from the
                                    // SpannerLanguage.ID and SpannerLanguage.Code texts.
                                    product.Line.Add(new AssortmentDataItemsObj(SpannerLanguage.ID + "|" + SpannerLanguage.Code + "|100|#|||"));
                                    break;
                                case "Insert":
                                    // "Insert" places a fresh product list directly after the
                                    // clicked one, unlike the AppObj "Add", which appends at the
                                    // end.
                                    AssortmentProductLists.Insert(productIndex + 1, new AssortmentProductListObj(SpannerLanguage.Name + "||300|0"));
                                    break;
                                case "Copy":
                                    // Copy puts the list's SettingsString text on the clipboard,
                                    // so it can be pasted into this editor again or anywhere else
                                    // that accepts text.
                                    Clipboard.SetText(product.SettingsString());
                                    break;
                                case "Paste":
                                    if (Clipboard.ContainsText())
                                    {
                                        // Paste builds a new list from whatever text is on the
                                        // clipboard, such as text placed there by Copy, and
                                        // inserts it after the clicked list; text the constructor
                                        // cannot handle throws and is reported by the catch below.
                                        AssortmentProductLists.Insert(productIndex + 1, new AssortmentProductListObj(Clipboard.GetText()));
                                    }
                                    break;
                            }
                        }
                        else if (button.DataContext is AssortmentDataItemsObj assItm)
                        {
                            // A line item carries no reference to its list, so the owning list is
                            // found by scanning every product list for one whose Line contains
                            // this item; if none does, the click is ignored.
                            var pl = AssortmentProductLists.FirstOrDefault(pl => pl.Line.Contains(assItm));
                            if (pl != null)
                            {
                                int assItmIndex = pl.Line.IndexOf(assItm);
                                // Line items support Delete, Up, Down and Insert using the same
                                // index rules as lists; the Add, Copy and Paste actions are not
                                // handled at this level.
                                switch (buttonAction)
                                {
                                    case "Delete":
                                        if (assItmIndex > -1) pl.Line.Remove(assItm);
                                        break;
                                    case "Up":
                                        if (assItmIndex > 0)
                                        {
                                            pl.Line.Remove(assItm);
                                            pl.Line.Insert(assItmIndex - 1, assItm);
                                        }
                                        break;
                                    case "Down":
                                        if (assItmIndex > -1 && assItmIndex < pl.Line.Count - 1)
                                        {
                                            pl.Line.Remove(assItm);
                                            pl.Line.Insert(assItmIndex + 1, assItm);
                                        }
                                        break;
                                    case "Insert":
                                        // Insert puts a new default line item, seeded the same way
                                        // as the list-level Add, directly after the clicked item.
                                        pl.Line.Insert(assItmIndex + 1, new AssortmentDataItemsObj(SpannerLanguage.ID + "|" + SpannerLanguage.Code + "|100|#|||"));
                                        break;
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Opens the first Popup among the clicked button's siblings in its parent StackPanel;
        /// nothing happens if the parent is not a StackPanel or holds no Popup.
        /// </summary>
        private void Button_AssortmentLine_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button button)
                {
                    if (button.Parent is StackPanel panel)
                    {
                        if (panel.Children.OfType<Popup>().FirstOrDefault() is Popup popup)
                        {
                            popup.IsOpen = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Copies the preset bound to the button to the clipboard as the text returned by
        /// PresetString.
        /// </summary>
        private void Button_CopyPreset_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button button)
                {
                    if (button.DataContext is PresetObj preset)
                    {
                        Clipboard.SetText(preset.PresetString());
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Pastes clipboard text as a new preset, inserted after the clicked one in whichever
        /// preset collection holds the clicked preset.
        /// </summary>
        private void Button_PastePreset_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button button)
                {
                    if (button.DataContext is PresetObj preset)
                    {
                        if (Clipboard.ContainsText())
                        {
                            // Both values stay null if the clicked preset is in none of the seven
                            // collections, and the later null check then skips the paste.
                            ObservableCollection<PresetObj> presets = null;
                            Type presetType = null;

                            // The owning collection also fixes the new preset's PresetType: BayObj
                            // for bays, PointOfSaleObj for points of sale, and FittingObj for
                            // shelves, bars, pegboards, chests and curved shelves.
                            if (PresetBays.Contains(preset))
                            {
                                presets = PresetBays;
                                presetType = typeof(BayObj);
                            }
                            else if (PresetShelves.Contains(preset))
                            {
                                presets = PresetShelves;
                                presetType = typeof(FittingObj);
                            }
                            else if (PresetBars.Contains(preset))
                            {
                                presets = PresetBars;
                                presetType = typeof(FittingObj);
                            }
                            else if (PresetPegboards.Contains(preset))
                            {
                                presets = PresetPegboards;
                                presetType = typeof(FittingObj);
                            }
                            else if (PresetChests.Contains(preset))
                            {
                                presets = PresetChests;
                                presetType = typeof(FittingObj);
                            }
                            else if (PresetCurvedShelves.Contains(preset))
                            {
                                presets = PresetCurvedShelves;
                                presetType = typeof(FittingObj);
                            }
                            else if (PresetPointsOfSale.Contains(preset))
                            {
                                presets = PresetPointsOfSale;
                                presetType = typeof(PointOfSaleObj);
                            }

                            // The clipboard text is read as a name followed by "field=value"
                            // elements, all separated by "|"; fewer than two parts means there is
                            // no element to read, so nothing is pasted.
                            string[] parts = Clipboard.GetText().Split("|");
                            if (presets != null && parts.Length > 1)
                            {
                                int index = presets.IndexOf(preset);
                                // The new preset gets its own empty element collection and the
                                // type chosen above; its elements are linked back to it through
                                // the PresetElement constructor.
                                PresetObj newPreset = new()
                                {
                                    Presets = new(),
                                    PresetType = presetType
                                };
                                for (int i = 0; i < parts.Length; i++)
                                {
                                    string item = parts[i];
                                    // The first part is always taken as the name, even when it
                                    // contains "=".
                                    if (i == 0)
                                    {
                                        // Name
                                        newPreset.Name = item;
                                    }
                                    else
                                    {
                                        // An element with no "=" splits into one part and is
                                        // skipped, so malformed parts are dropped without stopping
                                        // the rest of the paste.
                                        string[] elementParts = item.Split("=");
                                        if (elementParts.Length > 1)
                                        {
                                            string propertyField = elementParts[0];
                                            PresetObj.PresetElement newElement = new(newPreset)
                                            {
                                                PropertyField = propertyField,
                                            };
                                            if (elementParts.Length == 2)
                                            {
                                                newElement.Val = elementParts[1];
                                            }
                                            else
                                            {
                                                // Only the first "=" separates field from value; the
                                                // rest are joined back, so "Label=a=b" gives the
                                                // field "Label" and the value "a=b".
                                                newElement.Val = string.Join("=", Enumerable.Range(1, elementParts.Length - 1).Select(fn => elementParts[fn]));
                                            }

                                            newPreset.Presets.Add(newElement);
                                        }
                                    }
                                }
                                // Inserting at index + 1 puts the pasted preset directly after the
                                // clicked one.
                                presets.Insert(index + 1, newPreset);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Rebuilds a product matrix from a pipe-delimited clipboard string and inserts it after
        /// the clicked matrix; a matrix is a collection of rows, and the clipboard fields are read
        /// in strict order, with a running index s past the fixed fields.
        /// </summary>
        private void Button_PasteProductMatrixSettingsString_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button button)
                {
                    if (button.DataContext is ObservableCollection<StringStringObsStringString> productMatrix)
                    {
                        // The clicked matrix must belong to ProductMatrices, because the index
                        // decides where the copy goes.
                        int index = ProductMatrices.IndexOf(productMatrix);
                        if (index > -1)
                        {
                            if (Clipboard.ContainsText())
                            {
                                string content = Clipboard.GetText();

                                // The new matrix is built row by row: row 0 holds the name, row 1
                                // the three sizes, row 2 the points, row 3 the shelves, and every
                                // later row one typed entry.
                                ObservableCollection<StringStringObsStringString> newPM = new();

                                string[] parts = content.Split('|');

                                // Field 0 is the name; the optional trailing field read at the end
                                // becomes this row's S2.
                                newPM.Add(new StringStringObsStringString() { S1 = parts[0] });


                                // Fields 1 to 3 must all parse as invariant-culture numbers to be
                                // used; if any one fails, all three are replaced by the fixed
                                // defaults below.
                                if (double.TryParse(parts[1], NumberStyles.Any, CultureInfo.InvariantCulture, out double w) &&
                                    double.TryParse(parts[2], NumberStyles.Any, CultureInfo.InvariantCulture, out double h) &&
                                    double.TryParse(parts[3], NumberStyles.Any, CultureInfo.InvariantCulture, out double d))
                                {
                                    newPM.Add(new StringStringObsStringString()
                                    {
                                        S1 = w.ToString(),
                                        S2 = h.ToString(),
                                        StringStrings = new ObservableCollection<StringStringObj>() { new StringStringObj(d.ToString(), string.Empty) }
                                    });
                                }
                                else
                                {
                                    newPM.Add(new StringStringObsStringString() { S1 = "120", S2 = "180", StringStrings = new ObservableCollection<StringStringObj>() { new StringStringObj("20", string.Empty) } });
                                }

                                // Field 4 is the point count n, followed by n pairs at fields 5
                                // and 6, 7 and 8, and so on; a missing field or a count that is
                                // not a number throws, the catch reports it, and nothing is
                                // inserted.
                                int pointCount = Convert.ToInt32(parts[4]);
                                ObservableCollection<StringStringObj> points = new ObservableCollection<StringStringObj>();
                                for (int i = 0; i < pointCount; i++)
                                {
                                    // The i-th pair sits at 5 + 2i and 6 + 2i; with n = 2 the
                                    // pairs are fields 5–6 and 7–8.
                                    points.Add(new StringStringObj(parts[5 + i * 2], parts[6 + i * 2]));
                                }
                                newPM.Add(new StringStringObsStringString()
                                {
                                    S1 = string.Empty,
                                    S2 = string.Empty,
                                    StringStrings = points
                                });

                                ObservableCollection<StringStringObj> shelves = new ObservableCollection<StringStringObj>();
                                // The shelf count follows right after the last point pair; with n
                                // = 2 it is at field 9, and pointCount is reused to hold each
                                // later count.
                                int s = 5 + pointCount * 2;
                                pointCount = Convert.ToInt32(parts[s++]);
                                for (int i = 0; i < pointCount; i++)
                                {
                                    shelves.Add(new StringStringObj(parts[s++], parts[s++]));
                                }
                                newPM.Add(new StringStringObsStringString()
                                {
                                    S1 = string.Empty,
                                    S2 = string.Empty,
                                    StringStrings = shelves
                                });

                                // The last block is a count of typed entries, each given as type,
                                // ID, a value count k, then k single values stored with empty
                                // second strings.
                                pointCount = Convert.ToInt32(parts[s++]);
                                for (int i = 0; i < pointCount; i++)
                                {
                                    string pType = parts[s++];
                                    string pID = parts[s++];
                                    // Worked trace for "M|1|2|3|1|a|b|0|1|T|X|2|v1|v2|Z": one
                                    // point (a,b); the shelf count at field 7 is 0; the entry
                                    // count at field 8 is 1; the entry is type T, ID X with two
                                    // values v1 and v2; s ends at 14.
                                    int vals = Convert.ToInt32(parts[s++]);
                                    ObservableCollection<StringStringObj> pPoints = new ObservableCollection<StringStringObj>();
                                    for (int j = 0; j < vals; j++)
                                    {
                                        pPoints.Add(new StringStringObj(parts[s++], string.Empty));
                                    }
                                    newPM.Add(new StringStringObsStringString()
                                    {
                                        S1 = pType,
                                        S2 = pID,
                                        StringStrings = pPoints
                                    });
                                }

                                // Any field left after the entries becomes the name row's S2; in
                                // the trace above s is 14 and there are 15 parts, so S2 becomes
                                // "Z".
                                if (s < parts.Length)
                                {
                                    newPM[0].S2 = parts[s];
                                }

                                // The matrix is added only after every field has been read, so a
                                // failed parse adds nothing.
                                ProductMatrices.Insert(index + 1, newPM);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Escape closes the settings editor from anywhere in the window.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.Key == Key.Escape)
                {
                    Close();
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        #region Shapes

        /// <summary>
        /// Loads a shape from a .spanner-shape file and appends it to the settings shapes, renaming
        /// it when its ID is already taken.
        /// </summary>
        private void Button_LoadShape_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var openFileDialog = new Microsoft.Win32.OpenFileDialog
                {
                    Title = SpannerLanguage.Open + " " + SpannerLanguage.Shape + " " + SpannerLanguage.File,
                    Filter = SpannerLanguage.Shape + " " + SpannerLanguage.Files + "|*.spanner-shape",
                    DefaultExt = "spanner-shape",
                    AddExtension = true
                };
                if (openFileDialog.ShowDialog() == true)
                {
                    // The inner handler reports a failed read or parse of the chosen file; the
                    // outer one covers the dialog itself.
                    try
                    {
                        ShapeObj shapeFromFile = SpannerApp.ShapeFromFile(openFileDialog.FileName);
                        // This collision check compares IDs exactly and looks only at
                        // SettingsShapes, unlike PasteSettingsShape, which ignores case and also
                        // checks application shapes.
                        if (SettingsShapes.Any(ss => ss.ID == shapeFromFile.ID))
                        {
                            int incr = 1;
                            // Suffixes are tried from _1 upward until one is free; if "Box" and
                            // "Box_1" exist, the loaded shape becomes "Box_2".
                            while (SettingsShapes.Any(ss => ss.ID == shapeFromFile.ID + "_" + incr.ToString()))
                            {
                                incr++;
                            }
                            shapeFromFile.ID += "_" + incr.ToString();
                        }

                        SettingsShapes.Add(shapeFromFile);
                    }
                    catch (Exception ex)
                    {
                        MainWindow.SharedApp.ProcessError(ex);
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Copies one of the application's shapes, chosen in a combo dialog by its key in
        /// SpannerApp.shapes, into the settings shapes through PasteSettingsShape.
        /// </summary>
        private void Button_CopyApplicationShape_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // With no application shapes there is nothing to offer, so no dialog is shown.
                if (SpannerApp.shapes.Count > 0)
                {
                    ComboChoice comboChoice = new(SpannerLanguage.Select + " " + SpannerLanguage.Shape + " " + SpannerLanguage.to + " " + SpannerLanguage.Copy, SpannerApp.shapes.Select(shp => shp.Key).ToList());
                    if (comboChoice.ShowDialog() == true)
                    {
                        string shape = comboChoice.ChoiceMade;
                        if (SpannerApp.shapes.ContainsKey(shape))
                        {
                            // The list is built in the same form as a split clipboard string: the
                            // ID first, with any "|" written as "<pipe>", then the shape's
                            // strings, so PasteSettingsShape can handle both sources alike.
                            List<string> shapeStrings = new() { shape.Replace("|", "<pipe>") };
                            shapeStrings.AddRange(SpannerApp.shapes[shape].ShapeStrings());
                            // Passing Count - 1 makes PasteSettingsShape insert at Count, the end
                            // of the list; with an empty list that is -1 + 1 = 0.
                            PasteSettingsShape(shapeStrings, SettingsShapes.Count - 1);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Handles Up, Down and Delete for a settings shape, chosen by the button's Tag, and does
        /// nothing if the shape is no longer in SettingsShapes.
        /// </summary>
        private void Button_MoveSettingsShape_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button button)
                {
                    if (button.DataContext is ShapeObj shape)
                    {
                        if (button.Tag is string buttonAction)
                        {
                            int shapeIndex = SettingsShapes.IndexOf(shape);
                            if (shapeIndex > -1)
                            {
                                switch (buttonAction)
                                {
                                    case "Up":
                                        if (shapeIndex > 0)
                                        {
                                            SettingsShapes.Remove(shape);
                                            SettingsShapes.Insert(shapeIndex - 1, shape);
                                        }
                                        break;
                                    case "Down":
                                        // Down is skipped for the last shape; otherwise the
                                        // remove-then-insert at index + 1 swaps it with its next
                                        // neighbour.
                                        if (shapeIndex < SettingsShapes.Count - 1)
                                        {
                                            SettingsShapes.Remove(shape);
                                            SettingsShapes.Insert(shapeIndex + 1, shape);
                                        }
                                        break;
                                    case "Delete":
                                        SettingsShapes.Remove(shape);
                                        break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Copies the clicked shape to the clipboard as its ShapeString text, provided it is still
        /// in SettingsShapes.
        /// </summary>
        private void Button_CopySettingsShape_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button button)
                {
                    if (button.DataContext is ShapeObj shape)
                    {
                        int shapeIndex = SettingsShapes.IndexOf(shape);
                        if (shapeIndex > -1)
                        {
                            Clipboard.SetText(shape.ShapeString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Pastes a shape from clipboard text after the clicked shape; the text is split on "|"
        /// into the ID followed by the shape's strings.
        /// </summary>
        private void Button_PasteSettingsShape_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Clipboard.ContainsText())
                {
                    if (sender is Button button)
                    {
                        if (button.DataContext is ShapeObj shape)
                        {
                            int shapeIndex = SettingsShapes.IndexOf(shape);
                            var shapeStrings = Clipboard.GetText().Split("|").ToList();
                            // At least two parts are needed, the ID and one shape string, and the
                            // clicked shape must still be in the list to fix the insert position.
                            if (shapeStrings.Count > 1 && shapeIndex > -1)
                            {
                                PasteSettingsShape(shapeStrings, shapeIndex);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Inserts a new shape after position indx, built from shapeStrings, whose first entry is
        /// the ID and whose remaining entries go to the ShapeObj constructor; the caller's list
        /// loses its first entry.
        /// </summary>
        private void PasteSettingsShape(List<string> shapeStrings, int indx)
        {
            try
            {
                // "<pipe>" is turned back into "|", restoring IDs that contained a pipe and were
                // encoded so the "|" split would not break them.
                string shpID = shapeStrings[0].Replace("<pipe>", "|");
                // An ID collides if it matches, ignoring case, any settings shape or any
                // application shape whose Source is "Application"; for example "box" collides with
                // an existing "BOX".
                if (SettingsShapes.Any(ss => string.Equals(ss.ID, shpID, StringComparison.OrdinalIgnoreCase)) || SpannerApp.shapes.Any(shp => shp.Value.Source == "Application" && string.Equals(shp.Value.ID, shpID, StringComparison.OrdinalIgnoreCase)))
                {
                    int incr = 1;
                    // Suffixes _1, _2, … are tried against both sets until one is free; with "Box"
                    // and "box_1" taken, the new ID becomes "Box_2".
                    while (SettingsShapes.Any(ss => string.Equals(ss.ID, shpID + "_" + incr.ToString(), StringComparison.OrdinalIgnoreCase)) || SpannerApp.shapes.Any(shp => shp.Value.Source == "Application" && string.Equals(shp.Value.ID, shpID + "_" + incr.ToString(), StringComparison.OrdinalIgnoreCase)))
                    {
                        incr++;
                    }
                    shpID = shpID + "_" + incr.ToString();
                }

                // The ID entry is removed so the constructor gets only the shape's own strings.
                shapeStrings.RemoveAt(0);
                SettingsShapes.Insert(indx + 1, new ShapeObj(shapeStrings, shpID));
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
        /// <summary>
        /// Rotates the clicked settings shape about the axis named in the button's Tag, by an angle
        /// the user types in a dialog.
        /// </summary>
        private void Button_RotateShape_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button button)
                {
                    if (button.DataContext is ShapeObj shape)
                    {
                        if (button.Tag is string axis)
                        {
                            if (SettingsShapes.IndexOf(shape) > -1)
                            {
                                // Only the Tags "X", "Y" and "Z" are handled, and they must be
                                // upper case.
                                if (axis == "X" || axis == "Y" || axis == "Z")
                                {
                                    InputStringDialog getAngle = new(axis + "-" + SpannerLanguage.Axis + " " + SpannerLanguage.Rotation, SpannerLanguage.Enter + " " + SpannerLanguage.Angle + " " + SpannerLanguage.of + " " + SpannerLanguage.Rotation, false);
                                    // The angle is parsed with invariant culture, so "12.5" works
                                    // on any locale; a cancelled dialog or text that is not a
                                    // number leaves the shape unchanged.
                                    if (getAngle.ShowDialog() == true && double.TryParse(getAngle.InputtedText, NumberStyles.Any, CultureInfo.InvariantCulture, out double angle))
                                    {
                                        shape.Rotate(axis, angle);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
        #endregion Shapes

        /// <summary>
        /// Builds a product library interface from clipboard text and inserts it after the clicked
        /// one; text the constructor cannot handle throws and is reported.
        /// </summary>
        private void Button_PasteProductLibrary_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button button)
                {
                    if (button.DataContext is ProductLibraryInterfaceObj pli)
                    {
                        int indx = ProductLibraryInterfaces.IndexOf(pli);
                        if (indx > -1)
                        {
                            if (Clipboard.ContainsText())
                            {
                                ProductLibraryInterfaceObj newprip = new ProductLibraryInterfaceObj(Clipboard.GetText());

                                ProductLibraryInterfaces.Insert(indx + 1, newprip);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Adds a preset image from the clipboard under a unique default name; it is also called
        /// with null arguments by the Paste action in Button_PresetImageMove_Click, which is why
        /// neither argument is used.
        /// </summary>
        private void Button_PasteImageCode_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                BitmapSource bitmapSource = null;
                // Text is checked first, so when the clipboard holds both text and an image, the
                // text is decoded as an image string and the image itself is ignored.
                if (Clipboard.ContainsText())
                {
                    bitmapSource = ImageManipulation.BitmapSourceFromImageString(Clipboard.GetText());
                }
                else if (Clipboard.ContainsImage())
                {
                    bitmapSource = ImageManipulation.BitmapSourceFromClipboard();
                }

                if (bitmapSource != null)
                {
                    string newName = SpannerLanguage.Image + " " + SpannerLanguage.Name;
                    // Names are numbered from 2 with a space, so repeated pastes give the base
                    // name, then the base name with " 2", " 3", and so on, compared without regard
                    // to case.
                    if (PresetImages.Any(ss => string.Equals(ss.String1, newName, StringComparison.OrdinalIgnoreCase)))
                    {
                        int incr = 2;
                        while (PresetImages.Any(ss => string.Equals(ss.String1, newName + " " + incr.ToString(), StringComparison.OrdinalIgnoreCase)))
                        {
                            incr++;
                        }
                        newName = newName + " " + incr.ToString();
                    }
                    // The bitmap is encoded back into an image string, and the entry is added only
                    // if that string is not empty, so an image that cannot be encoded adds
                    // nothing.
                    string newString = ImageManipulation.ImageString(bitmapSource);
                    if (!string.IsNullOrEmpty(newString))
                    {
                        PresetImages.Add(new StringStringObj(newName, newString));
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Commits an edited preset image name when its text box loses focus, adding a suffix if
        /// another image already has that name.
        /// </summary>
        private void TextBox_PresetImageName_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is TextBox textBox)
                {
                    if (textBox.DataContext is StringStringObj presetImage)
                    {
                        // The image being renamed is left out of the check, so keeping its current
                        // name, even with a change of case, causes no suffix.
                        if (PresetImages.Any(ss => ss != presetImage && string.Equals(textBox.Text, ss.String1, StringComparison.OrdinalIgnoreCase)))
                        {
                            int incr = 1;
                            while (PresetImages.Any(ss => ss != presetImage && string.Equals(textBox.Text + "_" + incr.ToString(), ss.String1, StringComparison.OrdinalIgnoreCase)))
                            {
                                incr++;
                            }
                            // The typed text keeps its case and gains _1, _2 and so on; if "Logo"
                            // exists and the user types "logo", the name becomes "logo_1".
                            presetImage.String1 = textBox.Text + "_" + incr.ToString();
                        }
                        else
                        {
                            presetImage.String1 = textBox.Text;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Fills the image tooltip each time it opens by decoding the bound image string, so no
        /// decoded bitmap is kept between openings.
        /// </summary>
        private void ToolTip_ImageCode_Opened(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is ToolTip toolTip)
                {
                    if (toolTip.DataContext is StringStringObj presetImage)
                    {
                        if (toolTip.Content is StackPanel stackPanel)
                        {
                            BitmapSource bitmapSource = ImageManipulation.BitmapSourceFromImageString(presetImage.String2);
                            // The tooltip content is found by position: child 1 of the StackPanel
                            // should be the size TextBlock and child 2 a Grid whose child 1 is the
                            // Image; any part missing or of another type is skipped.
                            if (stackPanel.Children.Count > 1)
                            {
                                if (stackPanel.Children[1] is TextBlock dimTextBlock)
                                {
                                    dimTextBlock.Text = SpannerLanguage.Height + ": " + bitmapSource.PixelHeight.ToString() + " x " + SpannerLanguage.Width + ": " + bitmapSource.PixelWidth.ToString();
                                }
                            }
                            if (stackPanel.Children.Count > 2)
                            {
                                if (stackPanel.Children[2] is Grid grid)
                                {
                                    if (grid.Children.Count > 1)
                                    {
                                        if (grid.Children[1] is Image image)
                                        {
                                            image.Source = bitmapSource;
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
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Handles Up, Down, Delete, Copy, Paste and Edit for a preset image, chosen by the
        /// button's Tag; the image must still be in PresetImages.
        /// </summary>
        private void Button_PresetImageMove_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button button)
                {
                    if (button.DataContext is StringStringObj presetImage)
                    {
                        int imageIndex = PresetImages.IndexOf(presetImage);
                        if (imageIndex > -1)
                        {
                            if (button.Tag is string buttonAction)
                            {
                                switch (buttonAction)
                                {
                                    case "Up":
                                        if (imageIndex > 0)
                                        {
                                            PresetImages.Remove(presetImage);
                                            PresetImages.Insert(imageIndex - 1, presetImage);
                                        }
                                        break;
                                    case "Down":
                                        if (imageIndex < PresetImages.Count - 1)
                                        {
                                            PresetImages.Remove(presetImage);
                                            PresetImages.Insert(imageIndex + 1, presetImage);
                                        }
                                        break;
                                    case "Delete":
                                        PresetImages.Remove(presetImage);
                                        break;
                                    // Copy puts the decoded bitmap on the clipboard as an image,
                                    // not as the stored string; Paste accepts either form.
                                    case "Copy":
                                        var bitmapSource = ImageManipulation.BitmapSourceFromImageString(presetImage.String2);
                                        if (bitmapSource != null)
                                        {
                                            Clipboard.SetImage(bitmapSource);
                                        }
                                        break;
                                    case "Paste":
                                        // Paste reuses Button_PasteImageCode_Click, which always
                                        // appends at the end, so the count is recorded first to
                                        // tell whether an image was added.
                                        var initCount = PresetImages.Count;
                                        Button_PasteImageCode_Click(null, null);
                                        // The new last image is moved to just after the clicked
                                        // one unless the clicked image was already last, in which
                                        // case it is already there; for [A,B,C], pasting on A
                                        // gives [A,D,B,C].
                                        if (PresetImages.Count > initCount && imageIndex < initCount - 1)
                                        {
                                            StringStringObj newImage = PresetImages.Last();
                                            PresetImages.Remove(newImage);
                                            PresetImages.Insert(imageIndex + 1, newImage);
                                        }
                                        break;
                                    // Edit opens the image editor on the decoded bitmap and stores
                                    // the result only if the dialog is confirmed and returns a
                                    // different bitmap object that encodes to a non-empty string.
                                    case "Edit":
                                        var editBitSrc = ImageManipulation.BitmapSourceFromImageString(presetImage.String2);
                                        if (editBitSrc != null)
                                        {
                                            ImageEditor imageEditor = new(editBitSrc, null, "Preset");
                                            imageEditor.ShowDialog();
                                            if (imageEditor.DialogResult == true && imageEditor.EditImage != editBitSrc)
                                            {
                                                var newString = ImageManipulation.ImageString(imageEditor.EditImage);
                                                if (!string.IsNullOrEmpty(newString))
                                                {
                                                    presetImage.String2 = newString;
                                                }
                                            }
                                        }
                                        break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Opens the first Popup among the clicked button's siblings in its parent StackPanel, the
        /// same lookup used by Button_AssortmentLine_Click.
        /// </summary>
        private void Button_OpenClassImportMaps_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button button)
                {
                    if (button.Parent is StackPanel panel)
                    {
                        if (panel.Children.OfType<Popup>().FirstOrDefault() is Popup popup)
                        {
                            popup.IsOpen = true;
                        }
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
