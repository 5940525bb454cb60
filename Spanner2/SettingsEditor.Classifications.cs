/*
 * Event handlers for a settings window that edit several row-based lists: image search methods,
 * position labels, default classifications with optional rule text, and the elements of presets.
 * Most rows are ObservableCollection<string> objects, and each handler finds its row through the
 * sender's DataContext, then changes the shared collections ImageMethods, PositionLabels or
 * DefaultClassifications, or the PresetObj that owns an element. When a classification text box
 * loses focus, the rows are re-coloured in two passes: duplicate names are flagged first, then
 * rule-bearing rows are checked for parse errors and calculation order. Preset values typed by the
 * user are converted into stored text on lost focus, and the element's property field decides the
 * conversion. Every handler passes its exceptions to MainWindow.SharedApp.ProcessError rather than
 * letting them escape.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace Spanner2 {
    /// <summary>
    /// Interaction logic for SettingsEditor.xaml
    /// </summary>
    public partial class SettingsEditor : Window, INotifyPropertyChanged {

        #region Image search

        private void Button_AddImageMethod_Click(object sender, RoutedEventArgs e) {
            /// Add an image search method to the list.
            try {
                // A row is added only when a directory has been typed and both combo boxes have a
                // selection, so a half-filled form adds nothing.
                if (TextBox_Image_Directory.Text.Length > 0 &&
                    ComboBox_Image_Key.SelectedIndex >= 0 &&
                    ComboBox_Image_Oreintation.SelectedIndex >= 0) {
                    // The row has five entries in a fixed order: directory, key tag, translated
                    // key, orientation tag, translated orientation.
                    // Grid_SelectImageMethod_MouseDown reads positions 0, 1 and 3 back, so this
                    // order must not change.
                    ObservableCollection<string> imMet = new ObservableCollection<string>();
                    imMet.Add(TextBox_Image_Directory.Text);
                    // The untranslated Tag token is stored next to its translation, and
                    // reselection later matches on the token rather than on the translated text.
                    string keyToken = (string)((ComboBoxItem)ComboBox_Image_Key.SelectedItem).Tag;
                    imMet.Add(keyToken);
                    imMet.Add(TranslatedImageSearchKey(keyToken));

                    string orientationToken = (string)((ComboBoxItem)ComboBox_Image_Oreintation.SelectedItem).Tag;
                    imMet.Add(orientationToken);
                    imMet.Add(TranslatedImageSearchOrientation(orientationToken));
                    ImageMethods.Add(imMet);
                }
            } catch (Exception Ex) {
                MainWindow.SharedApp.ProcessError(Ex);
            }
        }
        /// <summary>
        /// Removal matches the exact row object bound as DataContext. For a collection, Equals is
        /// reference equality, so another row that holds the same strings stays in the list.
        /// </summary>
        private void Image_DeleteImageMethod_MouseDown(object sender, MouseButtonEventArgs e) {
            /// Delete an image search method from the list.
            try {
                if (sender is FrameworkElement) {
                    FrameworkElement senderObj = sender as FrameworkElement;
                    if (senderObj.DataContext is ObservableCollection<string>) {
                        ObservableCollection<string> re = senderObj.DataContext as ObservableCollection<string>;
                        ImageMethods.Remove(re);
                    }
                }
            } catch (Exception Ex) {
                MainWindow.SharedApp.ProcessError(Ex);
            }
        }

        #endregion

        #region Position Label

        /// <summary>
        /// Works like the image-method delete: only the clicked row object is removed from
        /// PositionLabels.
        /// </summary>
        private void Image_DeletePositionLabel_MouseDown(object sender, MouseButtonEventArgs e) {
            /// Delete a position label from the list.
            try {
                if (sender is FrameworkElement) {
                    FrameworkElement senderObj = sender as FrameworkElement;
                    if (senderObj.DataContext is ObservableCollection<string>) {
                        ObservableCollection<string> re = senderObj.DataContext as ObservableCollection<string>;
                        PositionLabels.Remove(re);
                    }
                }
            } catch (Exception Ex) {
                MainWindow.SharedApp.ProcessError(Ex);
            }
        }
        private void Grid_SelectImageMethod_MouseDown(object sender, MouseButtonEventArgs e) {
            /// Set the search method from the list that was double clicked.
            try {
                // ClickCount greater than 1 means only a double click loads the row back into the
                // input controls. A single click does nothing.
                if (e.ClickCount > 1 && sender is FrameworkElement) {
                    FrameworkElement senderObj = sender as FrameworkElement;
                    if (senderObj.DataContext is ObservableCollection<string>) {
                        ObservableCollection<string> re = senderObj.DataContext as ObservableCollection<string>;
                        TextBox_Image_Directory.Text = re[0];
                        // Every item whose Tag equals the stored token is selected. If no item
                        // matches, the key selection stays as it was.
                        foreach (var item in ComboBox_Image_Key.Items) {
                            if ((item as ComboBoxItem).Tag as string == re[1]) {
                                ComboBox_Image_Key.SelectedItem = item;
                            }
                        }
                        // Position 3 holds the orientation tag. Position 4 is only its
                        // translation, so position 4 is not used for matching.
                        foreach (var item in ComboBox_Image_Oreintation.Items) {
                            if ((item as ComboBoxItem).Tag as string == re[3]) {
                                ComboBox_Image_Oreintation.SelectedItem = item;
                            }
                        }
                    }
                }
            } catch (Exception Ex) {
                MainWindow.SharedApp.ProcessError(Ex);
            }
        }
        /// <summary>
        /// Position 0 of each label row is its default flag, "Y" or "N".
        /// </summary>
        private void Grid_PositionLabel_MouseDown(object sender, MouseButtonEventArgs e) {
            /// Toggle the default position label for the one that was clicked.
            try {
                if (sender is FrameworkElement) {
                    FrameworkElement senderObj = sender as FrameworkElement;
                    if (senderObj.DataContext is ObservableCollection<string>) {
                        ObservableCollection<string> re = senderObj.DataContext as ObservableCollection<string>;
                        int index = PositionLabels.IndexOf(re);
                        if (index > -1) {
                            // Clicking a non-default label makes it "Y" and sets every other row
                            // to "N", so only one default remains.
                            if (PositionLabels[index][0] == "N") {
                                // It's moving to default
                                for (int i = 0; i < PositionLabels.Count; i++) {
                                    if (i == index) {
                                        PositionLabels[i][0] = "Y";
                                    } else {
                                        PositionLabels[i][0] = "N";
                                    }
                                }
                            } else if (PositionLabels.Count > 1) {
                                // It's the current default. So can only move for more than one
                                if (index == 0) {
                                    // Clicking the current default passes the flag on. From row 0
                                    // it goes to row 1, and from any other row it goes to row 0.
                                    // For example, with three labels and row 2 as default, a click
                                    // sets row 0 to "Y" and row 2 to "N". With a single label the
                                    // click changes nothing, so that label stays the default.
                                    PositionLabels[0][0] = "N";
                                    PositionLabels[1][0] = "Y";
                                } else {
                                    PositionLabels[0][0] = "Y";
                                    PositionLabels[index][0] = "N";
                                }
                            }
                        }
                    }
                }
            } catch (Exception Ex) {
                MainWindow.SharedApp.ProcessError(Ex);
            }
        }

        #endregion

        #region Rule-bearing classification sets

        private void ColourClassifications() {
            /// Colour the classifications that cannot work.
            try {
                // Position 0 is the name and position 1 the colour name. The count includes the
                // row itself, so a unique name gives 1. For names "A", "B", "A" the colours become
                // Red, White, Red.
                foreach (ObservableCollection<string> defaultClassification in DefaultClassifications) {
                    if (DefaultClassifications.Where(fn => fn[0] == defaultClassification[0]).Count() == 1) {
                        defaultClassification[1] = "White";
                    } else {
                        defaultClassification[1] = "Red";
                    }
                }
                // The rule checks run after the duplicate pass and write to positions 3 and 4, so
                // a row can carry both a duplicate colour and a rule error.
                ColourCalculatedClassifications();
            } catch (Exception Ex) {
                MainWindow.SharedApp.ProcessError(Ex);
            }
        }

        // Pre-build a list of CalculatedClassification instances and pre-calculate
        // which calculated classifications will fail because they would have to use
        // a classification that hasn't been calculated yet at the point at which they'll
        // be calculated.
        private void ColourCalculatedClassifications() {
            // Only rows with more than four entries and non-blank rule text in position 2 get a
            // CalculatedClassification. Each one is paired with its row object so that results can
            // be mapped back to the row.
            var calculated =
                DefaultClassifications.Where(row => row.Count > 4 && !string.IsNullOrWhiteSpace(row[2]))
                    .Select(row => (
                        row,
                        new CalculatedClassification(row[0], row[2])

                    )).ToList();
            // The returned order is discarded here. Only the list of classifications that fail is
            // used.
            CalculatedClassification.CalculationOrder(
                calculated.Select(c => c.Item2),
                out List<CalculatedClassification> failing
            );
            // Great, we have a list of those that fail, now we need to display the errors.
            foreach (var row in DefaultClassifications.Where(row => row.Count > 4)) {
                // A row without rule text has no pair, so FirstOrDefault returns the default
                // tuple, whose Item2 is null. That row gets no error, which resets it to White
                // with an empty message.
                var calculation = calculated.FirstOrDefault(c => c.row == row);
                string hasError = string.Empty;
                if (calculation.Item2 != null) {
                    // A parse error takes priority over an ordering failure, so an invalid rule
                    // shows its own Error text and never the circular message.
                    if (!calculation.Item2.IsValid) {
                        hasError = calculation.Item2.Error;
                    } else if (failing.Contains(calculation.Item2)) {
                        // The message lists only those headings tested by the rule that are names
                        // of rule-bearing classifications, because plain classifications need no
                        // calculation.
                        hasError = $"Circular: it tests {string.Join(", ", calculation.Item2.Headings().Where(h => calculated.Any(c => c.Item2.Name == h)))}, which cannot be calculated before it";
                    }
                }
                // An empty error string gives White and no message. Any error gives Orange and
                // text made of the localised "Rule" and "Error" words followed by the error.
                string colour = hasError.Length == 0 ? "White" : "Orange";
                string text = hasError.Length == 0 ? string.Empty : $"{SpannerLanguage.Rule} {SpannerLanguage.Error}: {hasError}";
                // Setting an ObservableCollection item raises a Replace notification even when the
                // value is equal. Writing only on change avoids refreshing bindings on every lost
                // focus.
                if (row[3] != colour) {
                    row[3] = colour;
                }
                if (row[4] != text) {
                    row[4] = text;
                }
            }
        }

        private void JellyButton_AddClassification_Click(object sender, RoutedEventArgs e) {
            /// Add a new ClassificationObj to the list
            try {
                // The loop finds the smallest unused number for the localised prefix. If names
                // "Classification 1" and "Classification 2" exist, the new row is named
                // "Classification 3". If only "Classification 2" exists, the new name reuses 1.
                int s = 1;
                string preTxt = SpannerLanguage.Classification;
                while (DefaultClassifications.Any(fn => fn[0] == $"{preTxt} {s}")) {
                    s++;
                }
                DefaultClassifications.Add(ClassificationRow($"{preTxt} {s}", ""));
            } catch (Exception Ex) {
                MainWindow.SharedApp.ProcessError(Ex);
            }
        }

        private void TextBox_Classifications_LostFocus(object sender, RoutedEventArgs e) {
            /// Refresh classification results
            try {
                // Checking on lost focus validates names and rules once editing of a field ends,
                // rather than on every keystroke.
                ColourClassifications();
            } catch (Exception Ex) {
                MainWindow.SharedApp.ProcessError(Ex);
            }
        }

        private void Button_MoveClassification_Click(object sender, RoutedEventArgs e) {
            /// Move a preset up or down in priority.
            try {
                if (sender is Button) {
                    Button clickedButton = sender as Button;
                    if (clickedButton.DataContext is ObservableCollection<string> && clickedButton.Tag is string) {
                        string direction = (string)clickedButton.Tag;
                        ObservableCollection<string> selectedPreset = (clickedButton.DataContext as ObservableCollection<string>);
                        int index = DefaultClassifications.IndexOf(selectedPreset);
                        // The Tag names the direction, "Up" or "Down". Up needs an index above 0
                        // and Down needs an index below the last, so rows at either end stay put.
                        if (index > 0 && direction == "Up") {
                            // Move up.
                            DefaultClassifications.Remove(selectedPreset);
                            DefaultClassifications.Insert(index - 1, selectedPreset);
                        } else if (index < DefaultClassifications.Count - 1 && direction == "Down") {
                            // Move down.
                            DefaultClassifications.Remove(selectedPreset);
                            // After Remove, the later items shift down by one. So for [A, B, C],
                            // moving B down removes it to give [A, C], and inserting at 2 gives
                            // [A, C, B].
                            DefaultClassifications.Insert(index + 1, selectedPreset);
                        }
                    }
                }
            } catch (Exception Ex) {
                MainWindow.SharedApp.ProcessError(Ex);
            }
        }

        private void Button_DeleteClassification_Click(object sender, RoutedEventArgs e) {
            /// Delete a ClassificationObj
            try {
                // A delete is ignored while only one classification exists, so the list never
                // becomes empty through this button.
                if (sender is Button && DefaultClassifications.Count > 1) {
                    Button clickedButton = sender as Button;
                    if (clickedButton.DataContext is ObservableCollection<string>) {
                        ObservableCollection<string> fine = clickedButton.DataContext as ObservableCollection<string>;
                        if (DefaultClassifications.Contains(fine)) {
                            DefaultClassifications.Remove(fine);
                        }
                    }
                }
            } catch (Exception Ex) {
                MainWindow.SharedApp.ProcessError(Ex);
            }
        }

        #endregion

        #region Rule-bearing presets.

        private void Button_DeletePresetElement_Click(object sender, RoutedEventArgs e) {
            /// Delete a PresetElement.
            try {
                if (sender is Button && (sender as Button).DataContext is PresetObj.PresetElement) {
                    PresetObj.PresetElement preset = (sender as Button).DataContext as PresetObj.PresetElement;
                    // Each element holds a reference to its owning PresetObj, so it can remove
                    // itself from that preset's Presets list without searching other presets.
                    preset.Preset.Presets.Remove(preset);
                }
            } catch (Exception Ex) {
                MainWindow.SharedApp.ProcessError(Ex);
            }
        }

        private void Button_AddPresetElement_Click(object sender, RoutedEventArgs e) {
            /// Add a new PresetElement
            try {
                if (sender is Button) {
                    Button clickedButton = sender as Button;
                    if (clickedButton.DataContext is PresetObj) {
                        PresetObj preset = clickedButton.DataContext as PresetObj;
                        // The element is built with its owner so that later delete and move
                        // handlers can reach the owning list. A new element starts on the Height
                        // property with an empty value.
                        PresetObj.PresetElement temp = new PresetObj.PresetElement(preset);
                        temp.PropertyField = "Height";
                        temp.Val = string.Empty;
                        preset.Presets.Add(temp);
                    }
                }
            } catch (Exception Ex) {
                MainWindow.SharedApp.ProcessError(Ex);
            }
        }

        private void ComboBox_Preset_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            /// Reset the value after changing the property type.
            try {
                // RemovedItems is empty when the first selection is made on load, so a stored
                // value survives loading. The value is cleared only when the user replaces a
                // previous property, because the old value's format may not suit the new property.
                if (e.RemovedItems.Count > 0 && sender is ComboBox) {
                    ComboBox clickedBox = sender as ComboBox;
                    if (clickedBox.DataContext is PresetObj.PresetElement) {
                        (clickedBox.DataContext as PresetObj.PresetElement).Val = string.Empty;
                    }
                }
            } catch (Exception Ex) {
                MainWindow.SharedApp.ProcessError(Ex);
            }
        }

        private void TextBox_Preset_LostFocus(object sender, RoutedEventArgs e) {
            /// Validate the preset value
            try {
                if (sender is TextBox) {
                    TextBox clickedBox = sender as TextBox;
                    if (clickedBox.DataContext is PresetObj.PresetElement) {
                        PresetObj.PresetElement el = clickedBox.DataContext as PresetObj.PresetElement;
                        // The branch order matters. The specific property names are tested first,
                        // and anything left over falls through to a reflection lookup on the
                        // preset type. Input that cannot be understood stores an empty value.
                        if (el.PropertyField == "Slope" || el.PropertyField.Contains("Angle")) {
                            // Set Angle.
                            if (double.TryParse(clickedBox.Text.Replace("°", string.Empty), out double angle)
                                && angle >= -2147483d
                                && angle <= 2147483d) {
                                // Angles are stored in hundredths of a degree. For example,
                                // "12.5°" becomes 1250 and is stored. "-95" becomes -9500, which
                                // lies outside ±9000, so the value is cleared.
                                int deg = (int)Math.Round(angle * 100);
                                if (el.PropertyField == "Slope"
                                    && deg >= -4500 && deg <= 4500) {
                                    el.Val = deg.ToString();
                                } else if (deg >= -9000 && deg <= 9000) {
                                    el.Val = deg.ToString();
                                } else {
                                    el.Val = string.Empty;
                                }
                            } else {
                                el.Val = string.Empty;
                            }
                        } else if (el.PropertyField == "Flow" && !PresetPallets.Contains(el.Preset)) {
                            // The text is matched against English keywords and their localised
                            // forms, but the stored value is always the English token. The tests
                            // run in order, so "spread" or "even" wins over any later keyword in
                            // the same text.
                            string work = clickedBox.Text.ToLower();
                            if (work.Contains("even")
                                || work.Contains(SpannerLanguage.Even.ToLower())
                                || work.Contains("spread")
                                || work.Contains(SpannerLanguage.Spread.ToLower())) {
                                el.Val = "Spread Even";
                            } else if (work.Contains("facings")
                                || work.Contains(SpannerLanguage.Facings.ToLower())) {
                                el.Val = "Facings";
                            } else if (work.Contains("manual")
                                || work.Contains(SpannerLanguage.Manual.ToLower())) {
                                el.Val = "Manual";
                            } else if ((work.Contains("left")
                                || work.Contains(SpannerLanguage.Left.ToLower()))
                                && (work.Contains("right")
                                || work.Contains(SpannerLanguage.Right.ToLower()))) {
                                // When both directions appear, the one written first decides. For
                                // "right to left", "right" is found at 0 and "left" at 9, giving
                                // "Right to Left".
                                int left = work.Contains("left") ? work.IndexOf("left") : work.IndexOf(SpannerLanguage.Left.ToLower());
                                int right = work.Contains("right") ? work.IndexOf("right") : work.IndexOf(SpannerLanguage.Right.ToLower());
                                el.Val = right < left ?
                                    "Right to Left"
                                    : "Left to Right";
                            } else if (work.Contains("right") || work.Contains(SpannerLanguage.Right.ToLower())) {
                                el.Val = "Right to Left";
                            } else {
                                // If no keyword is recognised, the value becomes "Left to Right",
                                // so Flow for non-pallet presets is never left empty.
                                el.Val = "Left to Right";
                            }
                        } else if (el.PropertyField == "XOffset") {
                            // Set XOffset.
                            Int64 x = SpannerApp.PhysicalMeasurementToSpannerMeasurement(clickedBox.Text);
                            // XOffset is handled by name before the reflection fallback, whatever
                            // the preset type. The typed measurement is converted to an Int64 and
                            // stored as its string.
                            el.Val = x.ToString();
                        } else if (el.PropertyField == "FittingType" && PresetPegboards.Contains(el.Preset)) {
                            // Spaces are removed and the text is lowercased before comparing, so
                            // "Double Row" and "doublerow" both give "Pegboard Multi". FittingType
                            // on presets that are not pegboards falls through to the later
                            // branches.
                            string work = clickedBox.Text.ToLower().Replace(" ", string.Empty);
                            if (work == "pegboardmulti" || work == "doublerowtype" || work == "doublerow") {
                                el.Val = "Pegboard Multi";
                            } else if (clickedBox.Text.Contains(" ")) {
                                // Join the words translated back from the display language.
                                string first = string.Concat(clickedBox.Text
                                    .Split(" ")
                                    .Where(s => s.Length > 0)
                                    .Select(s => SpannerApp.LanguageSubstituteBack(s)))
                                    .ToLower();
                                if (first.StartsWith("doublerow") || first == "PegboardMulti".ToLower()) {
                                    el.Val = "Pegboard Multi";
                                } else {
                                    el.Val = "Pegboard";
                                }
                            } else {
                                el.Val = "Pegboard";
                            }
                        } else if (el.PropertyField == "Locate" || el.PropertyField == "Flow") {
                            // Flow for pallet presets reaches this branch because the earlier Flow
                            // branch excludes PresetPallets. Each space-separated word is
                            // translated back, and the words are rejoined with single spaces.
                            el.Val = string.Join(" ",
                                clickedBox.Text
                                .Split(" ").Select(fn => SpannerApp.LanguageSubstituteBack(fn)));
                        } else if (el.PropertyField == nameof(AppObj.Layout.Dimension)) {
                            // Dimension is stored the same way as Locate: each word is translated
                            // back and the words are rejoined with spaces.
                            el.Val = string.Join(" ",
                                clickedBox.Text
                                .Split(" ").Select(fn => SpannerApp.LanguageSubstituteBack(fn)));
                        } else if (el.PropertyField.Contains("Colour")) {
                            try {
                                // Input that WPF cannot parse as a colour throws, and the outer
                                // catch stores an empty value.
                                Color col = (Color)ColorConverter.ConvertFromString(clickedBox.Text);
                                // The candidate names are the KnownColor enum fields, minus any
                                // name that is also a SystemColors property. This leaves only the
                                // named, non-system colours.
                                IEnumerable<string> knownCols = typeof(System.Drawing.KnownColor).GetFields().Where(fn => fn.FieldType.Name == nameof(System.Drawing.KnownColor)).Select(fn => fn.Name);
                                string[] sysFlds = typeof(System.Drawing.SystemColors)
                                        .GetProperties()
                                        .Select(fn => fn.Name)
                                        .ToArray();
                                string[] knownColours = knownCols.Where(fn => !sysFlds.Contains(fn)).ToArray();
                                Dictionary<Color, string> knownValues = new Dictionary<Color, string>();
                                for (int i = 0; i < knownColours.Length; i++) {
                                    // Add throws when a second name maps to a colour already in
                                    // the dictionary, and ConvertFromString throws for a name WPF
                                    // does not know. Skipping these keeps the first name found for
                                    // each colour.
                                    try {
                                        knownValues.Add((Color)ColorConverter.ConvertFromString(knownColours[i]), knownColours[i]);
                                    } catch {
                                        continue;
                                    }
                                }
                                // A colour with a known name is stored by that name, so
                                // "#FFFF0000" becomes "Red". Any other colour is stored as its
                                // "#AARRGGBB" text, such as "#FF123456".
                                if (knownValues.ContainsKey(col)) {
                                    el.Val = knownValues[col];
                                } else {
                                    el.Val = col.ToString();
                                }
                            } catch {
                                el.Val = string.Empty;
                            }
                        } else {
                            // Find the suitable Preset Type.
                            PropertyInfo[] props = el.Preset.PresetType.GetProperties();
                            if (props.Any(fn => fn.Name == el.PropertyField)) {
                                PropertyInfo val = props.First(fn => fn.Name == el.PropertyField);
                                if (val.PropertyType.FullName == "System.Int64") {
                                    // Set measurement.
                                    Int64 x = SpannerApp.PhysicalMeasurementToSpannerMeasurement(clickedBox.Text);
                                    el.Val = x.ToString();
                                } else if (val.PropertyType.FullName == "System.Boolean") {
                                    // bool.TryParse accepts "true" and "false" in any case. "y"
                                    // and "n" are also accepted, and any other text stores an
                                    // empty value.
                                    if (bool.TryParse(clickedBox.Text, out bool bl)) {
                                        el.Val = bl.ToString();
                                    } else if (clickedBox.Text.ToLower() == "true"
                                        || clickedBox.Text.ToLower() == "y") {
                                        el.Val = true.ToString();
                                    } else if (clickedBox.Text.ToLower() == "false"
                                        || clickedBox.Text.ToLower() == "n") {
                                        el.Val = false.ToString();
                                    } else {
                                        el.Val = string.Empty;
                                    }
                                } else if (val.PropertyType.FullName == "System.String") {
                                    el.Val = clickedBox.Text;
                                } else if (val.PropertyType.FullName == "System.Int32") {
                                    // An Int32 property stores the parsed number re-formatted, or
                                    // an empty value if parsing fails. Property types not listed
                                    // here also store an empty value.
                                    el.Val = int.TryParse(clickedBox.Text, out int n) ? n.ToString() : string.Empty;
                                } else {
                                    el.Val = string.Empty;
                                }
                            } else {
                                // A PropertyField that names no property of the preset type stores
                                // an empty value.
                                el.Val = string.Empty;
                            }
                        }
                    }
                }
            } catch (Exception Ex) {
                MainWindow.SharedApp.ProcessError(Ex);
            }
        }

        private void Button_MovePresetElement_Click(object sender, RoutedEventArgs e) {
            /// Move a preset up or down in priority.
            try {
                if (sender is Button) {
                    Button clickedButton = sender as Button;
                    if (clickedButton.Tag is string && clickedButton.DataContext is PresetObj.PresetElement) {
                        PresetObj.PresetElement selectedPreset = (clickedButton.DataContext as PresetObj.PresetElement);
                        string direction = (string)clickedButton.Tag;
                        int index = selectedPreset.Preset.Presets.IndexOf(selectedPreset);
                        // Uses the same Remove-then-Insert step as the classification move, but
                        // within the owning preset's Presets list, with the same guards at both
                        // ends.
                        if (direction == "Up" && index > 0) {
                            // Move up.
                            selectedPreset.Preset.Presets.Remove(selectedPreset);
                            selectedPreset.Preset.Presets.Insert(index - 1, selectedPreset);
                        } else if (direction == "Down" && index < selectedPreset.Preset.Presets.Count - 1) {
                            // Move down.
                            selectedPreset.Preset.Presets.Remove(selectedPreset);
                            selectedPreset.Preset.Presets.Insert(index + 1, selectedPreset);
                        }
                    }
                }
            } catch (Exception Ex) {
                MainWindow.SharedApp.ProcessError(Ex);
            }
        }

        #endregion
    }
}
