/*
 * Handles edits in the planograms window for two kinds of row object, GLBObj entries and BlockObj
 * blocks, and sends each accepted change to a web service. UI event handlers read the edited
 * control and its bound object, validate or convert the input, then call an async updater. The
 * updater builds a form-encoded POST to the vrPlanograms setting URL plus an endpoint path.
 * Updaters write the new value to the object only when the response is successful, on the
 * dispatcher thread. When input is rejected or a request fails, the handlers raise a
 * property-changed notification so the binding reloads the old value. Wait is set before each
 * request and reset at the end whenever the wait field is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Spanner2 {
    /// <summary>
    /// Interaction logic for VRPlanograms.xaml
    /// </summary>
    public partial class VRPlanograms : Window {

        /// <summary>
        /// Runs when a GLBObj row's text box loses focus. It finds the bound property through the
        /// binding's resolved source name and reflection, so one handler serves every text column.
        /// Double columns need parseable text, and string columns are sent only when the trimmed
        /// text differs from the current value. Rejected input is reverted by raising property
        /// changed for that name rather than by setting the text.
        /// </summary>
        private void TextBox_Planograms_LostFocus(object sender, RoutedEventArgs e) {
            try {
                if (sender is TextBox tb && tb.DataContext is GLBObj glb) {
                    if (tb.GetBindingExpression(TextBox.TextProperty) is System.Windows.Data.BindingExpression be) {
                        if (!string.IsNullOrEmpty(be.ResolvedSourcePropertyName)) {
                            var propInfo = typeof(GLBObj).GetProperty(be.ResolvedSourcePropertyName);
                            if (propInfo != null) {
                                var z = propInfo.GetValue(glb);
                                // For numbers, text that does not parse, such as an empty box, is
                                // reverted; a parsed value goes to the updater as the raw text,
                                // which parses it again.
                                if (z is double) {
                                    var before = (double)z;
                                    if (double.TryParse(tb.Text, out var after)) {
                                        _ = UpdatePlanogramsProperty(glb, propInfo, tb.Text);
                                    } else {
                                        glb.CallPropertyChanged(be.ResolvedSourcePropertyName);
                                    }
                                } else if (tb.Text.Trim() != (string)z) {
                                    // A password must be empty or 4 to 24 characters after
                                    // trimming. For example "abc" (3) or a 25-character entry
                                    // reverts and stops here, while an empty string passes and is
                                    // sent.
                                    if (be.ResolvedSourcePropertyName == "Password") {
                                        if ((tb.Text.Trim().Length > 0 && tb.Text.Trim().Length < 4) || tb.Text.Trim().Length > 24) {
                                            glb.CallPropertyChanged(be.ResolvedSourcePropertyName);
                                            return;
                                        }
                                    }
                                    if (be.ResolvedSourcePropertyName == "VisibleTo") {
                                        //Validate for emails here:
                                        string emailsString = string.Join(" ", tb.Text.Trim().Split(" ").Where(s => !string.IsNullOrEmpty(s) && ToolkitFunctions.IsValidEmail(s)));
                                        _ = UpdatePlanogramsProperty(glb, propInfo, emailsString);
                                    } else {
                                        _ = UpdatePlanogramsProperty(glb, propInfo, tb.Text.Trim());
                                    }
                                }
                            }
                        }
                    } else if (tb.Tag is string && (string)tb.Tag == "Password") {//edge case: enter password and tab off in same  instant: LOSTFOCUS -> Text updates
                        if (glb.Password != tb.Text) {
                            if (tb.Text.Length == 0 || (tb.Text.Length >= 4 && tb.Text.Length <= 24)) {
                                _ = UpdatePlanogramsProperty(glb, typeof(GLBObj).GetProperty("Password"), tb.Text);
                            }
                        }
                        // Restores the Text binding to Password so later edits take the main
                        // branch again, then raises property changed so the box shows the current
                        // stored value.
                        var bd = new System.Windows.Data.Binding("Password") { Source = glb };
                        tb.SetBinding(TextBox.TextProperty, bd);
                        glb.CallPropertyChanged("Password");
                    }
                }
            } catch (Exception ex) {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
        /// <summary>
        /// Sends one GLBObj property change to the changeglb endpoint and, on success, writes it to
        /// the object. The form always carries ins, g and code, plus col with a one-letter column
        /// code and to with the outgoing value. String columns pass the value through En first, and
        /// double columns send all six coordinates together.
        /// </summary>
        private async Task UpdatePlanogramsProperty(GLBObj glb, System.Reflection.PropertyInfo propertyInfo, string newvalue) {
            try {
                string apiUpdateGLBValue = Spanner2.Properties.Settings.Default.vrPlanograms + "/changeglb";
                var dic = new Dictionary<string, string> { { "ins", Installation }, { "g", Spanner2.Properties.Settings.Default.guid }, { "code", glb.ID } };

                // testvalue is the outgoing to value; null means the change is not sent.
                string? testvalue;
                if (propertyInfo.PropertyType == typeof(string)) {
                    switch (propertyInfo.Name) {
                        case "Description":
                            dic.Add("col", "D");
                            testvalue = ToolkitFunctions.En(newvalue, true, Spanner2.Properties.Settings.Default.guid);
                            break;
                        case "Password":
                            dic.Add("col", "P");
                            testvalue = ToolkitFunctions.En(newvalue, true, Spanner2.Properties.Settings.Default.guid);
                            break;
                        case "VisibleTo":
                            dic.Add("col", "L");
                            // VisibleTo is reduced to emails that pass the check, then cut to a
                            // length budget before being passed through En.
                            List<string> cats = [.. newvalue.Split(" ").Where(s => ToolkitFunctions.IsValidEmail(s))];
                            var emSz = cats.Select(s => new { e = s, s = s.Length }).ToList();
                            // c is the length of the space-joined string up to and including this
                            // email: the earlier lengths, plus one space for each of the n earlier
                            // emails, plus this length. For lengths 10, 12 and 8 this gives c =
                            // 10, 23 and 32.
                            var eml = emSz.Select((x, n) => new { e = x.e, s = x.s, c = emSz.Where((x, n2) => n2 < n).Sum(x => x.s) + n + x.s }).ToList();
                            // Because c only grows, the filter keeps the leading emails whose
                            // joined text fits in 375 characters and drops every one from the
                            // first that does not.
                            var t1 = string.Join(" ", eml.Where(fn => fn.c <= 375).Select(fn => fn.e));
                            // newvalue is replaced so that on success the object stores the cut
                            // list, not what was typed.
                            newvalue = t1;
                            if (!string.IsNullOrEmpty(t1)) {
                                testvalue = ToolkitFunctions.En(t1, true, Spanner2.Properties.Settings.Default.guid);
                                // An encoded value longer than 500 characters is not sent, and
                                // neither is an empty list.
                                if (testvalue.Length > 500) { testvalue = null; }
                            } else { testvalue = null; }
                            break;
                        default:
                            // Other string properties are not sent; they fall through to the
                            // revert below.
                            testvalue = null;
                            break;
                    }
                    // Unsent changes are reverted by refreshing the binding on the UI thread. Wait
                    // is reset here because the early return skips the reset at the end.
                    if (testvalue == null) { Application.Current.Dispatcher.Invoke(() => glb.CallPropertyChanged(propertyInfo.Name)); if (wait) { Wait = false; } return; }



                    dic.Add("to", testvalue);


                    Wait = true;
                    // The object changes only after the server accepts the change; on any other
                    // status the binding is refreshed so the box shows the old value again.
                    using (HttpResponseMessage response = await App.WebClient.PostAsync(apiUpdateGLBValue, new FormUrlEncodedContent(dic))) {
                        if (response.IsSuccessStatusCode) {
                            Application.Current.Dispatcher.Invoke(() => {
                                propertyInfo.SetValue(glb, newvalue);
                            });
                        } else {
                            Application.Current.Dispatcher.Invoke(() => glb.CallPropertyChanged(propertyInfo.Name));
                            string responseContentString = await response.Content.ReadAsStringAsync();
                        }
                    }
                } else {
                    if (double.TryParse(newvalue, out double newDouble)) {


                        // Coordinates are sent as a set: all six current values in this fixed
                        // order, with the edited one replaced. A property name outside the list
                        // gives index -1, which makes the indexer throw and ends in the catch
                        // below without a request.
                        List<double> vs = [glb.X, glb.Y, glb.Z, glb.X2, glb.Y2, glb.Z2];
                        var names = new List<string>() { "X", "Y", "Z", "X2", "Y2", "Z2" };
                        var col = names.IndexOf(propertyInfo.Name);
                        vs[col] = newDouble;
                        // Each double becomes 8 bytes, so the six make 48 bytes and a 64-character
                        // Base64 string; because 48 is divisible by 3, there is no padding.
                        var str = Convert.ToBase64String(vs.SelectMany(d => BitConverter.GetBytes(d)).ToArray());
                        // Padding is removed and / and + become _ and -, so the string holds only
                        // letters, digits, _ and -.
                        str = str.Replace("=", string.Empty).Replace("/", "_").Replace("+", "-");
                        dic.Add("col", "S");
                        dic.Add("to", str);

                        Wait = true;
                        using (HttpResponseMessage response = await App.WebClient.PostAsync(apiUpdateGLBValue, new FormUrlEncodedContent(dic))) {
                            if (response.IsSuccessStatusCode) {
                                Application.Current.Dispatcher.Invoke(() => {
                                    propertyInfo.SetValue(glb, newDouble);
                                });
                            } else {
                                Application.Current.Dispatcher.Invoke(() => glb.CallPropertyChanged(propertyInfo.Name));
                            }
                        }
                    } else {
                        // Text that does not parse, including an empty box, leaves the object
                        // unchanged and refreshes the binding.
                        Application.Current.Dispatcher.Invoke(() => glb.CallPropertyChanged(propertyInfo.Name));
                        //Happens when cleared...
                    }
                }
            } catch {
            }
            // Reached after success, after a rejected response and after a swallowed exception.
            // Every path except the early return above ends here, and that return resets Wait
            // itself.
            if (wait) { Wait = false; }
        }

        /// <summary>
        /// Opens the link target through the shell, so the system's default handler for that URI
        /// receives it, and marks the routed event handled so it stops here.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e) {
            try {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo {
                    FileName = e.Uri.AbsoluteUri,
                    UseShellExecute = true
                });
                e.Handled = true;
            } catch (Exception ex) {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }


        /// <summary>
        /// Lowercases the password text and removes any character outside the allowed set as the
        /// user types. Assigning Text moves the caret, so the old caret index is restored, clamped
        /// to the new length; typing "AB#" with the caret at 3 leaves "ab" and the caret at 2.
        /// </summary>
        private void TextBox_Password_TextChanged(object sender, TextChangedEventArgs e) {
            try {
                if (sender is TextBox tb) {
                    int c = tb.SelectionStart;
                    string allowed = "abcdefghijklmnopqrstuvwxyz0123456789-_~$!";
                    tb.Text = new string(tb.Text.ToLower().Where(c => allowed.Contains(c)).ToArray());
                    tb.SelectionStart = Math.Max(0, Math.Min(tb.Text.Length, c));
                }
            } catch (Exception ex) {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Deletes the planogram bound to the clicked button's row.
        /// </summary>
        private void Button_DeletePlanogram_Click(object sender, RoutedEventArgs e) {
            try {
                if (sender is Button bu && bu.DataContext is GLBObj glb) {
                    DeletePlanogram(glb);
                }
            } catch (Exception ex) {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Posts the delete to deleteglb with usr, code and guid. The object is removed from GLBs
        /// on the UI thread only when the response is successful; any other status leaves the list
        /// unchanged and shows no message.
        /// </summary>
        private async Task DeletePlanogram(GLBObj glb) {
            try {
                var apiDelete = Spanner2.Properties.Settings.Default.vrPlanograms + "/deleteglb";
                var dict = new Dictionary<string, string> {
                    { "usr", Installation },
                    { "code", glb.ID },
                    { "guid", Spanner2.Properties.Settings.Default.guid }
                };
                Wait = true;
                using (HttpResponseMessage response = await App.WebClient.PostAsync(apiDelete, new FormUrlEncodedContent(dict))) {
                    if (response.IsSuccessStatusCode) {
                        string responseBody = await response.Content.ReadAsStringAsync();
                        _ = Application.Current.Dispatcher.Invoke(() => GLBs.Remove(glb));
                    }
                }
            } catch (Exception ex) {
                MainWindow.SharedApp.ProcessError(ex);
            }
            if (wait) { Wait = false; }
        }

        private void JellyButton_NewBlock_Click(object sender, RoutedEventArgs e) {
            try {
                _ = PostNewBlock();
            } catch (Exception ex) {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Creates a block on the server and adds it to Blocks once the server accepts it. The
        /// description, colour and size are passed through En, and the installation is sent under
        /// code alongside a repeatable hash of the guid setting.
        /// </summary>
        private async Task PostNewBlock() {
            try {
                var newBlockDesc = SpannerLanguage.Untitled + " " + SpannerLanguage.Block;
                // Picks a default name that is unique, ignoring case. With base name B, B is used
                // if free; otherwise the smallest number from 1 that is not taken is appended, so
                // if B and "B 1" exist the new one is "B 2".
                if (Blocks.Any(bl => string.Equals(bl.Description, newBlockDesc, StringComparison.OrdinalIgnoreCase))) {
                    var i = 1;
                    while (Blocks.Any(bl => string.Equals(bl.Description, newBlockDesc + " " + i.ToString(), StringComparison.OrdinalIgnoreCase))) {
                        ++i;
                    }
                    newBlockDesc = SpannerLanguage.Untitled + " " + SpannerLanguage.Block + " " + i.ToString();
                }
                // The ID is 11 random characters in lower case, made here so the local BlockObj
                // and the request share it.
                var newID = ToolkitFunctions.RandUpperSafeString(11).ToLower();
                var hash = ToolkitFunctions.GetRepeatableHashCode(Spanner2.Properties.Settings.Default.guid);
                var eInstallation = ToolkitFunctions.En(Installation, true, Spanner2.Properties.Settings.Default.guid);
                // The block object is built before the request so its default Size can be sent; it
                // joins Blocks only on success.
                var newBlock = new BlockObj(this) { Description = newBlockDesc, ID = newID, IsMine = true };
                var dic = new Dictionary<string, string> {
                    { "hash", hash.ToString() },
                    { "code", eInstallation },
                    { "id", newID },
                    { "desc", ToolkitFunctions.En(newBlockDesc, true, Spanner2.Properties.Settings.Default.guid) },
                    { "colour", ToolkitFunctions.En("#708090", true, Spanner2.Properties.Settings.Default.guid) },
                    { "size", ToolkitFunctions.En(newBlock.Size, true, Spanner2.Properties.Settings.Default.guid) }
                };
                var apiUrl3 = Spanner2.Properties.Settings.Default.vrPlanograms + "/newblock";
                Wait = true;
                using (HttpResponseMessage response = await App.WebClient.PostAsync(apiUrl3, new FormUrlEncodedContent(dic))) {
                    // On any other status an error message is shown and the new block is dropped;
                    // exceptions are swallowed by the catch below.
                    if (response.IsSuccessStatusCode) {
                        Blocks.Add(newBlock);
                    } else {
                        MessageBox.Show(SpannerLanguage.Error);
                    }
                }
            } catch {
            }
            if (wait) { Wait = false; }
        }

        /// <summary>
        /// Handles edits to a block's text boxes. Double columns accept a length with units,
        /// converted through PhysicalMeasurementToSpannerMeasurement and divided by 1,000,000, or a
        /// bare number with any m characters removed. Zero, negative or unparseable values are
        /// reverted, and string columns are sent trimmed only when they differ.
        /// </summary>
        private void TextBox_Block_LostFocus(object sender, RoutedEventArgs e) {
            try {
                if (sender is TextBox tb && tb.DataContext is BlockObj bl) {
                    if (tb.GetBindingExpression(TextBox.TextProperty) is System.Windows.Data.BindingExpression bind) {
                        var propInfo = typeof(BlockObj).GetProperty(bind.ResolvedSourcePropertyName);
                        if (propInfo != null) {
                            if (propInfo.PropertyType == typeof(double)) {
                                double d = double.NaN;
                                // Any of mm, cm, in, ', ft or " marks the text as a measurement
                                // with units.
                                if (tb.Text.Contains("mm") || tb.Text.Contains("cm") || tb.Text.Contains("in") || tb.Text.Contains('\'') || tb.Text.Contains("ft") || tb.Text.Contains('"')) {
                                    d = MainWindow.SharedApp.PhysicalMeasurementToSpannerMeasurement(tb.Text) / 1000000;
                                } else {
                                    // A failed parse sets d to 0, which the check below rejects;
                                    // "2.5m" becomes 2.5, while "abc" becomes 0 and is reverted.
                                    double.TryParse(tb.Text.Replace("m", string.Empty), out d);
                                }
                                if (double.IsNaN(d) || d <= 0) {
                                    bl.CallPropertyChanged(bind.ResolvedSourcePropertyName);
                                } else {
                                    // The value is passed as text and parsed again by
                                    // ChangeBlockValue.
                                    _ = ChangeBlockValue(bl, bind.ResolvedSourcePropertyName, d.ToString());
                                }
                            } else {
                                var change = (string)propInfo.GetValue(bl);
                                if (tb.Text.Trim() != change) {
                                    _ = ChangeBlockValue(bl, bind.ResolvedSourcePropertyName, tb.Text.Trim());
                                }
                            }
                        }
                    }
                }
            } catch (Exception ex) {
                // On an exception the handler tries to revert the edited property. It reports the
                // error only when there is no bound object or binding to revert, or when the
                // revert itself throws.
                try {
                    if (sender is TextBox tb && tb.DataContext is BlockObj bl) {
                        if (tb.GetBindingExpression(TextBox.TextProperty) is System.Windows.Data.BindingExpression be) {
                            bl.CallPropertyChanged(be.ResolvedSourcePropertyName);
                        } else {
                            MainWindow.SharedApp.ProcessError(ex);
                        }
                    } else {
                        MainWindow.SharedApp.ProcessError(ex);
                    }
                } catch {
                    MainWindow.SharedApp.ProcessError(ex);
                }
            }
        }


        /// <summary>
        /// The comparison groups as (IsPrivate != IsChecked) == true. A request is made only when
        /// the box state differs from the block and the block is the user's own. In every other
        /// case the binding is refreshed so the checkbox is reloaded from the block.
        /// </summary>
        private void CheckBox_Blocks_Checking(object sender, RoutedEventArgs e) {
            try {
                if (sender is CheckBox cb && cb.DataContext is BlockObj bl) {
                    if (bl.IsPrivate != cb.IsChecked == true && bl.IsMine) {
                        _ = ChangeBlockValue(bl, "IsPrivate", (cb.IsChecked == true) ? "1" : "0");
                    } else {
                        bl.CallPropertyChanged("IsPrivate");
                    }
                }
            } catch (Exception ex) {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Sends the picked colour only when it differs from the block's current one, so a colour
        /// set from the block's own value makes no request.
        /// </summary>
        private void ColourPicker_ColourChanged(object sender, RoutedEventArgs e) {
            try {
                if (sender is ColourPicker cp && cp.DataContext is BlockObj bl) {
                    if (cp.Colour != bl.Colour) {
                        _ = ChangeBlockValue(bl, "Colour", cp.Colour);
                    }
                }
            } catch (Exception ex) {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Sends one block property change to changeblock and applies it locally on success. The
        /// form carries id, usr and g, then col and to for the property. Names the switch does not
        /// handle, and sizes that are not positive numbers, add neither key, so nothing is sent and
        /// the binding is refreshed instead.
        /// </summary>
        private async Task ChangeBlockValue(BlockObj block, string propertyName, string newValue) {
            try {
                string apiUrl = Spanner2.Properties.Settings.Default.vrPlanograms + "/changeblock";
                double newHeight = 0;
                string? eSize = null;

                var dict = new Dictionary<string, string> { { "id", block.ID }, { "usr", Installation }, { "g", Spanner2.Properties.Settings.Default.guid } };
                switch (propertyName) {
                    case "IsPrivate":
                        dict.Add("col", "P");
                        dict.Add("to", newValue);
                        break;
                    case "Colour":
                        dict.Add("col", "C");
                        dict.Add("to", ToolkitFunctions.En(newValue, true, Spanner2.Properties.Settings.Default.guid));
                        break;
                    case "Description":
                        dict.Add("col", "D");
                        dict.Add("to", ToolkitFunctions.En(newValue, true, Spanner2.Properties.Settings.Default.guid));
                        break;
                    case "Height":
                    case "Width":
                    case "Depth":
                        // Sizes are sent as a set: the three current values in Height, Width,
                        // Depth order with the edited one replaced, as 24 bytes of doubles in
                        // Base64 passed through En. newHeight holds the new value for whichever
                        // dimension is edited.
                        if (double.TryParse(newValue, out newHeight) && newHeight > 0) {
                            var names = new List<string>() { "Height", "Width", "Depth" };
                            var vs = block.sizeDoubles.ToList();
                            var col = names.IndexOf(propertyName);
                            vs[col] = newHeight;
                            eSize = ToolkitFunctions.En(Convert.ToBase64String(vs.SelectMany(d => BitConverter.GetBytes(d)).ToArray()), true, Spanner2.Properties.Settings.Default.guid);
                            dict.Add("col", "S");
                            dict.Add("to", eSize);
                        }
                        break;
                }

                // Both keys are present only when the switch accepted the property and its value.
                if (dict.ContainsKey("col") && dict.ContainsKey("to")) { 
                    Wait = true;
                    using (HttpResponseMessage response = await App.WebClient.PostAsync(apiUrl, new FormUrlEncodedContent(dict))) {
                        if (response.IsSuccessStatusCode) {
                            switch (propertyName) {
                                // IsPrivate is set directly from the "1" or "0" that was sent.
                                // Sizes update sizeDoubles at the matching index and then raise
                                // property changed, because the new size is kept in that array
                                // rather than set through the property.
                                case "IsPrivate":
                                    block.IsPrivate = newValue == "1";
                                    break;
                                case "Height":
                                    block.sizeDoubles[0] = newHeight;
                                    Application.Current.Dispatcher.Invoke(() => block.CallPropertyChanged(propertyName));
                                    break;
                                case "Width":
                                    block.sizeDoubles[1] = newHeight;
                                    Application.Current.Dispatcher.Invoke(() => block.CallPropertyChanged(propertyName));
                                    break;
                                case "Depth":
                                    block.sizeDoubles[2] = newHeight;
                                    Application.Current.Dispatcher.Invoke(() => block.CallPropertyChanged(propertyName));
                                    break;
                                default:
                                    // The remaining accepted names, Colour and Description, are
                                    // set by reflection with the plain value, not the encoded one
                                    // that was sent.
                                    var fi = typeof(BlockObj).GetProperty(propertyName);
                                    if (fi != null) {
                                        Application.Current.Dispatcher.Invoke(() => fi.SetValue(block, newValue));
                                    }
                                    break;
                            }
                        } else {
                            string responseBody = await response.Content.ReadAsStringAsync();
                            Application.Current.Dispatcher.Invoke(() => block.CallPropertyChanged(propertyName));
                        }
                    }
                } else {
                    Application.Current.Dispatcher.Invoke(() => block.CallPropertyChanged(propertyName));
                }
            } catch {
                // Any exception, including a failed request, reverts the edit through a binding
                // refresh.
                Application.Current.Dispatcher.Invoke(() => block.CallPropertyChanged(propertyName));
            }
            if (wait) { Wait = false; }
        }

        /// <summary>
        /// Prepares the block image context menu each time it opens. The Paste item is shown only
        /// when the clipboard holds an image. The Select submenu is rebuilt from Images with one
        /// entry per distinct image value, and each entry shows a preview of at most 200 by 90.
        /// </summary>
        private void ContextMenu_Blocks_Images_Opened(object sender, RoutedEventArgs e) {
            try {
                if (sender is ContextMenu cm && cm.DataContext is BlockObj) {
                    var mis = cm.Items.OfType<MenuItem>().Where(mi => mi.Tag is string s && s == "Paste").ToList();
                    if (mis.Count > 0) {
                        mis[0].Visibility = Clipboard.ContainsImage() ? Visibility.Visible : Visibility.Collapsed;
                    }
                    mis = cm.Items.OfType<MenuItem>().Where(mi => mi.Tag is string s && s == "Select").ToList();
                    if (mis.Count > 0) {
                        var miSelect = mis[0];
                        miSelect.Items.Clear();
                        // Grouping on Value merges keys that share an image into one item tagged
                        // with the first such key in Images' order; keys a and b with the same
                        // image give one item tagged a.
                        var kvp = Images.GroupBy(kvp => kvp.Value).Select(kvp => kvp.First()).ToList();
                        // With no images, the Select submenu is hidden rather than left empty.
                        if (kvp.Count == 0) {
                            miSelect.Visibility = Visibility.Collapsed;
                        } else {
                            miSelect.Visibility = Visibility.Visible;
                            foreach (var s in kvp) {
                                var miu = new MenuItem() { Tag = s.Key, Header = new Image() { MaxHeight = 90, MaxWidth = 200, Stretch = System.Windows.Media.Stretch.Uniform, Source = s.Value } };
                                miSelect.Items.Add(miu);
                            }
                        }
                    }
                }
            } catch (Exception ex) {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
    }
}
