/*
 * Manages the window's list of VR views and their owner tooltips, with each change sent to a
 * server whose base address is the vrPlanograms setting. Every request posts form fields that
 * identify the installation and the settings guid. Click and focus handlers do the local checks,
 * then start an async task without awaiting it. That task sets Wait while the request runs,
 * changes VRViews or the view object only when the server returns success, and clears Wait
 * afterwards. Handler errors go to ProcessError, while the async tasks drop their exceptions.
 */
namespace Spanner2
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Data;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Json;
    using System.Reflection;
    using System.Text.RegularExpressions;
    using System.Text.Json;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using IOPath = System.IO.Path;

    /// <summary>
    /// Interaction logic for VRPlanograms.xaml
    /// </summary>
    public partial class VRPlanograms : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Copies the URL of the item behind the clicked button to the clipboard. A
        /// PrimitiveGroupObj and a VRViewObj are tested separately, so either kind of row can share
        /// this handler.
        /// </summary>
        private void Button_CopyUrl_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button btn)
                {
                    if(btn.DataContext is PrimitiveGroupObj pgo)
                    {
                        Clipboard.SetText(pgo.Url);
                    }

                    if(btn.DataContext is VRViewObj vrv)
                    {
                        Clipboard.SetText(vrv.Url);
                    }
                }
            }

            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }

            return;

        }

        /// <summary>
        /// Builds a new view in memory with one floor, one ceiling and four walls (left, right,
        /// front, back), then hands it to PostNewView. The view appears in VRViews only after the
        /// server accepts it.
        /// </summary>
        private void JellyButton_NewView_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The view ID is nine random characters from RandUpperSafeString, lower-cased.
                string newid = ToolkitFunctions.RandUpperSafeString(9).ToLower();
                string newdesc = SpannerLanguage.New + " " + SpannerLanguage.View;

                // Numbering starts only when the plain name is taken. If "New View" and "New View
                // 1" both exist, num goes from 1 to 2 and the result is "New View 2". If only "New
                // View 1" exists, the plain name is used as it is.
                if (VRViews.Any(vrv => vrv.Description == newdesc))
                {
                    int num = 1;

                    while (VRViews.Any(vrv => vrv.Description == newdesc + " " + num.ToString()))
                    {
                        ++num;
                    }

                    newdesc += " " + num.ToString();
                }

                VRViewObj newvrView = new()
                {
                    ID = newid,
                    Description = newdesc,
                    Created = DateTime.Now,
                    Edited = DateTime.Now
                };

                // Element IDs begin with "-" and a kind marker, followed by eight random
                // lower-case characters. CloneView leaves IDs that start with "-" unchanged when
                // it copies a view.
                newvrView.Floors.Add(new ViewElement() 
                { 
                    ID = "-FLOOR-1" + ToolkitFunctions.RandUpperSafeString(8).ToLower(), 
                    Type = "Floor" 
                });

                newvrView.Ceilings.Add(new ViewElement() 
                { 
                    ID = "-CEILING-1" + ToolkitFunctions.RandUpperSafeString(8).ToLower(), 
                    Type = "Ceiling" 
                });

                newvrView.Walls.Add(new ViewElement()
                {
                    ID = "-WALL-1" + ToolkitFunctions.RandUpperSafeString(8).ToLower(),
                    Type = "Wall-Left"
                });

                newvrView.Walls.Add(new ViewElement()
                {
                    ID = "-WALL-1" + ToolkitFunctions.RandUpperSafeString(8).ToLower(),
                    Type = "Wall-Right"
                });

                newvrView.Walls.Add(new ViewElement()
                {
                    ID = "-WALL-1" + ToolkitFunctions.RandUpperSafeString(8).ToLower(),
                    Type = "Wall-Front"
                });

                newvrView.Walls.Add(new ViewElement()
                {
                    ID = "-WALL-1" + ToolkitFunctions.RandUpperSafeString(8).ToLower(),
                    Type = "Wall-Back"
                });

                // Not awaited, so the handler returns at once. Failures inside PostNewView are
                // dropped there and never reach ProcessError.
                _ = PostNewView(newvrView);
            }

            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }

            return;

        }

        /// <summary>
        /// Sends the new view's ID, description and element IDs to "/newview". On success it puts
        /// the view at the top of VRViews.
        /// </summary>
        private async Task PostNewView(VRViewObj vRView)
        {
            try
            {
                string url = Spanner2.Properties.Settings.Default.vrPlanograms + "/newview";

                // First() throws if Floors or Ceilings is empty. The empty catch below then ends
                // the method with no request and nothing added. Wall IDs are joined with single
                // spaces into one field.
                Dictionary<string, string> values = new()
                {
                    { "me",  Installation },
                    { "g",  Spanner2.Properties.Settings.Default.guid },
                    { "id", vRView.ID },
                    { "desc", vRView.Description},
                    { "floor", vRView.Floors.First().ID },
                    { "ceiling", vRView.Ceilings.First().ID },
                    { "walls", string.Join(" ", vRView.Walls.Select(w => w.ID)) }
                };

                // Wait is set just before the request, so a request that throws still reaches the
                // reset after the catch.
                Wait = true;

                using HttpResponseMessage? response = await App.WebClient.PostAsync(url, new FormUrlEncodedContent(values));

                // Only a success status adds the view. Any other status leaves VRViews as it was.
                if (response.IsSuccessStatusCode)
                {
                    // The insert is marshalled to the UI dispatcher because the collection is
                    // bound to the window.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        VRViews.Insert(0, vRView);
                        return;
                    });
                }

                else
                {
                    string res = await response.Content.ReadAsStringAsync();
                }
            }

            catch { }

            // Wait is cleared only when the wait field is still set. This runs after the catch,
            // whether the post succeeded, failed or threw.
            if(wait)
            {
                Wait = false;
            }

                return;
        }

        /// <summary>
        /// When an owner tooltip opens, works out which object it describes and starts a lookup.
        /// The StackPanel's Tag holds the object whose owner was last found, so opening the tooltip
        /// again on the same object sends no new request.
        /// </summary>
        private void ToolTip_OwnerInfo_Opened(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is ToolTip tt)
                {
                    if (tt.Content is StackPanel sp)
                    {
                        List<TextBlock> textBlocks = sp.Children.OfType<TextBlock>().ToList();

                        string? id = null;

                        string? what = null;

                        object? obj = null;

                        // Each known DataContext type maps to a short code sent as "what": GLBObj
                        // "PL", BlockObj "BL", PrimitiveGroupObj "PRG", VRViewObj "VW". Any other
                        // type leaves id null, so nothing happens.
                        if (sp.DataContext is GLBObj glbo)
                        {
                            // A lookup is needed when Tag is empty, holds another type, or holds a
                            // different instance. A Tag equal to the current object means the
                            // owner text already shown is still valid.
                            if ((sp.Tag == null) || (!(sp.Tag is GLBObj)) || ((GLBObj)sp.Tag != glbo))
                            {
                                id = glbo.ID;

                                what = "PL";

                                obj = glbo;
                            }
                        }

                        else if (sp.DataContext is BlockObj blo)
                        {
                            if ((sp.Tag == null) || (!(sp.Tag is BlockObj)) || ((BlockObj)sp.Tag != blo))
                            {
                                id = blo.ID;

                                what = "BL";

                                obj = blo;
                            }
                        }

                        else if (sp.DataContext is PrimitiveGroupObj pgo)
                        {
                            if ((sp.Tag == null) || (!(sp.Tag is PrimitiveGroupObj)) || ((PrimitiveGroupObj)sp.Tag != pgo))
                            {
                                id = pgo.ID;

                                what = "PRG";

                                obj = pgo;
                            }
                        }

                        else if (sp.DataContext is VRViewObj vrv)
                        {
                            if ((sp.Tag == null) || (!(sp.Tag is VRViewObj)) || ((VRViewObj)sp.Tag != vrv))
                            {
                                id = vrv.ID;

                                what = "VW";

                                obj = vrv;
                            }
                        }

                        // The ID must be non-empty as well. An object whose ID is null or empty
                        // gets no lookup.
                        if ((!string.IsNullOrEmpty(id)) && (!string.IsNullOrEmpty(what)) && (obj != null))
                        {
                            // All text blocks are blanked and Tag is reset first. If this lookup
                            // fails, the next opening tries again instead of trusting an old
                            // result.
                            textBlocks.ForEach(txt => txt.Text = string.Empty);

                            sp.Tag = null;

                            // Assumes the panel has at least one TextBlock. If it has none, the
                            // index throws and the empty catch hides it.
                            textBlocks[0].Text = SpannerLanguage.Searching + " " + SpannerLanguage._for + " " + SpannerLanguage.Owner;

                            _ = GetOwnerInfo(tt, id, what, obj);
                        }
                    }
                }
            }

            catch { }

            return;
        }

        /// <summary>
        /// Posts the ID and type code to "/owner" and writes the answer into the tooltip's first
        /// TextBlock. It uses the dispatcher because the text is set after an await.
        /// </summary>
        private async Task GetOwnerInfo(ToolTip tt, string id, string what, object obj)
        {
            try
            {
                if (tt.Content is StackPanel sp)
                {
                    List<TextBlock> textBlocks = sp.Children.OfType<TextBlock>().ToList();

                    string url = Spanner2.Properties.Settings.Default.vrPlanograms + "/owner";

                    Dictionary<string, string> values = new() 
                    {
                        { "me",  Installation },
                        { "g",  Spanner2.Properties.Settings.Default.guid },
                        { "id", id },
                        { "what", what }
                    };

                    using (HttpResponseMessage? response = await App.WebClient.PostAsync(url, new FormUrlEncodedContent(values)))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            string? content = await response.Content.ReadAsStringAsync();

                            // A success with an empty body shows "Owner Not Available". Tag stays
                            // null, so the next opening asks again.
                            if (string.IsNullOrEmpty(content))
                            {
                                // Each update is skipped if the tooltip has closed while the
                                // request ran, so a late answer does not change hidden text.
                                if (tt.IsOpen)
                                {
                                    Application.Current.Dispatcher.Invoke(() => textBlocks[0].Text = 
                                    SpannerLanguage.Owner + " " + SpannerLanguage.Not + " " + SpannerLanguage.Available);
                                }
                            }

                            else
                            {
                                // The content is shown as it was returned, after "Owner = ".
                                if (tt.IsOpen)
                                {
                                    Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        textBlocks[0].Text = SpannerLanguage.Owner + " = " + content;

                                        // Only a non-empty success stores the object in Tag. This
                                        // is what lets the Opened handler skip repeat lookups.
                                        sp.Tag = obj;

                                        return;
                                    });
                                }
                            }
                        }

                        else
                        {
                            // A failed status shows the same "not available" text as an empty
                            // answer and leaves Tag null.
                            if (tt.IsOpen)
                            {
                                Application.Current.Dispatcher.Invoke(() => textBlocks[0].Text =
                                SpannerLanguage.Owner + " " + SpannerLanguage.Not + " " + SpannerLanguage.Available);
                            }
                        }
                    }
                }
            }

            catch { }

            return;
        }

        /// <summary>
        /// Checks an edited view field when its TextBox loses focus and sends real changes to the
        /// server. The edited property is found through the TextBox's Text binding. A box with no
        /// binding is handled only when its Tag is "Password".
        /// </summary>
        private void TextBox_VRViews_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is TextBox txt)
                {
                    if(txt.DataContext is VRViewObj vrv)
                    {
                        // The binding's resolved source property name, read by reflection, says
                        // which VRViewObj property the box edits. One handler can therefore serve
                        // every view field.
                        BindingExpression? be = txt.GetBindingExpression(TextBox.TextProperty);

                        if (be != null)
                        {
                            string? propertyname = be.ResolvedSourcePropertyName;

                            if (!string.IsNullOrEmpty(propertyname))
                            {
                                PropertyInfo? pinfo = typeof(VRViewObj).GetProperty(propertyname);

                                if (pinfo != null)
                                {
                                    object? oldval = pinfo.GetValue(vrv);

                                    // Double properties are treated as Height, Width or Depth.
                                    // They are sent together as one packed Size value, not one at
                                    // a time.
                                    if (pinfo.PropertyType == typeof(double))
                                    {
                                        double oldvalue = (double)oldval!;

                                        double valn = double.NaN;

                                        // The measurement parser returns a long in millionths. A
                                        // result of 2,500,000 becomes 2.5 here.
                                        long convalue = MainWindow.SharedApp.PhysicalMeasurementToSpannerMeasurement(txt.Text.Trim());

                                        // A result of zero or less counts as not parsed. The
                                        // fallback removes ASCII letters and parses what is left,
                                        // so "3x" becomes 3. If that parse fails, valn becomes 0
                                        // and is rejected below.
                                        if(convalue > 0)
                                        {
                                            valn = convalue / 1000000d;
                                        }

                                        else
                                        {
                                            _ = double.TryParse(Regex.Replace(txt.Text.Trim(), "[a-zA-Z]", string.Empty), out valn);
                                        }

                                        // Values that are NaN, infinite, zero, negative or equal
                                        // to the stored one are not sent. The else branch raises
                                        // PropertyChanged, so the box shows the stored value
                                        // again.
                                        if (double.IsFinite(valn) && (valn > 0) && (valn != oldvalue))
                                        {
                                            // The list order is Height, Width, Depth. Only the
                                            // edited slot is replaced, and the other two keep
                                            // their current values.
                                            List<double> list = new() { vrv.Height, vrv.Width, vrv.Depth };

                                            if(propertyname == nameof(VRViewObj.Height))
                                            {
                                                list[0] = valn;
                                            }

                                            if (propertyname == nameof(VRViewObj.Width))
                                            {
                                                list[1] = valn;
                                            }

                                            if (propertyname == nameof(VRViewObj.Depth))
                                            {
                                                list[2] = valn;
                                            }

                                            // Each dimension becomes a 4-byte float, giving 12
                                            // bytes and 16 base64 characters with no padding. "/"
                                            // and "+" are then swapped for "_" and "-" to make the
                                            // text URL-safe.
                                            string strsize = Convert.ToBase64String(list.Select(d => Convert.ToSingle(d)).ToList()
                                                .SelectMany(f => BitConverter.GetBytes(f)).ToArray()).Replace("/", "_").Replace("+", "-").Replace("=", string.Empty);
                                            
                                            _ = ChangeVRViewValue(vrv, "Size", strsize);
                                        }

                                        else
                                        {
                                            vrv.CallPropertyChanged(propertyname);
                                        }
                                    }

                                    else if(pinfo.PropertyType == typeof(string) && ((string?)oldval != txt.Text.Trim()))
                                    {
                                        if ((propertyname == "VisibleTo") && (!string.IsNullOrEmpty(txt.Text.Trim())))
                                        {
                                            string users = string.Join(" ", txt.Text.Trim().Split(" ")!.Where(s => (!string.IsNullOrEmpty(s)) && (ToolkitFunctions.IsValidEmail(s))));

                                            _ = ChangeVRViewValue(vrv, propertyname, users);
                                        }

                                        else
                                        {
                                            _ = ChangeVRViewValue(vrv, propertyname, txt.Text.Trim());
                                        }
                                    }
                                }
                            }
                        }

                        else
                        {
                            // The password box has no Text binding, so it is recognised by its
                            // Tag. The untrimmed text is compared with the stored password.
                            if(txt.Tag is string str && str == "Password")
                            {
                                if(vrv.Password != txt.Text)
                                {
                                    // Only an empty password, which clears it, or a length from 4
                                    // to 24 is sent. Other lengths are dropped with no message.
                                    if((txt.Text.Length == 0) || ((txt.Text.Length >= 4) && (txt.Text.Length <= 24)))
                                    {
                                        _ = ChangeVRViewValue(vrv, nameof(VRViewObj.Password), txt.Text);
                                    }
                                }

                               
                                // Binding Text to the view's Password and raising the change
                                // replaces what was typed with the object's current value.
                                // Rejected input therefore disappears from the box.
                                Binding b = new(nameof(VRViewObj.Password)) { Source = vrv};
                                txt.SetBinding(TextBox.TextProperty, b);
                                
                                vrv.CallPropertyChanged(nameof(VRViewObj.Password));
                            }
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }

            return;
        }

        /// <summary>
        /// Maps a view property to the server's column code and sends the new value to
        /// "/changeviewvalue". On success it writes the value into the object. On failure it raises
        /// PropertyChanged so bound boxes show the unchanged values again.
        /// </summary>
        private async Task ChangeVRViewValue(VRViewObj vrview, string propertyname, string newvalue)
        {
            try
            {
                string? col = null;

                string? val = null;

                // Description, Password and VisibleTo go through En with the settings guid before
                // sending. The packed Size string is sent as it is. Any other name leaves col
                // null, so no request is made and Wait is not touched.
                switch (propertyname)
                {
                    case nameof(VRViewObj.Description):
                        col = "D";
                        val = ToolkitFunctions.En(newvalue, true, Properties.Settings.Default.guid);
                        break;

                    case nameof(VRViewObj.Password):
                        col = "P";
                        val = ToolkitFunctions.En(newvalue, true, Properties.Settings.Default.guid);
                        break;

                    case nameof(VRViewObj.VisibleTo):
                        col = "L";
                        val = ToolkitFunctions.En(newvalue, true, Properties.Settings.Default.guid);
                        break;

                    case "Size":
                        col = "S";
                        val = newvalue;
                        break;

                    default:
                        break;
                }

                if ((col != null) && (val != null))
                {
                    string url = Spanner2.Properties.Settings.Default.vrPlanograms + "/changeviewvalue";

                    Dictionary<string, string> values = new() 
                    { 
                        { "usr", Installation },
                        { "g",  Spanner2.Properties.Settings.Default.guid },
                        { "id", vrview.ID },
                        { "col", col },
                        { "val", val}
                    };

                    Wait = true;

                    using HttpResponseMessage? response = await App.WebClient.PostAsync(url, new FormUrlEncodedContent(values));

                    // On success the new string is stored through reflection. For VisibleTo this
                    // is the filtered email list, so the box then shows only the accepted
                    // addresses.
                    if (response.IsSuccessStatusCode)
                    {
                        PropertyInfo? info = typeof(VRViewObj).GetProperty(propertyname);

                        // The value is stored only if VRViewObj has a property with the given
                        // name. For "Size" that depends on such a property existing.
                        if (info != null)
                        {
                            info.SetValue(vrview, newvalue);
                        }
                    }

                    else
                    {
                        // Size stands for all three dimensions, so each one is refreshed to undo
                        // the rejected edit in its box.
                        if (propertyname == "Size")
                        {
                            vrview.CallPropertyChanged(nameof(VRViewObj.Height));

                            vrview.CallPropertyChanged(nameof(VRViewObj.Width));

                            vrview.CallPropertyChanged(nameof(VRViewObj.Depth));
                        }

                        else
                        {
                            vrview.CallPropertyChanged(propertyname);
                        }
                    }
                }
            }

            catch { }

            if(wait)
            {
                Wait = false;
            }

            return;
        }

        /// <summary>
        /// Opens the view editor as a modal dialog owned by this window. After it closes, the
        /// window is made visible and focused again if needed, and the view's Elements are
        /// refreshed.
        /// </summary>
        private void Button_EditView_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button btn)
                {
                    if (btn.DataContext is VRViewObj vrview)
                    {
                        _ = new VRViewEditor(vrview){ Owner = this }.ShowDialog();

                        if (Visibility != Visibility.Visible)
                        {
                            Visibility = Visibility.Visible;
                            Activate();
                            Focus();
                        }

                        // Raising Elements after the dialog closes makes bindings read the view's
                        // elements again after any edits made in the editor.
                        vrview.CallPropertyChanged(nameof(VRViewObj.Elements));
                    }
                }
            }

            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }

            return;
        }

        /// <summary>
        /// Asks for OK or Cancel with the view's description in the message. Only OK starts the
        /// server delete.
        /// </summary>
        private void Button_DeleteView_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button btn)
                {
                    if (btn.DataContext is VRViewObj vrview)
                    {
                        if (MessageBox.Show(SpannerLanguage.Delete + " " + SpannerLanguage.View + " " + vrview.Description + "?", SpannerLanguage.Delete + " " + SpannerLanguage.View,
                            MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                        {
                            _ = DeleteView(vrview);
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }

            return;
        }

        /// <summary>
        /// Posts the view ID to "/deleteview". The view leaves VRViews only when the server returns
        /// success, so a failed delete leaves it in the list.
        /// </summary>
        private async Task DeleteView(VRViewObj vrview)
        {
            try
            {
                string url = Spanner2.Properties.Settings.Default.vrPlanograms + "/deleteview";

                Dictionary<string, string> values = new() 
                { 
                    { "usr",  Installation },
                    { "g",  Spanner2.Properties.Settings.Default.guid },
                    { "id", vrview.ID }
                };

                Wait = true;

                using (HttpResponseMessage? response = await App.WebClient.PostAsync(url, new FormUrlEncodedContent(values)))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        VRViews.Remove(vrview);
                    }
                }
            }

            catch { }

            if(wait)
            {
                Wait = false;
            }

            return;
        }

        private void Button_CloneView_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button btn)
                {
                    if (btn.DataContext is VRViewObj vrview)
                    {
                        _ = CloneView(vrview);
                    }
                }
            }

            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }

            return;
        }

        /// <summary>
        /// Asks the server to copy a view under a new random ID with " Clone" added to its
        /// description. It then builds the same copy locally with remapped element IDs and puts it
        /// at the top of VRViews.
        /// </summary>
        private async Task CloneView(VRViewObj vrView)
        {
            try
            {
                string newID = ToolkitFunctions.RandUpperSafeString(9).ToLower(), 
                newDesc = vrView.Description + " " + SpannerLanguage.Clone;

                // The description is limited to its first 288 characters before it is sent, so the
                // server and the local clone get the same text.
                if(newDesc.Length > 288)
                {
                    newDesc = newDesc[..288];
                }

                string url = Spanner2.Properties.Settings.Default.vrPlanograms + "/cloneview";

                Dictionary<string, string> values = new() 
                { 
                    { "usr", Installation },
                    { "g",   Spanner2.Properties.Settings.Default.guid },
                    { "id",  vrView.ID },
                    { "newID", newID },
                    { "newDesc", newDesc }
                };

                Wait = true;

                using (HttpResponseMessage? response = await App.WebClient.PostAsync(url, new FormUrlEncodedContent(values)))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        // The body is read as a JSON string, not plain text. It is expected to
                        // hold a number, a space and a key.
                        string? str = await response.Content.ReadFromJsonAsync<string>();

                        if (!string.IsNullOrEmpty(str))
                        {
                            var splits = str.Split(" ");

                            // The clone is built only when the first token parses as a positive
                            // integer. If there is no second token, splits[1] throws, and the
                            // empty catch ends the method with nothing added.
                            if (int.TryParse(splits[0], out int val) && (val > 0))
                            {
                                string key = splits[1];

                                // Clone gets the new ID and description. The element IDs are then
                                // rewritten in the loops below.
                                VRViewObj clone = vrView.Clone(newID, newDesc);

                                // Element IDs that do not start with "-" are replaced by
                                // DeterministicBase24NewID from the old ID and the server's key.
                                // The same old ID and key always give the same new ID, and "-"
                                // placeholder IDs stay as they are.
                                foreach (ViewElement floor in clone.Floors.Where(ve => !ve.ID.StartsWith("-")))
                                {
                                    floor.ID = ToolkitFunctions.DeterministicBase24NewID(floor.ID, key);
                                }

                                foreach (ViewElement ceiling in clone.Ceilings.Where(ve => !ve.ID.StartsWith("-")))
                                {
                                    ceiling.ID = ToolkitFunctions.DeterministicBase24NewID(ceiling.ID, key);
                                }

                                foreach (ViewElement wall in clone.Walls.Where(ve => !ve.ID.StartsWith("-")))
                                {
                                    wall.ID = ToolkitFunctions.DeterministicBase24NewID(wall.ID, key);
                                }

                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    VRViews.Insert(0, clone);

                                    return;
                                });
                            }
                        }
                    }
                }
            }

            catch { }

            if (wait)
            {
                Wait = false;
            }

            return;
        }

        /// <summary>
        /// Starts ShareView for the clicked view. Any exception thrown here is dropped without a
        /// report.
        /// </summary>
        private void Button_ShareView_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button btn)
                {
                    if (btn.DataContext is VRViewObj vrview)
                    {
                        _ = ShareView(vrview);
                    }
                }
            }

            catch
            {
            }

            return;
        }

        /// <summary>
        /// Posts to "/getguid" and returns the first entry of each returned row after passing it
        /// through ES8. A failure gives an empty list, or the entries gathered before the error.
        /// </summary>
        private async Task<List<string>> GetGuids()
        {
            List<string> guids = [];

            try
            {
                // "n" is the current UTC time as an OLE Automation double. Its 8 bytes are
                // base64-encoded, then run through En with the settings guid.
                Dictionary<string, string> values = new()
                {
                    { "usr", Installation },
                    { "g", Properties.Settings.Default.guid },
                    { "n", ToolkitFunctions.En(Convert.ToBase64String(BitConverter.GetBytes(DateTime.UtcNow.ToOADate())), true, Spanner2.Properties.Settings.Default.guid) }
                };

                string url = Spanner2.Properties.Settings.Default.vrPlanograms + "/getguid";

                Wait = true;

                using (HttpResponseMessage? response = await App.WebClient.PostAsync(url, new FormUrlEncodedContent(values)))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        List<List<string>>? result = await response.Content.ReadFromJsonAsync<List<List<string>>>();

                        // A null body makes result! throw. A row with no items makes lst[0] throw.
                        // In both cases the catch returns whatever guids were added before.
                        result!.ForEach(lst => guids.Add(ToolkitFunctions.ES8(lst[0])));
                    }
                }
            }

            catch
            {
            }

            if (wait)
            {
                Wait = false;
            }

            return guids;
        }

        /// <summary>
        /// Posts the given guid to "/getusers" and returns (first, third) item pairs for rows whose
        /// date is not before today. Rows whose date cannot be read are left out.
        /// </summary>
        private async Task<List<Tuple<string, string>>> GetUsers(string guid)
        {
            List<Tuple<string, string>> users = new ();

            try
            {
                Dictionary<string, string> values = new()
                {
                    { "usr", Installation },
                    { "g", Properties.Settings.Default.guid },
                    { "n", ToolkitFunctions.En(Convert.ToBase64String(BitConverter.GetBytes(DateTime.UtcNow.ToOADate())), true, Spanner2.Properties.Settings.Default.guid) },
                    { "g2", guid }
                };

                string url = Spanner2.Properties.Settings.Default.vrPlanograms + "/getusers";

                Wait = true;

                using (HttpResponseMessage? response = await App.WebClient.PostAsync(url, new FormUrlEncodedContent(values)))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        List<List<string>>? result = await response.Content.ReadFromJsonAsync<List<List<string>>>();

                        // The first two items of every row are decrypted with the requested guid,
                        // not the settings guid. A row with fewer than two items throws here, and
                        // the method returns an empty list.
                        result!.ForEach(lst => Enumerable.Range(0, 2).ToList().ForEach(i => lst[i] = ToolkitFunctions.De(lst[i], guid)));

                        foreach(List<string> lst in result)
                        {
                            // The second item must be exactly six digits read as ddmmyy, with the
                            // year taken as 2000 plus the last two digits. Any other form skips
                            // the row.
                            if ((lst.Count > 1) && (lst[1].Length == 6) && int.TryParse(lst[1][..2], out int day) && int.TryParse(lst[1].Substring(2, 2), out int month) &&
                                int.TryParse(lst[1].Substring(4, 2), out int year))
                            {
                                // The three checks drop rows whose year, month or day is earlier
                                // than today's. A row dated today or later is kept.
                                if((year + 2000) < DateTime.Now.Year)
                                {
                                    continue;
                                }

                                if((year + 2000 == DateTime.Now.Year) && (month < DateTime.Now.Month))
                                {
                                    continue;
                                }

                                if((year + 2000 == DateTime.Now.Year) && (month == DateTime.Now.Month))
                                {
                                    if(day < DateTime.Now.Day)
                                    {
                                        continue;
                                    }
                                }

                                // Needs a third item. A row with only two makes lst[2] throw, and
                                // the catch returns the users added so far.
                                users.Add(new Tuple<string, string>(lst[0], lst[2]));
                            }
                        }
                    }
                }
            }

            catch
            {
            }

            if (wait)
            {
                Wait = false;
            }

            return users;
        }
    }
}
