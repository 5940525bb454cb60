/*
 * Shares or clones planogram content with other organisations' users and manages multi-mixed
 * links, which are ordered groups of GLB model IDs identified by a link code, by posting
 * form-encoded requests to endpoints under the configured vrPlanograms base URL. The two sharing
 * paths work the same way: GetGuids supplies organisation guids, the user picks an organisation,
 * GetUsers supplies that organisation's users, the user picks one, and the request is posted. Link
 * edits start at AddNewMMRGroup, which creates a group, and ChangeMMR, which handles commands such
 * as Delete, Up, Down, Insert, Password, DeleteAll and property names; a change is applied to the
 * local MultiMixedLinks only after the server reports success. Every request sends this
 * installation as "usr" and the settings guid as "g", and the shared Wait flag is raised before
 * each post and cleared afterwards.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;


namespace Spanner2
{
    /// <summary>
    /// Interaction logic for VRPlanograms.xaml
    /// </summary>
    public partial class VRPlanograms : Window, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Posts a cloneview request so the chosen user in the chosen organisation receives a copy
        /// of vRView under a new random id. Whatever the outcome, including a cancelled dialog or
        /// an exception, Wait is cleared and the "pl" data is reloaded afterwards.
        /// </summary>
        private async Task ShareView(VRViewObj vRView)
        {
            try
            {
                List<string> sl = await GetGuids();
                if (sl.Count > 0)
                {
                    // Pairs each guid with its display name and sorts the pairs by name. The combo
                    // is filled from this same ordered list, so the selected index maps straight
                    // back to the matching guid.
                    List<(string org, string guid)> xws = sl.Select(s => (org: ToolkitFunctions.Guid2Name(s), guid: s)).OrderBy(fn => fn.org).ToList();
                    ComboChoice cc = new ComboChoice(SpannerLanguage.Select + " " + SpannerLanguage.Organisation, xws.Select(fn => fn.org).ToList());
                    if (cc.ShowDialog() == true)
                    {
                        (string org, string guid) guidName = xws[cc.ComboBox_Choice.SelectedIndex];
                        List<Tuple<string, string>> ul = await GetUsers(guidName.guid);
                        if (ul.Count > 0)
                        {
                            // Sorting before the combo is built keeps the combo positions and the
                            // list indices aligned. Item1 is the name that is shown, and Item2 is
                            // the value sent as "usr2".
                            ul = ul.OrderBy(tpl => tpl.Item1).ToList();
                            ComboChoice cc2 = new ComboChoice(SpannerLanguage.Select + " " + SpannerLanguage.User, ul.Select(tpl => tpl.Item1).ToList());
                            if (cc2.ShowDialog() == true)
                            {
                                Tuple<string, string> user = ul[cc2.ComboBox_Choice.SelectedIndex];

                                // The clone's id is a random 9-character string, lowercased before
                                // it is sent as "newID".
                                string newid = ToolkitFunctions.RandUpperSafeString(9).ToLower();
                                string newDescription = vRView.Description + " " + SpannerLanguage.Clone;
                                // Caps the description at 288 characters. A 285-character
                                // description plus the appended word comes out longer than 288 and
                                // is cut to the first 288 characters, which can truncate the
                                // appended word.
                                if (newDescription.Length > 288)
                                    newDescription = newDescription.Substring(0, 288);

                                string url = Spanner2.Properties.Settings.Default.vrPlanograms + "/cloneview";
                                // "usr" and "g" identify the source installation and organisation,
                                // "usr2" and "g2" the target user and organisation, "id" the view
                                // being copied, and "newID" and "newDesc" the copy.
                                Dictionary<string, string> dic = new Dictionary<string, string>()
                                {
                                    { "usr", this.Installation },
                                    { "usr2", user.Item2 },
                                    { "g", Spanner2.Properties.Settings.Default.guid },
                                    { "g2", guidName.guid },
                                    { "id", vRView.ID },
                                    { "newID", newid },
                                    { "newDesc", newDescription },
                                };

                                Wait = true;
                                using (HttpResponseMessage response = await App.WebClient.PostAsync(url, new FormUrlEncodedContent(dic)))
                                {
                                    if (response.IsSuccessStatusCode)
                                    {
                                        // The Done message is shown only for a success status; a
                                        // failed status produces no message.
                                        App.Current.Dispatcher.Invoke(() => MessageBox.Show(SpannerLanguage.Done));
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { }
            // This sits after the try/catch, so Wait is cleared even when the request throws.
            if (Wait) Wait = false;

            await UpdateStuff("pl");
        }

        /// <summary>
        /// Opens the editor modally for the view bound to the clicked grid. If this window is not
        /// visible once the editor closes, it is shown again, activated and focused.
        /// </summary>
        private void Grid_EditView_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (sender is Grid gd && gd.DataContext is VRViewObj vRView)
                {
                    new VRViewEditor(vRView) { Owner = this }.ShowDialog();
                    if (this.Visibility != Visibility.Visible)
                    {
                        this.Visibility = Visibility.Visible;
                        this.Activate();
                        this.Focus();
                    }

                    // Raises a change on Elements so bindings reread the view's elements after any
                    // edits made in the editor.
                    vRView.CallPropertyChanged("Elements");
                }
            }
            catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
        }

        /// <summary>
        /// Copies the Link of the GLB bound to the clicked button to the clipboard.
        /// </summary>
        private void Button_CopyGLBUrl_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button bt && bt.DataContext is GLBObj glbObj)
                    Clipboard.SetText(glbObj.Link);
            }
            catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
        }

        private void JellyButton_CreateGLB_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Does nothing unless the shared app has a selected document with a selected
                // planogram.
                if (MainWindow.SharedApp.SelectedDocument != null &&
                    MainWindow.SharedApp.SelectedDocument.SelectedPlanogram != null)
                {
                    // The export dialog opens in upload mode. Once it closes, the bytes it
                    // produced are uploaded only if it has both an ExportPlanogram and
                    // uploadBytes.
                    Planogram3DModelExport ppdw = new Planogram3DModelExport() { Owner = this, upload = true };
                    // Raised after upload is set, so the dialog's bindings reread ShowFileType
                    // with the upload flag in place.
                    ppdw.CallPropertyChanged("ShowFileType");
                    ppdw.ShowDialog();
                    if (ppdw.ExportPlanogram != null && ppdw.uploadBytes != null)
                    {
                        UploadGlb(ppdw.uploadBytes, ppdw.ExportPlanogram.Name);
                    }
                }
            }
            catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
        }

        /// <summary>
        /// Starting a link needs a first planogram. With more than one GLB, the user picks one from
        /// the GLBs sorted by description and a group is created from it. With no GLBs, RefreshGLBs
        /// reloads the list and then offers the same choice. With exactly one GLB, nothing happens.
        /// </summary>
        private void JellyButton_AddMultiMixedLink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (GLBs.Count > 1)
                {
                    List<GLBObj> sglb = GLBs.OrderBy(g => g.Description).ToList();
                    ComboChoice cb = new ComboChoice($"{SpannerLanguage.Select} {SpannerLanguage.First} {SpannerLanguage.Planogram}", sglb.Select(g => g.Description).ToList());
                    if (cb.ShowDialog() == true)
                    {
                        if (cb.ComboBox_Choice.SelectedIndex > -1)
                        {
                            // The picker's list is the sorted copy sglb, so the index is looked up
                            // in sglb and not in GLBs.
                            GLBObj sglbObj = sglb[cb.ComboBox_Choice.SelectedIndex];
                            AddNewMMRGroup(sglbObj.ID, sglbObj.Description);
                        }
                    }
                }
                else if (GLBs.Count == 0) RefreshGLBs();
            }
            catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
        }

        /// <summary>
        /// Reloads the "pl" data. If more than one GLB is then loaded, it offers the
        /// first-planogram choice and awaits the new group. Any exception is swallowed.
        /// </summary>
        private async Task RefreshGLBs()
        {
            try
            {
                await UpdateStuff("pl");
                if (GLBs.Count > 1)
                {
                    List<GLBObj> sglb = GLBs.OrderBy(g => g.Description).ToList();
                    ComboChoice cb = new ComboChoice($"{SpannerLanguage.Select} {SpannerLanguage.First} {SpannerLanguage.Planogram}", sglb.Select(g => g.Description).ToList());
                    if (cb.ShowDialog() == true)
                    {
                        if (cb.ComboBox_Choice.SelectedIndex > -1)
                        {
                            GLBObj sglbObj = sglb[cb.ComboBox_Choice.SelectedIndex];
                            await AddNewMMRGroup(sglbObj.ID, sglbObj.Description);
                        }
                    }                        
                }
            }
            catch { }            
        }

        /// <summary>
        /// Posts to addmmr with the first planogram's ID as "code". On success, a local link is
        /// added to MultiMixedLinks, holding the returned link code, owned by this installation,
        /// with the initial planogram as its only entry.
        /// </summary>
        private async Task AddNewMMRGroup(string initialID, string initialDescription)
        {
            try
            {
                Dictionary<string, string> dic = new Dictionary<string, string>() {
                    { "usr", this.Installation },
                    { "g", Spanner2.Properties.Settings.Default.guid },
                    { "code", initialID },
                };
                string url = Spanner2.Properties.Settings.Default.vrPlanograms + "/addmmr";
                Wait = true;
                HttpResponseMessage response = await App.WebClient.PostAsync(url, new FormUrlEncodedContent(dic));
                if (response.IsSuccessStatusCode)
                {
                    string newLink = await response.Content.ReadAsStringAsync();
                    // The response body is taken as the link code after every double quote is
                    // removed, so a body of "ab12" in quotes becomes ab12.
                    MultiMixedLinkObj mml = new MultiMixedLinkObj() { LinkCode = newLink.Replace('"'.ToString(), string.Empty), Owner = Installation };
                    // Entries store the description in the first string and the GLB ID in the
                    // second, and the move and insert handlers compare String2 against GLB IDs.
                    mml.Planograms.Add(new StringStringObj(initialDescription, initialID));
                    MultiMixedLinks.Add(mml);
                }
            }
            catch { }
            // Cleared after the try/catch, so Wait is reset on failure as well.
            if (Wait) Wait = false;
        }

        /// <summary>
        /// The button's Tag holds the command. When the button is bound to a planogram entry, the
        /// owning link is found by searching every link's Planograms for that entry; when it is
        /// bound to a link, only Insert is handled.
        /// </summary>
        private void Button_MoveMMRPlan_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button bt && bt.Tag is string cmd)
                {
                    object dco = ((FrameworkElement)sender).DataContext;

                    if (dco is StringStringObj pln)
                    {
                        MultiMixedLinkObj? mml = MultiMixedLinks.FirstOrDefault(mml => mml.Planograms.Contains(pln));
                        if (mml != null)
                        {
                            int planIndex = mml.Planograms.IndexOf(pln);
                            if (planIndex > -1)
                            {
                                switch (cmd)
                                {
                                    case "Delete":
                                        // Delete sends the entry's GLB ID with index 0.
                                        ChangeMMR(cmd, pln.String2, mml.LinkCode, 0);
                                        break;

                                    case "Up":
                                        // Up swaps the entry with the one before it: index is the
                                        // new position and code2/index2 are the neighbour and its
                                        // new position. Moving the entry at 2 sends index 1, the
                                        // ID at 1 as code2, and index2 2. The top entry sends
                                        // nothing.
                                        if (planIndex > 0)
                                            ChangeMMR(cmd, pln.String2, mml.LinkCode, planIndex - 1, mml.Planograms[planIndex - 1].String2, planIndex);
                                        break;

                                    case "Down":
                                        // Down mirrors Up using the following entry. The last
                                        // entry sends nothing.
                                        if (planIndex < mml.Planograms.Count - 1)
                                            ChangeMMR(cmd, pln.String2, mml.LinkCode, planIndex + 1, mml.Planograms[planIndex + 1].String2, planIndex);
                                        break;
                                }
                            }
                        }
                    }
                    else if (bt.DataContext is MultiMixedLinkObj link)
                    {
                        if (link != null)
                        {
                            if (cmd == "Insert")
                            {
                                // Insert offers only GLBs whose ID is not already in this link,
                                // sorted by description. The chosen one is sent with index equal
                                // to the current count, which places it at the end.
                                if (GLBs.Count > 0 && GLBs.Any(glb => !link.Planograms.Any(h => h.String2 == glb.ID)))
                                {
                                    List<GLBObj> agl = GLBs.Where(glb => !link.Planograms.Any(n => n.String2 == glb.ID)).OrderBy(g => g.Description).ToList();
                                    ComboChoice cb = new ComboChoice(SpannerLanguage.Select + " " + SpannerLanguage.Planogram, agl.Select(g => g.Description).ToList());
                                    if (cb.ShowDialog() == true)
                                    {
                                        if (cb.ComboBox_Choice.SelectedIndex > -1)
                                        {
                                            GLBObj glb = agl[cb.ComboBox_Choice.SelectedIndex];
                                            ChangeMMR(cmd, glb.ID, link.LinkCode, link.Planograms.Count);
                                        }
                                    }
                                }
                                else
                                {
                                    // Runs when no GLBs are loaded or all of them are already in
                                    // the link. RefreshGLBs reloads the list and, with more than
                                    // one GLB, offers to start a new group rather than insert.
                                    RefreshGLBs();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
        }

        /// <summary>
        /// Posts a command for the link identified by its code. index and code2/index2 carry
        /// positions for Insert and the two-entry swaps; the other commands leave them at their
        /// defaults.
        /// </summary>
        private async Task ChangeMMR(string cmd, string code, string link, int index = 0, string code2 = "", int index2 = 0)
        {
            MmrChangeRequest request = new MmrChangeRequest();
            request.link = link;
            request.code = code;
            request.cmd = cmd;
            request.index = index;
            // The request keeps the command details and this window so that the response object
            // can apply the change locally.
            request.window = this;
            try
            {
                string url = Spanner2.Properties.Settings.Default.vrPlanograms + "/changemmr";
                Dictionary<string, string> dic = new Dictionary<string, string>() {
                    { "usr", this.Installation },
                    { "g", Spanner2.Properties.Settings.Default.guid },
                    { "cmd", request.cmd},
                    { "code", request.code},
                    { "index", request.index.ToString()},
                    { "link", request.link},
                    { "code2", code2},
                    { "index2", index2.ToString()},
                };
                Wait = true;
                using (HttpResponseMessage response = await App.WebClient.PostAsync(url, new FormUrlEncodedContent(dic)))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        MmrChangeResponse result = new MmrChangeResponse();
                        result.request = request;
                        // Uses the first local link for which the request's IsTargetLink returns
                        // true. When none matches, the server change is not reflected in the local
                        // lists.
                        result.linkObj = MultiMixedLinks.FirstOrDefault(result.request.IsTargetLink);
                        if (result.linkObj != null)
                        {
                            // FirstOrDefault leaves pln null when no entry in the link satisfies
                            // IsTargetPlanogram.
                            result.pln = result.linkObj.Planograms.FirstOrDefault(result.request.IsTargetPlanogram);
                            // Dispatcher.Invoke runs ApplyChange on the UI thread, because the
                            // change is made to collections displayed by this window.
                            App.Current.Dispatcher.Invoke(result.ApplyChange);
                        }
                    }
                    else
                    {
                        string fail = await response.Content.ReadAsStringAsync();
                    }
                }
            }
            catch { }
            // Cleared after the try/catch, so every outcome resets Wait.
            if (Wait) Wait = false;
        }

        private void Button_DeleteMMRLinkGroup_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Deletes the whole link bound to the button, using an empty code and the default
                // indices.
                if (sender is Button bt && bt.DataContext is MultiMixedLinkObj mml)
                    ChangeMMR("DeleteAll", string.Empty, mml.LinkCode);
            }
            catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
        }

        /// <summary>
        /// Runs when a link's text box loses focus. A value is sent to the server only when the
        /// trimmed text differs from the stored one and passes the limits below.
        /// </summary>
        private async void TextBox_MMRText_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is TextBox tbx && tbx.DataContext is MultiMixedLinkObj mml)
                {
                    var bex = tbx.GetBindingExpression(TextBox.TextProperty);
                    // Text boxes tagged "Password" are handled separately from those that send
                    // their bound property's name as the command.
                    if (tbx.Tag is string tag && tag == "Password")
                    {
                        string pwd = tbx.Text.Trim();
                        if (pwd != mml.Password)
                        {
                            // The password is sent when it is empty, which clears it, or when it
                            // is 4 to 24 characters long. A 3-character entry is not sent.
                            if (pwd.Length == 0 || (pwd.Length >=4 && pwd.Length <= 24))
                                await ChangeMMR("Password", pwd, mml.LinkCode);
                        }
                        // Rebinding one-way to the stored Password and raising its change makes
                        // the box show the stored value, which discards any rejected input.
                        Binding _binding = new Binding("Password") { Source = mml, Mode = BindingMode.OneWay };
                        tbx.SetBinding(TextBox.TextProperty, _binding);
                        mml.CallPropertyChanged("Password");
                    }
                    else
                    {
                        if (bex != null)
                        {
                            // Looks up the bound property by the name the binding resolved. That
                            // name is also the command sent to ChangeMMR, so one handler serves
                            // every string field of the link.
                            PropertyInfo pi = typeof(MultiMixedLinkObj).GetProperty(bex.ResolvedSourcePropertyName);
                            if (pi != null)
                            {
                                object? pio = pi.GetValue(mml);
                                if (pio != null)
                                {
                                    if (pio is string oldString)
                                    {
                                        string newString = tbx.Text.Trim();
                                        // Text over 255 characters is cut to the first 255 before
                                        // it is compared and sent.
                                        if (newString.Length > 255)
                                            newString = newString.Substring(0, 255);
                                        if (newString != oldString)
                                        {
                                            await ChangeMMR(bex.ResolvedSourcePropertyName, newString, mml.LinkCode);
                                        }
                                    }
                                }
                            }
                        }
                    }                        
                }
            }
            catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
        }

        private void JellyButton_CloneFacade_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is JellyButton b && b.DataContext is PrimitiveGroupObj pgo)
                {

                }
            }
            catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
        }

        /// <summary>
        /// Passes the GLB bound to the clicked button to ShareGLB.
        /// </summary>
        private void Button_ShareGLB_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button b && b.DataContext is GLBObj glbObj)
                    ShareGLB(glbObj);
            }
            catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
        }

        /// <summary>
        /// Uses the same organisation-then-user selection as ShareView and posts the GLB's ID to
        /// shareglb. Unlike ShareView, no new id is created and nothing is reloaded afterwards.
        /// </summary>
        private async Task ShareGLB(GLBObj glb)
        {
            try
            {
                List<string> sl = await GetGuids();
                if (sl.Count > 0)
                {
                    List<(string org, string guid)> xws = sl.Select(s => (org: ToolkitFunctions.Guid2Name(s), guid: s)).OrderBy(fn => fn.org).ToList();
                    ComboChoice cc = new ComboChoice(SpannerLanguage.Select + " " + SpannerLanguage.Organisation, xws.Select(fn => fn.org).ToList());
                    if (cc.ShowDialog() == true)
                    {
                        (string org, string guid) guidName = xws[cc.ComboBox_Choice.SelectedIndex];
                        List<Tuple<string, string>> ul = await GetUsers(guidName.guid);
                        if (ul.Count > 0)
                        {
                            ul = ul.OrderBy(tpl => tpl.Item1).ToList();
                            ComboChoice cc2 = new ComboChoice(SpannerLanguage.Select + " " + SpannerLanguage.User, ul.Select(tpl => tpl.Item1).ToList());
                            if (cc2.ShowDialog() == true)
                            {
                                // Item2 of the chosen user is sent as "usr2", and the chosen
                                // organisation's guid as "g2".
                                Tuple<string, string> user = ul[cc2.ComboBox_Choice.SelectedIndex];
                                string url = Spanner2.Properties.Settings.Default.vrPlanograms + "/shareglb";
                                Dictionary<string, string> dic = new Dictionary<string, string>()
                                {
                                    { "usr", this.Installation },
                                    { "usr2", user.Item2 },
                                    { "g", Spanner2.Properties.Settings.Default.guid },
                                    { "g2", guidName.guid },
                                    { "id", glb.ID },
                                };

                                Wait = true;
                                using (HttpResponseMessage response = await App.WebClient.PostAsync(url, new FormUrlEncodedContent(dic)))
                                {
                                    if (response.IsSuccessStatusCode)
                                    {
                                        App.Current.Dispatcher.Invoke(() => MessageBox.Show(SpannerLanguage.Done));
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { }
            // Cleared after the try/catch, so the flag resets even when the post throws.
            if (Wait) Wait = false;
        }
    }
}
