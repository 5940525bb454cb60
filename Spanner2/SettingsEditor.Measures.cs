/*
 * Implements the settings-editor handlers for three editable lists: preset collections per fitting
 * category, shape search path entries, and default measures with their number formats. Most
 * handlers read a string Tag and a DataContext from the sending control to decide which item to
 * act on and how. Reordering removes the item and reinserts it at a neighbouring index in the same
 * ObservableCollection, so bound views see the new order. Measure edits feed
 * SpannerFunctions.MakeCalculationDependancies, and the tooltip handlers rebuild their StackPanel
 * content from the current measure state each time they open. Every handler catches its own
 * exceptions and passes them to MainWindow.SharedApp.ProcessError.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Spanner2;

public partial class SettingsEditor : Window, System.ComponentModel.INotifyPropertyChanged
{
    #region Preset_Functions

    // Add New Preset button
    private void JellyButton_AddPreset_Click(object sender, RoutedEventArgs e)
    {
        // The whole handler is wrapped so that any exception is reported through ProcessError
        // rather than escaping the click event.
        try
        {
            if (sender is FrameworkElement)
            {
                // The counter starts at 1 and is raised until the generated name is unused in the
                // chosen collection, so each new preset gets a name that does not clash with an
                // existing one.
                int sequence = 1;
                FrameworkElement element = sender as FrameworkElement;
                if (element.Tag is string)
                {
                    // The Tag string chooses the category. A Tag that matches no case adds
                    // nothing, and a non-string Tag is ignored.
                    switch ((string)element.Tag)
                    {
                        case "Bay":
                            // Worked example: if the bay collection already holds names ending in
                            // " 1" and " 2", the loop checks 1 and then 2, stops at 3, and the new
                            // preset ends in " 3". If only " 2" exists, 1 is free and is used, so
                            // gaps are filled first.
                            while (PresetBays.Any(fn => fn.Name == SpannerLanguage.Preset + " " + SpannerLanguage.Bay + " " + sequence.ToString()))
                            {
                                sequence++;
                            }
                            // The new preset starts with an empty Presets collection. PresetType
                            // records the object type the preset applies to, which is BayObj for
                            // bays.
                            PresetBays.Add(new PresetObj()
                            {
                                Name = SpannerLanguage.Preset + " " + SpannerLanguage.Bay + " " + sequence.ToString(),
                                PresetType = typeof(BayObj),
                                Presets = new ObservableCollection<PresetObj.PresetElement>()
                            });
                            break;
                        // Shelves, bars, pegboards, chests, curved shelves, display tables and
                        // pallets all use PresetType FittingObj and differ only in the collection
                        // and the name prefix.
                        case "Shelf":
                            while (PresetShelves.Any(fn => fn.Name == SpannerLanguage.Preset + " " + SpannerLanguage.Shelf + " " + sequence.ToString()))
                            {
                                sequence++;
                            }
                            PresetShelves.Add(new PresetObj()
                            {
                                Name = SpannerLanguage.Preset + " " + SpannerLanguage.Shelf + " " + sequence.ToString(),
                                PresetType = typeof(FittingObj),
                                Presets = new ObservableCollection<PresetObj.PresetElement>()
                            });
                            break;
                        case "Bar":
                            while (PresetBars.Any(fn => fn.Name == SpannerLanguage.Preset + " " + SpannerLanguage.Bar + " " + sequence.ToString()))
                            {
                                sequence++;
                            }
                            PresetBars.Add(new PresetObj()
                            {
                                Name = SpannerLanguage.Preset + " " + SpannerLanguage.Bar + " " + sequence.ToString(),
                                PresetType = typeof(FittingObj),
                                Presets = new ObservableCollection<PresetObj.PresetElement>()
                            });
                            break;
                        case "Pegboard":
                            while (PresetPegboards.Any(fn => fn.Name == SpannerLanguage.Preset + " " + SpannerLanguage.Pegboard + " " + sequence.ToString()))
                            {
                                sequence++;
                            }
                            PresetPegboards.Add(new PresetObj()
                            {
                                Name = SpannerLanguage.Preset + " " + SpannerLanguage.Pegboard + " " + sequence.ToString(),
                                PresetType = typeof(FittingObj),
                                Presets = new ObservableCollection<PresetObj.PresetElement>()
                            });
                            break;
                        case "Chest":
                            while (PresetChests.Any(fn => fn.Name == SpannerLanguage.Preset + " " + SpannerLanguage.Chest + " " + sequence.ToString()))
                            {
                                sequence++;
                            }
                            PresetChests.Add(new PresetObj()
                            {
                                Name = SpannerLanguage.Preset + " " + SpannerLanguage.Chest + " " + sequence.ToString(),
                                PresetType = typeof(FittingObj),
                                Presets = new ObservableCollection<PresetObj.PresetElement>()
                            });
                            break;
                        // The Tag contains a space here, and the generated name joins the Curved
                        // and Shelf words, so the uniqueness check must build exactly the same
                        // string as the name that is assigned.
                        case "Curved Shelf":
                            while (PresetCurvedShelves.Any(fn => fn.Name == SpannerLanguage.Preset + " " + SpannerLanguage.Curved + " " + SpannerLanguage.Shelf + " " + sequence.ToString()))
                            {
                                sequence++;
                            }
                            PresetCurvedShelves.Add(new PresetObj()
                            {
                                Name = SpannerLanguage.Preset + " " + SpannerLanguage.Curved + " " + SpannerLanguage.Shelf + " " + sequence.ToString(),
                                PresetType = typeof(FittingObj),
                                Presets = new ObservableCollection<PresetObj.PresetElement>()
                            });
                            break;
                        case "Display Table":
                            while (PresetDisplayTables.Any(fn => fn.Name == SpannerLanguage.Preset + " " + SpannerLanguage.Display + " " + SpannerLanguage.Table + " " + sequence.ToString()))
                            {
                                sequence++;
                            }
                            PresetDisplayTables.Add(new PresetObj()
                            {
                                Name = SpannerLanguage.Preset + " " + SpannerLanguage.Display + " " + SpannerLanguage.Table + " " + sequence.ToString(),
                                PresetType = typeof(FittingObj),
                                Presets = new ObservableCollection<PresetObj.PresetElement>()
                            });
                            break;
                        case "Pallet":
                            while (PresetPallets.Any(fn => fn.Name == SpannerLanguage.Preset + " " + SpannerLanguage.Pallet + " " + sequence.ToString()))
                            {
                                sequence++;
                            }
                            PresetPallets.Add(new PresetObj()
                            {
                                Name = SpannerLanguage.Preset + " " + SpannerLanguage.Pallet + " " + sequence.ToString(),
                                PresetType = typeof(FittingObj),
                                Presets = new ObservableCollection<PresetObj.PresetElement>()
                            });
                            break;
                        // The Tag is written without spaces, while the name uses the Point_of_Sale
                        // text. PresetType is PointOfSaleObj.
                        case "PointOfSale":
                            while (PresetPointsOfSale.Any(fn => fn.Name == SpannerLanguage.Preset + " " + SpannerLanguage.Point_of_Sale + " " + sequence.ToString()))
                            {
                                sequence++;
                            }
                            PresetPointsOfSale.Add(new PresetObj()
                            {
                                Name = SpannerLanguage.Preset + " " + SpannerLanguage.Point_of_Sale + " " + sequence.ToString(),
                                PresetType = typeof(PointOfSaleObj),
                                Presets = new ObservableCollection<PresetObj.PresetElement>()
                            });
                            break;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Failures are passed to the shared application error handler, and the collection is
            // left as it was at the point of failure.
            MainWindow.SharedApp.ProcessError(ex);
        }

        ///<summary>
        ///End of JellyButton_AddPreset_Click.
        ///</summary>
    }

    // Move Left and Right buttons for moving presets
    private void Button_MovePreset_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is Button)
            {
                Button btn = sender as Button;
                // Both a string Tag (Left, Right or Delete) and a PresetObj DataContext are
                // needed. Otherwise the click does nothing.
                if (btn.Tag is string && btn.DataContext is PresetObj)
                {
                    string name = (string)btn.Tag;
                    // The list starts as an empty collection. If the preset is found in none of
                    // the category collections, it stays empty, the Contains check below fails,
                    // and nothing changes.
                    ObservableCollection<PresetObj> list = new ObservableCollection<PresetObj>();
                    PresetObj preset = (PresetObj)btn.DataContext;
                    // The category collections are searched in this fixed order, and the first one
                    // that contains the preset is used as the list to edit.
                    if (PresetBays.Contains(preset))
                    {
                        list = PresetBays;
                    }
                    else if (PresetShelves.Contains(preset))
                    {
                        list = PresetShelves;
                    }
                    else if (PresetBars.Contains(preset))
                    {
                        list = PresetBars;
                    }
                    else if (PresetChests.Contains(preset))
                    {
                        list = PresetChests;
                    }
                    else if (PresetPegboards.Contains(preset))
                    {
                        list = PresetPegboards;
                    }
                    else if (PresetCurvedShelves.Contains(preset))
                    {
                        list = PresetCurvedShelves;
                    }
                    else if (PresetDisplayTables.Contains(preset))
                    {
                        list = PresetDisplayTables;
                    }
                    else if (PresetPallets.Contains(preset))
                    {
                        list = PresetPallets;
                    }
                    else if (PresetPointsOfSale.Contains(preset))
                    {
                        list = PresetPointsOfSale;
                    }

                    if (list != null && list.Contains(preset))
                    {
                        int index = list.IndexOf(preset);
                        // Worked example for Left: with [A, B, C] and B at index 1, Remove gives
                        // [A, C] and Insert at 0 gives [B, A, C]. The index > 0 test stops the
                        // first item from moving.
                        if (name == "Left" && index > 0)
                        {
                            list.Remove(preset);
                            list.Insert(index - 1, preset);
                        }
                        else if (name == "Right" && index < list.Count - 1)
                        {
                            // Worked example for Right: with [A, B, C] and B at index 1, Remove
                            // gives [A, C] and Insert at 2 gives [A, C, B]. The Count - 1 bound
                            // stops the last item from moving.
                            list.Remove(preset);
                            list.Insert(index + 1, preset);
                        }
                        else if (name == "Delete" && list.Count > 1)
                        {
                            // Delete is allowed only while the collection holds more than one
                            // preset, so each category keeps at least one.
                            list.Remove(preset);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            MainWindow.SharedApp.ProcessError(ex);
        }

        ///<summary>
        ///End of Button_MovePreset_Click.
        ///</summary>
    }
    #endregion

    #region Shapes_Path

    // Move and Delete shapes search path button
    private void Button_MoveShapesPath_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is Button)
            {
                Button btn = sender as Button;
                if (btn.Tag is string && btn.DataContext is StringStringObj)
                {
                    string name = (string)btn.Tag;
                    StringStringObj shapeSearch = (StringStringObj)btn.DataContext;
                    // IndexOf is taken before any removal, and that index is the reference point
                    // for reinserting one step up or down.
                    int index = ShapesSearch.IndexOf(shapeSearch);
                    // Up swaps the entry with its predecessor by removing it and inserting it at
                    // index - 1. Index 0 is excluded so the first entry stays put.
                    if (index > 0 && name == "Up")
                    {
                        ShapesSearch.Remove(shapeSearch);
                        ShapesSearch.Insert(index - 1, shapeSearch);
                    }
                    else if (index < ShapesSearch.Count - 1 && name == "Down")
                    {
                        ShapesSearch.Remove(shapeSearch);
                        ShapesSearch.Insert(index + 1, shapeSearch);
                    }
                    else if (name == "Delete")
                    {
                        // Delete here has no minimum count, so the last search path entry can be
                        // removed and the list left empty.
                        ShapesSearch.Remove(shapeSearch);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            MainWindow.SharedApp.ProcessError(ex);
        }

        ///<summary>
        ///End of Button_MoveShapesPath_Click.
        ///</summary>
    }

    // Add new shape to path list button
    private void JellyButton_AddShapesSearch_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The new entry starts with the root path C:\ as its first string and an empty second
            // string. It is added at the end of ShapesSearch.
            ShapesSearch.Add(new StringStringObj(@"C:\", string.Empty));
        }
        catch (Exception ex)
        {
            MainWindow.SharedApp.ProcessError(ex);
        }

        ///<summary>
        ///End of JellyButton_AddShapesSearch_Click.
        ///</summary>
    }
    #endregion

    #region CalculationSettings

    // Move Default measure buttons
    private void Button_MoveMeasure_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is Button)
            {
                Button btn = sender as Button;
                if (btn.DataContext is MeasureObj && btn.Tag is string)
                {
                    string name = (string)btn.Tag;
                    MeasureObj measure = btn.DataContext as MeasureObj;
                    // The index is read before the move, and Remove followed by Insert at index ±
                    // 1 shifts the measure one place within DefaultMeasures.
                    int index = DefaultMeasures.IndexOf(measure);
                    // Up requires index > 0 and Down requires index < Count - 1, so the first and
                    // last measures cannot move past the ends.
                    if (name == "Up" && index > 0)
                    {
                        DefaultMeasures.Remove(measure);
                        DefaultMeasures.Insert(index - 1, measure);
                    }
                    else if (name == "Down" && index < DefaultMeasures.Count - 1)
                    {
                        DefaultMeasures.Remove(measure);
                        DefaultMeasures.Insert(index + 1, measure);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            MainWindow.SharedApp.ProcessError(ex);
        }

        ///<summary>
        ///End of Button_MoveMeasure_Click.
        ///</summary>
    }

    // Delete default measure
    private void Button_DeleteMeasure_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // A measure is removed only while more than one exists, so DefaultMeasures never drops
            // below one entry through this button.
            if (sender is Button && DefaultMeasures.Count > 1)
            {
                Button btn = sender as Button;
                if (btn.DataContext is MeasureObj)
                {
                    MeasureObj measure = btn.DataContext as MeasureObj;
                    DefaultMeasures.Remove(measure);
                }
            }
        }
        catch (Exception ex)
        {
            MainWindow.SharedApp.ProcessError(ex);
        }

        ///<summary>
        ///End of Button_DeleteMeasure_Click.
        ///</summary>
    }

    // Calculation tooltip opened event
    private void ToolTip_Calculation_Opened(object sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is ToolTip)
            {
                ToolTip toolTip = sender as ToolTip;
                if (toolTip.DataContext is MeasureObj && toolTip.Content is StackPanel)
                {
                    MeasureObj measure = toolTip.DataContext as MeasureObj;
                    StackPanel panel = toolTip.Content as StackPanel;
                    // The panel is cleared on every open so the tooltip always reflects the
                    // measure's current calculation instead of adding to old lines.
                    panel.Children.Clear();
                    // A null or empty calculation shows a single "no calculation" line.
                    if (measure.calculation == null || measure.calculation.Count == 0)
                    {
                        panel.Children.Add(new TextBlock() { Text = SpannerLanguage.No + " " + SpannerLanguage.Calculation });
                    }
                    else
                    {
                        // Each calculation element is a tuple of two strings and an object. Item1
                        // is always shown, followed by either Item2 or Item3.
                        foreach ((string, string, object) code in measure.calculation)
                        {
                            // When Item2 is null or empty, Item3 is cast to double and printed
                            // with the invariant culture. If Item3 is not a boxed double, the cast
                            // throws and the exception goes to ProcessError, leaving the panel
                            // with only the lines added so far.
                            if (string.IsNullOrEmpty(code.Item2))
                            {
                                panel.Children.Add(new TextBlock() { Text = code.Item1 + " " + ((double)code.Item3).ToString(System.Globalization.CultureInfo.InvariantCulture) });
                            }
                            else
                            {
                                panel.Children.Add(new TextBlock() { Text = code.Item1 + " " + code.Item2 });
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

        ///<summary>
        ///End of ToolTip_Calculation_Opened.
        ///</summary>
    }

    // Calculation text box lost focus event.
    private void TextBox_Calculation_LostFocus(object sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is TextBox)
            {
                TextBox txtBox = sender as TextBox;
                // The text is copied into CalculationString only if it differs from the current
                // value. After that, dependencies are rebuilt over a copy of all DefaultMeasures
                // and the result is stored in CalculationsConsistent. The rebuild runs on any
                // TextBox sender, even one whose DataContext is not a measure.
                if (txtBox.DataContext is MeasureObj)
                {
                    MeasureObj measure = txtBox.DataContext as MeasureObj;
                    if (measure.CalculationString != txtBox.Text)
                    {
                        measure.CalculationString = txtBox.Text;
                    }
                }
                // check for changes
                CalculationsConsistent = SpannerFunctions.MakeCalculationDependancies(DefaultMeasures.ToList());
            }
        }
        catch (Exception ex)
        {
            MainWindow.SharedApp.ProcessError(ex);
        }

        ///<summary>
        ///End of TextBox_Calculation_LostFocus.
        ///</summary>
    }

    // Number format ToolTip_NumberFormats_Opened event
    private void ToolTip_NumberFormats_Opened(object sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is ToolTip)
            {
                ToolTip toolTip = sender as ToolTip;
                if (toolTip.DataContext is MeasureObj && toolTip.Content is StackPanel)
                {
                    MeasureObj measure = toolTip.DataContext as MeasureObj;
                    StackPanel panel = toolTip.Content as StackPanel;
                    // The panel is rebuilt from scratch each time the tooltip opens so it matches
                    // the measure's current NumberFormats.
                    panel.Children.Clear();
                    // A null or empty format list shows a single "no format" line.
                    if (measure.NumberFormats == null || measure.NumberFormats.Count == 0)
                    {
                        panel.Children.Add(new TextBlock() { Text = SpannerLanguage.No + " " + SpannerLanguage.Format });
                    }
                    else
                    {
                        foreach (NumberFormatObj numberFormat in measure.NumberFormats)
                        {
                            // Each format becomes one horizontal row. Description gets a fixed
                            // width of 150 and Format a width of 60 so the columns line up across
                            // rows, and empty parts are skipped.
                            StackPanel format = new StackPanel() { Orientation = Orientation.Horizontal };
                            if (!string.IsNullOrEmpty(numberFormat.Description))
                            {
                                format.Children.Add(new TextBlock() { Text = numberFormat.Description, Width = 150 });
                            }
                            if (!string.IsNullOrEmpty(numberFormat.Format))
                            {
                                format.Children.Add(new TextBlock() { Text = numberFormat.Format, Width = 60 });
                            }
                            // The scale is shown only when it is not 1. For example, Scale 1000
                            // adds the scale label followed by "x1000", formatted with the
                            // invariant culture.
                            if (numberFormat.Scale != 1)
                            {
                                format.Children.Add(new TextBlock() { Text = SpannerLanguage.Scale + " x" + numberFormat.Scale.ToString(System.Globalization.CultureInfo.InvariantCulture) });
                            }
                            panel.Children.Add(format);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            MainWindow.SharedApp.ProcessError(ex);
        }

        ///<summary>
        ///End of ToolTip_NumberFormats_Opened.
        ///</summary>
    }

    // Button to add new measure to DefaultMeasures
    private void Button_AddMeasure_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // A fresh Random is created for each click to build the new measure's code.
            Random rnd = new Random();
            // The code is six characters, each rnd.Next(26) + 65, which gives uppercase letters A
            // through Z. Uniqueness is not checked, so a repeated code would appear as a duplicate
            // in the errors tooltip. The measure starts with one default number format using "N0"
            // and scale 1.
            DefaultMeasures.Add(new MeasureObj() { Code = new string(Enumerable.Repeat(0, 6).Select(fn => (char)(rnd.Next(26) + 65)).ToArray()), NumberFormats = new ObservableCollection<NumberFormatObj>() { new NumberFormatObj() { Description = SpannerLanguage.Default, Format = "N0", Scale = 1 } } });
        }
        catch (Exception ex)
        {
            MainWindow.SharedApp.ProcessError(ex);
        }

        ///<summary>
        ///End of Button_AddMeasure_Click.
        ///</summary>
    }

    // Errors ToolTip_Errors_Opened event
    private void ToolTip_Errors_Opened(object sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is ToolTip)
            {
                ToolTip toolTip = sender as ToolTip;
                // The errors list is drawn from DefaultMeasures as a whole rather than from the
                // tooltip's DataContext.
                if (toolTip.Content is StackPanel)
                {
                    StackPanel panel = toolTip.Content as StackPanel;
                    // The panel is cleared on each open so only the current errors are listed.
                    panel.Children.Clear();
                    // A measure is listed if its dependancyLevel is -1, if it has a non-empty
                    // calculation that is not Parsed, or if its Code appears more than once. A
                    // measure that meets several conditions is still listed once.
                    foreach (MeasureObj measure in DefaultMeasures.Where(fn => fn.dependancyLevel == -1 || (fn.CalculationString.Length > 0 && !fn.Parsed) || DefaultMeasures.Where(f2 => f2.Code == fn.Code).Count() > 1))
                    {
                        StackPanel error = new StackPanel() { Orientation = Orientation.Horizontal };
                        // Each row starts with the measure's code and calculation text, followed
                        // by the reasons that apply.
                        error.Children.Add(new TextBlock() { Text = measure.Code + " = " + measure.CalculationString + " " });
                        // For example, two measures that both have code ABCDEF each get their own
                        // row, and both rows are marked as duplicates.
                        if (DefaultMeasures.Where(fn => fn.Code == measure.Code).Count() > 1)
                        {
                            error.Children.Add(new TextBlock() { Text = SpannerLanguage.Duplicate + " " });
                        }
                        // A syntax error is reported only for a non-empty calculation string that
                        // is not marked Parsed. An empty calculation never counts as a syntax
                        // error.
                        if (measure.CalculationString.Length > 0 && !measure.Parsed)
                        {
                            error.Children.Add(new TextBlock() { Text = SpannerLanguage.Syntax + " " + SpannerLanguage.Error + " " });
                        }
                        // Dependencies are listed inside braces. Only the problem ones get text,
                        // so a row can show empty braces when the measure itself is at level -1
                        // but all its dependencies resolve.
                        if (measure.dependancies != null && measure.dependancies.Count > 0)
                        {
                            error.Children.Add(new TextBlock() { Text = " { " });
                            foreach (string dep in measure.dependancies)
                            {
                                // Each dependency code is looked up by Code. The first match is
                                // used, even when the code is duplicated.
                                MeasureObj depMeasure = DefaultMeasures.FirstOrDefault(fn => fn.Code == dep);
                                if (depMeasure == null)
                                {
                                    error.Children.Add(new TextBlock() { Text = dep + " " + SpannerLanguage.Not + " " + SpannerLanguage.Found + " " });
                                }
                                else if (depMeasure.dependancyLevel == -1)
                                {
                                    // A dependency that exists but has dependancyLevel -1 is shown
                                    // with an error marker. Dependencies that are found and have
                                    // any other level add no text.
                                    error.Children.Add(new TextBlock() { Text = dep + "=" + SpannerLanguage.Error + " " });
                                }
                            }
                            error.Children.Add(new TextBlock() { Text = "}" });
                        }
                        panel.Children.Add(error);

                        ///<summary>
                        ///End of (anonymous) (when/for/while).
                        ///</summary>
                    }
                }
            }
        }
        catch (Exception ex)
        {
            MainWindow.SharedApp.ProcessError(ex);
        }

        ///<summary>
        ///End of ToolTip_Errors_Opened.
        ///</summary>
    }

    // Move Number Format buttons
    private void Button_MoveNumberFormat_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Moves act on the measure held in numberFormatMeasure. Without a current measure or
            // its format list, the click is ignored.
            if (sender is Button && numberFormatMeasure != null && numberFormatMeasure.NumberFormats != null)
            {
                Button btn = sender as Button;
                if (btn.DataContext is NumberFormatObj && btn.Tag is string)
                {
                    NumberFormatObj numberFormat = btn.DataContext as NumberFormatObj;
                    // The index is read before the change, and the Tag selects Up, Down or Delete.
                    // Any other Tag does nothing.
                    int index = numberFormatMeasure.NumberFormats.IndexOf(numberFormat);
                    switch ((string)btn.Tag)
                    {
                        case "Up":
                            if (index > 0)
                            {
                                numberFormatMeasure.NumberFormats.Remove(numberFormat);
                                numberFormatMeasure.NumberFormats.Insert(index - 1, numberFormat);
                            }
                            break;
                        case "Down":
                            if (index < numberFormatMeasure.NumberFormats.Count - 1)
                            {
                                numberFormatMeasure.NumberFormats.Remove(numberFormat);
                                numberFormatMeasure.NumberFormats.Insert(index + 1, numberFormat);
                            }
                            break;
                        case "Delete":
                            // A format is deleted only while more than one remains, so each
                            // measure keeps at least one number format.
                            if (numberFormatMeasure.NumberFormats.Count > 1)
                            {
                                numberFormatMeasure.NumberFormats.Remove(numberFormat);
                            }
                            break;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            MainWindow.SharedApp.ProcessError(ex);
        }
    }

    // Add Number Format button
    private void Button_AddNumberFormat_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (numberFormatMeasure != null)
            {
                // A measure without a format list gets an empty one first, so the new format can
                // be added.
                if (numberFormatMeasure.NumberFormats == null)
                {
                    numberFormatMeasure.NumberFormats = new ObservableCollection<NumberFormatObj>();
                }
                int sequence = 1;
                // The same suffix search as for presets applies. If descriptions ending in " 1"
                // and " 3" exist, the new one ends in " 2".
                while (numberFormatMeasure.NumberFormats.Any(fn => fn.Description == SpannerLanguage.Description + " " + sequence.ToString()))
                {
                    sequence++;
                }
                // New formats default to "N0" with scale 1, the same as the format created with a
                // new measure.
                numberFormatMeasure.NumberFormats.Add(new NumberFormatObj()
                {
                    Description = SpannerLanguage.Description + " " + sequence.ToString(),
                    Format = "N0",
                    Scale = 1
                });
            }
        }
        catch (Exception ex)
        {
            MainWindow.SharedApp.ProcessError(ex);
        }
    }

    // Number Format Description or Format or Scale lost focus event
    private void TextBox_NumberFormat_LostFocus(object sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is TextBox)
            {
                TextBox textBox = sender as TextBox;
                if (textBox.DataContext is NumberFormatObj && textBox.Tag is string)
                {
                    NumberFormatObj numberFormat = textBox.DataContext as NumberFormatObj;
                    switch ((string)textBox.Tag)
                    {
                        case "Description":
                            // A description change is considered only when the text differs and
                            // there is a current measure whose formats can be checked for clashes.
                            if (numberFormat.Description != textBox.Text && numberFormatMeasure != null && numberFormatMeasure.NumberFormats != null)
                            {
                                // Empty text, or text equal to another format's description, is
                                // rejected. The comparison excludes the format being edited, so
                                // keeping its own description is not treated as a clash.
                                if (string.IsNullOrEmpty(textBox.Text) || numberFormatMeasure.NumberFormats.Any(fn => fn != numberFormat && fn.Description == textBox.Text))
                                {
                                    // On rejection, the stored Description is left as it was and
                                    // CallPropertyChanged is raised for "Description" instead of
                                    // assigning the text.
                                    numberFormat.CallPropertyChanged("Description");
                                }
                                else
                                {
                                    numberFormat.Description = textBox.Text;
                                }
                            }
                            break;
                        case "Format":
                            // The format text is tested by formatting the number 1.0 with it
                            // before storing. A string that makes string.Format throw is not
                            // saved.
                            try
                            {
                                // The text is placed inside a composite format item. For example,
                                // "N2" becomes "{0:N2}" and formats 1.0 without error, while text
                                // with stray braces can break the composite string and throw.
                                string.Format("{0:" + textBox.Text + "}", 1.0);
                                numberFormat.Format = textBox.Text;
                            }
                            catch
                            {
                                // When the test fails, Format keeps its previous value and
                                // CallPropertyChanged is raised for "Format". The inner catch
                                // stops this case from reaching ProcessError.
                                numberFormat.CallPropertyChanged("Format");
                            }
                            break;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            MainWindow.SharedApp.ProcessError(ex);
        }

        ///<summary>
        ///End of TextBox_NumberFormat_LostFocus.
        ///</summary>
    }
    #endregion
}
