/*
 * Handlers and async helpers for the VR view editor window that turn edits of a view's elements
 * into form-encoded POSTs to the vrPlanograms service. Local objects change only after a
 * successful reply. UI handlers check the sender and its DataContext, then start an async helper
 * without awaiting it. Each helper sets Wait before its request and clears it at the end.
 * Position, rotation and scale edits are packed as three 32-bit floats, Base64-encoded with
 * URL-safe characters, and all go through ChangeViewElementValue, which can also apply a position
 * or scale change to the other First/Showcase GLBs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Reflection;
using System.Net.Http;
using System.Windows.Controls;
using System.Windows.Data;
using Spanner2;
using Spanner2.Properties;
using static Spanner2.VRPlanograms;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBox = System.Windows.Controls.TextBox;

namespace Spanner2
{
    public partial class VRViewEditor : Window
    {
        #region Async Methods
        /// <summary>
        /// Changes an element's preset on the server and, on success, stores the new ID and tile
        /// size locally; any exception leaves the element unchanged.
        /// </summary>
        private async Task ChangePreset(ViewElement viewElement, string newID, PresetObj preset)
        {
            try
            {
                // Wall elements take Width, Height, Width and all others take Width, Height,
                // Height. For example, a 2 by 3 preset gives [2,3,2] for an ID containing "WALL"
                // and [2,3,3] otherwise.
                List<float> tile = viewElement.ID.Contains("WALL") ? new() { Convert.ToSingle(preset.Width), Convert.ToSingle(preset.Height), Convert.ToSingle(preset.Width) } : new() { Convert.ToSingle(preset.Width), Convert.ToSingle(preset.Height), Convert.ToSingle(preset.Height) };
                string sXYZ = FloatsString(tile);

                Dictionary<string, string> parameters = new() { { "usr", Installation }, { "g", Settings.Default.guid }, { "view", VRView.ID }, { "id", viewElement.ID }, { "newID", newID }, { "tile", sXYZ } };
                string url = Settings.Default.vrPlanograms + "/changeviewelementpreset";
                // Wait is set before the request and cleared at the end whatever the outcome,
                // provided the lower-case wait flag is still set.
                Wait = true;
                using HttpResponseMessage response = await App.WebClient.PostAsync(url, new FormUrlEncodedContent(parameters));
                if (response.IsSuccessStatusCode)
                {
                    // ID and SXYZ are updated together so the local element matches the new preset
                    // and tile size the server accepted.
                    viewElement.ID = newID;
                    viewElement.SXYZ = sXYZ;
                }
            }
            catch { }
            if (wait) Wait = false;
        }
        #endregion

        #region Event Methods
        private void ComboBox_WallType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // ChangeWallType is started without being awaited, so this try only sees errors
                // thrown before its first await; later errors are handled inside ChangeWallType.
                if (sender is ComboBox comboBox && comboBox.DataContext is ViewElement viewElement) if (comboBox.SelectedValue is string newValue && newValue != viewElement.Type) ChangeWallType(viewElement, newValue);
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Sends the new wall type to the server under target "T", passing the value through
        /// ToolkitFunctions.En with the settings guid.
        /// </summary>
        private async Task ChangeWallType(ViewElement viewElement, string newValue)
        {
            try
            {
                string url = Settings.Default.vrPlanograms + "/changefloorceilingwall";
                Dictionary<string, string> parameters = new() { { "usr", Installation }, { "g", Settings.Default.guid }, { "view", VRView.ID }, { "id", viewElement.ID }, { "target", "T" }, { "val", ToolkitFunctions.En(newValue, true, Settings.Default.guid) } };
                Wait = true;
                using HttpResponseMessage response = await App.WebClient.PostAsync(url, new FormUrlEncodedContent(parameters));
                // On failure the Type change notification is still raised, so the bound combo box
                // re-reads the unchanged Type and its selection snaps back.
                if (response.IsSuccessStatusCode) Application.Current.Dispatcher.Invoke(() => viewElement.Type = newValue);
                else Application.Current.Dispatcher.Invoke(() => viewElement.CallPropertyChanged("Type"));
            }
            catch { }
            if (wait) Wait = false;
        }

        /// <summary>
        /// Once this editor has rendered, the first open VRPlanograms window, if any, is hidden.
        /// </summary>
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            try
            {
                VRPlanograms vrPlanograms = Application.Current.Windows.OfType<VRPlanograms>().FirstOrDefault();
                if (vrPlanograms != null) vrPlanograms.Hide();
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Adds a planogram or GLB element: Context when the top-view tab is selected, Showcase
        /// otherwise.
        /// </summary>
        private void JellyButton_AddGLB_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string category = TabItem_TopView.IsSelected ? "Context" : "Showcase";

                // With no GLBs a message is shown, and with exactly one it is added without
                // asking. Each tuple's Item2 and Item3 go to AddElement, and Item1 is passed last.
                if (GLBs.Count == 0) MessageBox.Show($"{SpannerLanguage.No} {SpannerLanguage.Planograms} / GLBs {SpannerLanguage.Available}");
                else if (GLBs.Count == 1) AddElement(GLBs[0].Item2, category, "PL", GLBs[0].Item3, GLBs[0].Item1);
                else
                {
                    // Sorting by Item1 before building the chooser keeps the chooser's
                    // SelectedIndex pointing at the same entry in GLBsA.
                    List<Tuple<string, string, string>> GLBsA = GLBs.OrderBy(tpl => tpl.Item1).ToList();
                    ComboChoice comboChoice = new(SpannerLanguage.Select + " " + SpannerLanguage.Planogram + " / GLB", GLBsA.Select(tpl => tpl.Item1 + " (" + tpl.Item2 + ")").ToList());
                    if (comboChoice.ShowDialog() == true) { Tuple<string, string, string> tuple = GLBsA[comboChoice.ComboBox_Choice.SelectedIndex]; AddElement(tuple.Item2, category, "PL", tuple.Item3, tuple.Item1); }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Turns an edited rotation text box into a new RXYZ value. The bound property name, such
        /// as RX, RY or RZ, picks which axis changes.
        /// </summary>
        private void TextBox_Rotation_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is TextBox textBox && textBox.DataContext is ViewElement viewElement)
                {
                    BindingExpression bindingExpression = textBox.GetBindingExpression(TextBox.TextProperty);
                    if (bindingExpression != null)
                    {
                        PropertyInfo propertyInfo = typeof(ViewElement).GetProperty(bindingExpression.ResolvedSourcePropertyName);
                        if (propertyInfo != null)
                        {
                            object oValue = propertyInfo.GetValue(viewElement);
                            if (oValue != null && oValue is double originalValue)
                            {
                                // The degree sign is removed before parsing, so "90°" reads as 90.
                                // Text that fails to parse raises a change notification for the
                                // bound property, so the box shows the stored value again.
                                if (double.TryParse(textBox.Text.Trim().Replace("°", string.Empty), out double newValue))
                                {
                                    if (newValue != originalValue)
                                    {
                                        // All three current angles are collected so that editing
                                        // one axis sends the full X, Y, Z triple.
                                        List<double> doubles = new();
                                        doubles.Add(viewElement.RX);
                                        doubles.Add(viewElement.RY);
                                        doubles.Add(viewElement.RZ);

                                        // The second character of the property name picks the
                                        // slot: RX gives 0, RY gives 1, RZ gives 2.
                                        int i = "XYZ".IndexOf(bindingExpression.ResolvedSourcePropertyName[1..2]);
                                        doubles[i] = newValue;

                                        // Three floats make 12 bytes, which encode to 16 Base64
                                        // characters with no padding. '/' and '+' become '_' and
                                        // '-' so the value can travel in a form field.
                                        string newRXYZ = Convert.ToBase64String(doubles.Select(d => Convert.ToSingle(d)).ToList().Select(f => BitConverter.GetBytes(f)).SelectMany(b => b).ToArray()).Replace("/", "_").Replace("+", "-").Replace("=", string.Empty);
                                        ChangeViewElementValue(viewElement, "RXYZ", newRXYZ);
                                    }
                                }
                                else viewElement.CallPropertyChanged(bindingExpression.ResolvedSourcePropertyName);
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
        /// Turns an edited position text box into a new XYZ value. It handles the plain X, Y, Z
        /// properties as well as RealX and RealZ.
        /// </summary>
        private void TextBox_Position_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is TextBox textBox && textBox.DataContext is ViewElement viewElement)
                {
                    BindingExpression bindingExpression = textBox.GetBindingExpression(TextBox.TextProperty);
                    if (bindingExpression != null)
                    {
                        PropertyInfo propertyInfo = typeof(ViewElement).GetProperty(bindingExpression.ResolvedSourcePropertyName);
                        if (propertyInfo != null)
                        {
                            object oValue = propertyInfo.GetValue(viewElement);
                            if (oValue != null && oValue is double originalValue)
                            {
                                // The text is converted by PhysicalMeasurementToSpannerMeasurement
                                // and divided by 1,000,000 so it can be compared with the stored
                                // X, Y or Z.
                                double newValue = MainWindow.SharedApp.PhysicalMeasurementToSpannerMeasurement(textBox.Text.Trim()) / 1000000;
                                if (newValue != originalValue)
                                {
                                    // Properties other than X, Y, Z, RealX and RealZ leave all
                                    // three values unchanged, and the unchanged triple is still
                                    // sent.
                                    List<double> doubles = new() { viewElement.X, viewElement.Y, viewElement.Z };
                                    switch (bindingExpression.ResolvedSourcePropertyName)
                                    {
                                        case "X": doubles[0] = newValue; break;
                                        case "Y": doubles[1] = newValue; break;
                                        case "Z": doubles[2] = newValue; break;
                                        // RealX is turned back into X by removing the scaled
                                        // offset rotated by RY around the vertical axis. At RY 0
                                        // this gives X = RealX - SX*OffsetX, and at RY 90 it gives
                                        // X = RealX - SZ*OffsetZ.
                                        case "RealX": doubles[0] = newValue - viewElement.SX * Math.Cos(viewElement.RY * Math.PI / 180) * viewElement.OffsetX - viewElement.SZ * Math.Sin(viewElement.RY * Math.PI / 180) * viewElement.OffsetZ; break;
                                        // The matching inverse for Z: at RY 0, Z = RealZ -
                                        // SZ*OffsetZ, and at RY 90, Z = RealZ + SX*OffsetX.
                                        case "RealZ": doubles[2] = newValue - viewElement.SZ * Math.Cos(viewElement.RY * Math.PI / 180) * viewElement.OffsetZ + viewElement.SX * Math.Sin(viewElement.RY * Math.PI / 180) * viewElement.OffsetX; break;
                                    }
                                    string newXYZ = Convert.ToBase64String(doubles.Select(d => Convert.ToSingle(d)).ToList().Select(f => BitConverter.GetBytes(f)).SelectMany(b => b).ToArray()).Replace("/", "_").Replace("+", "-").Replace("=", string.Empty);
                                    ChangeViewElementValue(viewElement, "XYZ", newXYZ);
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
        /// Turns an edited scale text box, shown as a percentage, into a new SXYZ value. The
        /// property name SX, SY or SZ picks the axis the same way as rotation.
        /// </summary>
        private void TextBox_Scale_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is TextBox textBox && textBox.DataContext is ViewElement viewElement)
                {
                    BindingExpression bindingExpression = textBox.GetBindingExpression(TextBox.TextProperty);
                    if (bindingExpression != null)
                    {
                        PropertyInfo propertyInfo = typeof(ViewElement).GetProperty(bindingExpression.ResolvedSourcePropertyName);
                        if (propertyInfo != null)
                        {
                            object oValue = propertyInfo.GetValue(viewElement);
                            if (oValue != null && oValue is double originalValue)
                            {
                                // The percent sign is removed and the number divided by 100, so
                                // "150%" becomes 1.5 before it is compared with the stored factor.
                                if (double.TryParse(textBox.Text.Trim().Replace("%", string.Empty), out double newValue))
                                {
                                    newValue /= 100;
                                    if (newValue != originalValue)
                                    {
                                        List<double> doubles = new();
                                        doubles.Add(viewElement.SX);
                                        doubles.Add(viewElement.SY);
                                        doubles.Add(viewElement.SZ);

                                        int i = "XYZ".IndexOf(bindingExpression.ResolvedSourcePropertyName[1..2]);
                                        doubles[i] = newValue;

                                        string newSXYZ = Convert.ToBase64String(doubles.Select(d => Convert.ToSingle(d)).ToList().Select(f => BitConverter.GetBytes(f)).SelectMany(b => b).ToArray()).Replace("/", "_").Replace("+", "-").Replace("=", string.Empty);
                                        ChangeViewElementValue(viewElement, "SXYZ", newSXYZ);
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
        /// Sends a GLB type change under the property name TypeG, passing the value through
        /// ToolkitFunctions.En with the guid.
        /// </summary>
        private void ComboBox_GLBType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (sender is ComboBox comboBox && comboBox.DataContext is ViewElement viewElement)
                {
                    string originalValue = viewElement.Type;
                    if (comboBox.SelectedValue is string newValue && newValue != originalValue) ChangeViewElementValue(viewElement, "TypeG", ToolkitFunctions.En(newValue, true, Settings.Default.guid));
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Shared path for element edits: it posts one value under a column key and, on success,
        /// writes that value to the named ViewElement property by reflection. The success field is
        /// reset to false first and then holds the result of the last request.
        /// </summary>
        private async Task ChangeViewElementValue(ViewElement viewElement, string propertyName, string value)
        {
            success = false;
            try
            {
                PropertyInfo propertyInfo = typeof(ViewElement).GetProperty(propertyName);
                // A property name that ViewElement does not have sends nothing, though the change
                // notification below still fires.
                if (propertyInfo != null)
                {
                    // The column key is the first character of the property name: RXYZ gives "R",
                    // XYZ gives "X", SXYZ gives "S" and TypeG gives "T".
                    string col = propertyName[..1];
                    string url = Settings.Default.vrPlanograms + "/changeviewelementvalue";

                    // A position, rotation or scale change on a First or Showcase element is
                    // shared with every other First/Showcase GLB in the view. For example, with A
                    // First, B Showcase and C Context, editing A's XYZ sends others = "B". When
                    // only one such GLB exists, others is empty.
                    string others = (viewElement.Type == "Showcase" || viewElement.Type == "First") && propertyName.EndsWith("XYZ") && VRView.Glbs.Where(glb => glb.Type == "First" || glb.Type == "Showcase").Count() > 1 ? string.Join(" ", VRView.Glbs.Where(glb => (glb.Type == "First" || glb.Type == "Showcase") && glb != viewElement).Select(glb => glb.ID)) : string.Empty;
                    Dictionary<string, string> parameters = new() { { "usr", Installation }, { "g", Settings.Default.guid }, { "view", VRView.ID }, { "element", viewElement.ID }, { "col", col }, { "val", value }, { "others", others } };
                    Wait = true;
                    using HttpResponseMessage response = await App.WebClient.PostAsync(url, new FormUrlEncodedContent(parameters));
                    success = response.IsSuccessStatusCode;
                    if (success)
                    {
                        Application.Current.Dispatcher.Invoke(() => { propertyInfo.SetValue(viewElement, value); });
                        // GroupJoin pairs each GLB with the IDs in others that match it. Only GLBs
                        // with at least one match receive the same value, which keeps them in line
                        // with what the server applied.
                        if (!string.IsNullOrEmpty(others)) Application.Current.Dispatcher.Invoke(() => { foreach (var xx in VRView.Glbs.GroupJoin(others.Split(" "), g => g.ID, s => s, (g, s) => (glb: g, action: (s.Count() > 0)))) if (xx.action) propertyInfo.SetValue(xx.glb, value); });
                    }
                }
            }
            catch { }
            // Raised whether the request succeeded, failed or threw, so bound text boxes re-read
            // the stored value and rejected input is reverted on screen.
            Application.Current.Dispatcher.Invoke(() => viewElement.CallPropertyChanged(propertyName));
            if (wait) Wait = false;
        }

        private void JellyButtonMaroon_RemoveViewElement_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Deletion is started for the element bound to the clicked button;
                // DeleteViewElement is not awaited.
                if (sender is JellyButtonMaroon jelly && jelly.DataContext is ViewElement viewElement) DeleteViewElement(viewElement);
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Adds a Block element in the same way as GLBs: a message when none exist, a direct add
        /// for exactly one, and a chooser otherwise.
        /// </summary>
        private void JellyButton_AddBlock_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Blocks.Count == 0) MessageBox.Show($"{SpannerLanguage.No} {SpannerLanguage.Blocks} {SpannerLanguage.Available}");
                else if (Blocks.Count == 1) AddElement(Blocks[0].Item2, "Block", "BL", Blocks[0].Item3, Blocks[0].Item1);
                else
                {
                    ComboChoice comboChoice = new(SpannerLanguage.Select + " " + SpannerLanguage.Block, Blocks.Select(tpl => tpl.Item1 + " (" + tpl.Item2 + ")").ToList());
                    // Blocks is not sorted here, so the chooser's SelectedIndex indexes Blocks
                    // directly in its stored order.
                    if (comboChoice.ShowDialog() == true) { Tuple<string, string, string> tuple = Blocks[comboChoice.ComboBox_Choice.SelectedIndex]; AddElement(tuple.Item2, "Block", "BL", tuple.Item3, tuple.Item1); }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Adds a facade or grouped-items element under category Group with the code PRG, choosing
        /// from Groups the same way.
        /// </summary>
        private void JellyButton_AddGroup_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Groups.Count == 0) MessageBox.Show($"{SpannerLanguage.No} {SpannerLanguage.Facades} / {SpannerLanguage.Grouped} {SpannerLanguage.Items} {SpannerLanguage.Available}");
                else if (Groups.Count == 1) AddElement(Groups[0].Item2, "Group", "PRG", Groups[0].Item3, Groups[0].Item1);
                else
                {
                    ComboChoice comboChoice = new($"{SpannerLanguage.Select} {SpannerLanguage.Facade} / {SpannerLanguage.Grouped} {SpannerLanguage.Items}", Groups.Select(tpl => tpl.Item1 + " (" + tpl.Item2 + ")").ToList());
                    if (comboChoice.ShowDialog() == true) { Tuple<string, string, string> tuple = Groups[comboChoice.ComboBox_Choice.SelectedIndex]; AddElement(tuple.Item2, "Group", "PRG", tuple.Item3, tuple.Item1); }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        private void JellyButton_AddNewPrimitive_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                AddPrimitive();
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Creates a plane primitive under the current view. It is added to VRView.Primitives only
        /// after the server accepts it.
        /// </summary>
        private async Task AddPrimitive()
        {
            PrimitiveObj primitive;
            try
            {
                // The ID is 24 characters from RandUpperSafeString, lowercased, and is created
                // here so the server and the local list use the same ID.
                primitive = new() { ID = ToolkitFunctions.RandUpperSafeString(24).ToLower(), ParentID = VRView.ID, Type = "plane" };
                string url = Settings.Default.vrPlanograms + "/addprimitive";

                Dictionary<string, string> parameters = new() { { "usr", Installation }, { "g", Settings.Default.guid }, { "id", primitive.ID }, { "parent", VRView.ID }, { "type", "plane" } };
                Wait = true;
                using HttpResponseMessage response = await App.WebClient.PostAsync(url, new FormUrlEncodedContent(parameters));
                if (response.IsSuccessStatusCode) Application.Current.Dispatcher.Invoke(() => VRView.Primitives.Add(primitive));
            }
            catch { }
            if (wait) Wait = false;
        }

        private void ComboBox_PrimitiveType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // The change is sent only when the selected item is a string that differs from the
                // primitive's current Type, and ChangePrimitiveValue is started without awaiting.
                if (sender is ComboBox comboBox && comboBox.DataContext is PrimitiveObj primitive && comboBox.SelectedItem != null) if (comboBox.SelectedItem is string newValue && newValue != primitive.Type) ChangePrimitiveValue(primitive, "Type", newValue); 
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
        #endregion
    }
}
