/*
 * Edits the details of one planogram in a dialog, with text boxes and combo boxes for its fields
 * and two editable grids for its rotation rows and viewpoint rows. The constructor copies every
 * rotation and viewpoint list, so row edits, reordering, insertion and deletion in this code touch
 * only those copies. It also fills the drop-downs from the values used across all planograms in
 * the same document. Lost-focus handlers turn typed text into stored long integers. The green tick
 * gathers every changed field into one undoable action, applies it and adds it to the document's
 * undo list, while the red cross and Escape close without recording anything.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Net.Mail;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System;
using System.Linq;

namespace Spanner2
{
	/// <summary>
	/// Interaction logic for PlanogramEditor.xaml
	/// </summary>
	public partial class PlanogramEditor : Window
    {
        /// <summary>
        /// The planogram being edited; it is also the window's DataContext, and its values are the
        /// baseline that GreenTick_Click compares the controls against.
        /// </summary>
        public PlanogramObj EditPlan { get; set; }
        /// <summary>
        /// Working copies of the planogram's rotation rows, one new list per row, so the grid can
        /// change them while EditPlan.Rotations keeps its old values for the comparison and the
        /// undo record.
        /// </summary>
        public ObservableCollection<List<long>> EditPlanRotations { get; set; }
        /// <summary>
        /// Working copies of the planogram's viewpoint rows, copied the same way as the rotations.
        /// </summary>
        public ObservableCollection<List<long>> EditPlanViewPoints { get; set; }

        public PlanogramEditor(PlanogramObj planogram)
        {
            InitializeComponent();
            try
            {
                EditPlan = planogram;
                EditPlanRotations = new ObservableCollection<List<long>>();
                // Each inner list is copied element by element rather than added as is; sharing
                // the same list objects would let grid edits change the planogram directly and
                // make the change check in GreenTick_Click always see no difference.
                foreach (List<long> r in EditPlan.Rotations)
                {
                    List<long> rot = new List<long>();
                    r.ForEach(rt =>
                    {
                        rot.Add(rt);
                    });
                    EditPlanRotations.Add(rot);
                }
                EditPlanViewPoints = new ObservableCollection<List<long>>();
                foreach (List<long> r in EditPlan.ViewPoints)
                {
                    List<long> rot = new List<long>();
                    r.ForEach(rt =>
                    {
                        rot.Add(rt);
                    });
                    EditPlanViewPoints.Add(rot);
                }
                // The copies must exist before DataContext is set, because the grids reach them
                // through this window's properties.
                DataContext = EditPlan;
                SetDropDowns();
                // Comments are stored with "<¶>" marking each line break; GreenTick_Click turns
                // the text box's line breaks back into that marker before comparing.
                TextBox_Comments.Text = EditPlan.Comments.Replace("<¶>", "\r\n");
            }
            catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
        }

        /// <summary>
        /// Closes without building an action, so all edits in the controls and the working copies
        /// are dropped.
        /// </summary>
        private void RedCross_Click(object sender, RoutedEventArgs e)
        {
            try { Close(); } catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
        }

        /// <summary>
        /// Builds a list of (property name, old value, new value) tuples, one per changed field,
        /// and commits them as a single undo step with a single DoingDo call.
        /// </summary>
        private void GreenTick_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                List<Tuple<string, object, object>> actions = new List<Tuple<string, object, object>>();
                if (TextBox_PlanogramName.Text != EditPlan.Name)
                    actions.Add(new Tuple<string, object, object>("Name", EditPlan.Name, TextBox_PlanogramName.Text));
                if (ComboBox_Groups.Text != EditPlan.Group)
                    actions.Add(new Tuple<string, object, object>("Group", EditPlan.Group, ComboBox_Groups.Text));
                if (ComboBox_Departments.Text != EditPlan.Department)
                    actions.Add(new Tuple<string, object, object>("Department", EditPlan.Department, ComboBox_Departments.Text));
                if (ComboBox_Categories.Text != EditPlan.Category)
                    actions.Add(new Tuple<string, object, object>("Category", EditPlan.Category, ComboBox_Categories.Text));
                if (ComboBox_SubCategories.Text != EditPlan.SubCategory)
                    actions.Add(new Tuple<string, object, object>("SubCategory", EditPlan.SubCategory, ComboBox_SubCategories.Text));
                if (ComboBox_Clusters.Text != EditPlan.Cluster)
                    actions.Add(new Tuple<string, object, object>("Cluster", EditPlan.Cluster, ComboBox_Clusters.Text));
                if (ComboBox_Regions.Text != EditPlan.Region)
                    actions.Add(new Tuple<string, object, object>("Region", EditPlan.Region, ComboBox_Regions.Text));
                // The combo shows localized status names, but the stored values "Existing" and
                // "Proposed" are kept in English, so those two are mapped back before being
                // recorded; any other status is recorded as typed.
                if (ComboBox_Stati.Text != EditPlan.StatusDisplay)
                {
                    if (ComboBox_Stati.Text == SpannerLanguage.Existing)
                        actions.Add(new Tuple<string, object, object>("Status", EditPlan.Status, "Existing"));
                    else if (ComboBox_Stati.Text == SpannerLanguage.Proposed)
                        actions.Add(new Tuple<string, object, object>("Status", EditPlan.Status, "Proposed"));
                    else
                        actions.Add(new Tuple<string, object, object>("Status", EditPlan.Status, ComboBox_Stati.Text));
                }
                if (ComboBox_Outlet.SelectedIndex != EditPlan.SelectedOutletIndex)
                    actions.Add(new Tuple<string, object, object>("SelectedOutletIndex", EditPlan.SelectedOutletIndex, ComboBox_Outlet.SelectedIndex));
                if (ComboBox_Channel.SelectedIndex != EditPlan.SelectedChannelIndex)
                    actions.Add(new Tuple<string, object, object>("SelectedChannelIndex", EditPlan.SelectedChannelIndex, ComboBox_Channel.SelectedIndex));
                // Text that does not parse, or a negative number, records no action, so the old
                // value stays without any message.
                if (TextBox_Stores.Text != EditPlan.Stores.ToString())
                    if (int.TryParse(TextBox_Stores.Text, out int i1))
                        if (i1 >= 0)
                            actions.Add(new Tuple<string, object, object>("Stores", EditPlan.Stores, i1));
                if (TextBox_Weighted.Text != EditPlan.Weighted.ToString())
                    if (double.TryParse(TextBox_Weighted.Text, out double d1))
                        if (d1 >= 0)
                            actions.Add(new Tuple<string, object, object>("Weighted", EditPlan.Weighted, d1));
                // The extra value check skips text that differs only in format; for example "2.0"
                // is not equal to the text "2" but parses to the same 2, so no action is added.
                if (TextBox_CaseRule.Text != EditPlan.CaseRule.ToString())
                    if (double.TryParse(TextBox_CaseRule.Text, out double d2))
                        if (d2 >= 0)
                            if (d2 != EditPlan.CaseRule)
                                actions.Add(new Tuple<string, object, object>("CaseRule", EditPlan.CaseRule, d2));
                if (TextBox_MinimumDaysCover.Text != EditPlan.MinimumDaysCover.ToString())
                    if (double.TryParse(TextBox_MinimumDaysCover.Text, out double d3))
                        if (d3 >= 0)
                            if (d3 != EditPlan.MinimumDaysCover)
                                actions.Add(new Tuple<string, object, object>("MinimumDaysCover", EditPlan.MinimumDaysCover, d3));
                if (TextBox_DesiredDaysCover.Text != EditPlan.DesiredDaysCover.ToString())
                    if (double.TryParse(TextBox_DesiredDaysCover.Text, out double d4))
                        if (d4 >= 0)
                            if (d4 != EditPlan.DesiredDaysCover)
                                actions.Add(new Tuple<string, object, object>("DesiredDaysCover", EditPlan.DesiredDaysCover, d4));
                if (TextBox_Comments.Text.Replace("\r\n", "<¶>") != EditPlan.Comments)
                    actions.Add(new Tuple<string, object, object>("Comments", EditPlan.Comments, TextBox_Comments.Text.Replace("\r\n", "<¶>")));
                // The || stops at a count mismatch, so the element loop only runs when both lists
                // have the same number of rows. Only the first five entries of each row are
                // compared, matching the five-entry rows that Button_MoveRotation_Click creates.
                if (EditPlanRotations.Count != EditPlan.Rotations.Count || Enumerable.Any(Enumerable.Range(0, EditPlanRotations.Count), i1 => Enumerable.Any(Enumerable.Range(0, 5), i2 => EditPlanRotations[i1][i2] != EditPlan.Rotations[i1][i2])))
                    actions.Add(new Tuple<string, object, object>("Rotations", EditPlan.Rotations.ToList(), EditPlanRotations.ToList()));
                if (EditPlanViewPoints.Count != EditPlan.ViewPoints.Count || Enumerable.Any(Enumerable.Range(0, EditPlanViewPoints.Count), i1 => Enumerable.Any(Enumerable.Range(0, EditPlanViewPoints[i1].Count), i2 => EditPlanViewPoints[i1][i2] != EditPlan.ViewPoints[i1][i2])))
                    actions.Add(new Tuple<string, object, object>("Viewpoints", EditPlan.ViewPointsStrings, string.Join(".", EditPlanViewPoints.Select(vp => string.Join(":", vp.Select(lng => lng.ToString(System.Globalization.CultureInfo.InvariantCulture)))))));
                // When nothing changed, no undo entry is added and the window just closes.
                if (actions.Count > 0)
                {
                    DoingObj undo = new DoingObj(EditPlan.Doc) { targetObject = EditPlan, doingAction = "Change Planogram Details", doingReference = actions.Count.ToString(), referenceObject1 = actions };
                    // The action is applied first and then added to the undo list, so undoing
                    // reverses a change that has already happened.
                    undo.DoingDo(false);
                    EditPlan.Doc.AddUndo(undo);
                }
                Close();
            }
            catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
        }

        /// <summary>
        /// Fills each classification combo with the distinct values used by all planograms in the
        /// document, sorted, so the user can pick an existing value or type a new one.
        /// </summary>
        void SetDropDowns()
        {
            try
            {
                ComboBox_Groups.ItemsSource = EditPlan.Doc.Planograms.Select(pln => pln.Group).Distinct().OrderBy(s => s).ToList();
                ComboBox_Departments.ItemsSource = EditPlan.Doc.Planograms.Select(pln => pln.Department).Distinct().OrderBy(s => s).ToList();
                ComboBox_Categories.ItemsSource = EditPlan.Doc.Planograms.Select(pln => pln.Category).Distinct().OrderBy(s => s).ToList();
                ComboBox_SubCategories.ItemsSource = EditPlan.Doc.Planograms.Select(pln => pln.SubCategory).Distinct().OrderBy(s => s).ToList();
                ComboBox_Clusters.ItemsSource = EditPlan.Doc.Planograms.Select(pln => pln.Cluster).Distinct().OrderBy(s => s).ToList();
                ComboBox_Regions.ItemsSource = EditPlan.Doc.Planograms.Select(pln => pln.Region).Distinct().OrderBy(s => s).ToList();
                // The current values are set after ItemsSource is assigned, so they match the list
                // items when those items exist.
                ComboBox_Groups.Text = EditPlan.Group;
                ComboBox_Departments.Text = EditPlan.Department;
                ComboBox_Categories.Text = EditPlan.Category;
                ComboBox_SubCategories.Text = EditPlan.SubCategory;
                ComboBox_Clusters.Text = EditPlan.Cluster;
                ComboBox_Regions.Text = EditPlan.Region;
                List<string> statuses = EditPlan.Doc.Planograms.Select(pln => pln.StatusDisplay).Distinct().OrderBy(s => s).ToList();
                // The localized Existing and Proposed always come first; other statuses follow in
                // sorted order, skipping repeats and the raw English "Existing" and "Proposed" so
                // those two never show twice.
                List<string> statl = new List<string>() { SpannerLanguage.Existing, SpannerLanguage.Proposed };
                statuses.ForEach(s =>
                {
                    if (!statl.Contains(s))
                        if (s != "Existing" && s != "Proposed")
                            statl.Add(s);
                });
                ComboBox_Stati.ItemsSource = statl;
                ComboBox_Stati.Text = EditPlan.StatusDisplay;
            }
            catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
        }

        /// <summary>
        /// A planogram name must be non-empty and differ from every other planogram in the
        /// document; while it is not, the box turns red and the OK tick is hidden, so
        /// GreenTick_Click cannot be reached.
        /// </summary>
        private void TextBox_PlanogramName_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                if (sender is TextBox t)
                {
                    if (t.Text.Length == 0 || EditPlan.Doc.Planograms.Any(pln=>pln != EditPlan && pln.Name == t.Text))
                    {
                        t.Background = Brushes.Red;
                        GreenTick_OK.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        t.Background = Brushes.White;
                        GreenTick_OK.Visibility = Visibility.Visible;
                    }
                }
            }
            catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
        }

        /// <summary>
        /// Escape closes the window just like the red cross, with no action recorded.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.Key == Key.Escape) Close();
            }
            catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
        }

        /// <summary>
        /// Writes the typed value back into the rotation row when its text box loses focus, then
        /// refreshes the box from the stored number.
        /// </summary>
        private void TextBox_Rotation_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is TextBox t)
                {
                    if (t.DataContext is List<long> rot)
                    {
                        BindingExpression exp = t.GetBindingExpression(TextBox.TextProperty);
                        if (exp != null)
                        {
                            // The binding path has the form "[n]", and only its single character
                            // after the bracket is read as the column index, so this works for
                            // columns 0 to 9.
                            if (int.TryParse(exp.ResolvedSourcePropertyName.Substring(1, 1), out int i))
                            {
                                // Column 2 is an angle in degrees. It is wrapped into the range
                                // -180 to 180, then stored in hundredths with the fraction dropped
                                // toward zero, so 370.456° becomes 10.456 and is stored as 1045.
                                // It is read as a decimal, so a shown 0.29 gives 29, not 28.
                                if (exp.ResolvedSourcePropertyName == "[2]")
                                {
                                    // If the text does not parse, the stored value stays as it was
                                    // and UpdateTarget puts the old text back in the box.
                                    if (decimal.TryParse(t.Text.Replace("°", string.Empty), out decimal d))
                                    {
                                        // Decimal remainder keeps the sign of the left side, so
                                        // -370 gives -10 here; the loops then move values such as
                                        // 270 to -90.
                                        d = d % 360;
                                        while (d > 180) d = d - 360;
                                        while (d < -180) d = d + 360;
                                        d = Math.Round(d * 100, MidpointRounding.ToZero);
                                        rot[i] = Convert.ToInt64(d);
                                    }
                                }
                                else
                                {
                                    // Every column other than the angle is treated as a physical
                                    // length and converted to the program's internal unit.
                                    rot[i] = EditPlan.Doc.App.PhysicalMeasurementToSpannerMeasurement(t.Text);
                                }
                                exp.UpdateTarget();
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
        }

        /// <summary>
        /// The button's Tag chooses the action, and its DataContext is the row it sits in.
        /// </summary>
        private void Button_MoveRotation_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button b1 &&
                    b1.Tag is string s1 &&
                    b1.DataContext is List<long> rot)
                {
                    // IndexOf compares lists by reference, so it finds this exact row object; a
                    // row that is no longer in the collection gives -1 and nothing happens.
                    if (EditPlanRotations.IndexOf(rot) is var i1 and not -1)
                    {
                        switch (s1)
                        {
                            case "Up":
                                // Up and Down are ignored at the first and last row. For example,
                                // with rows A, B, C, pressing Up on B removes it and inserts it at
                                // index 0, giving B, A, C.
                                if (i1 > 0)
                                {
                                    EditPlanRotations.Remove(rot);
                                    EditPlanRotations.Insert(i1 - 1, rot);
                                }
                                break;
                            case "Down":
                                if (i1 < EditPlanRotations.Count - 1)
                                {
                                    EditPlanRotations.Remove(rot);
                                    EditPlanRotations.Insert(i1 + 1, rot);
                                }
                                break;
                            case "Delete":
                                EditPlanRotations.Remove(rot);
                                break;
                            case "Insert":
                                // New rows have five zero entries, the width that GreenTick_Click
                                // compares.
                                EditPlanRotations.Insert(i1 + 1, new List<long>() { 0, 0, 0, 0, 0 });
                                break;
                        }
                    }
                }
                else if (sender is Button b2 &&
                   b2.Tag is string s2 &&
                   s2 == "Add")
                    EditPlanRotations.Add(new List<long>() { 0, 0, 0, 0, 0 });
            }
            catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
        }

        /// <summary>
        /// Unlike the rotation handler, a button with no row falls back to an empty list that is
        /// not in the collection, so the index is -1 and Add and Insert still work from buttons
        /// outside the grid.
        /// </summary>
        private void Button_MoveViewPoint_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button b &&
                    b.Tag is string s)
                {
                    List<long> vp = new List<long>();
                    if (b.DataContext is List<long> l1 &&
                        EditPlanViewPoints.Contains(l1))
                        vp = l1;
                    if (EditPlanViewPoints.IndexOf(vp) is var i)
                    {
                        switch (s)
                        {
                            case "Add":
                                // A new viewpoint captures the planogram's current camera: the
                                // position is stored as is, while look direction and field of view
                                // are stored times 100 and rounded, so a field of view of 45.5 is
                                // stored as 4550.
                                EditPlanViewPoints.Add(new List<long>() { EditPlan.ViewPointX, EditPlan.ViewPointY, EditPlan.ViewPointZ, Convert.ToInt64(EditPlan.LookX * 100), Convert.ToInt64(EditPlan.LookY * 100), Convert.ToInt64(EditPlan.LookZ * 100), Convert.ToInt64(EditPlan.FieldOfView * 100) });
                                break;
                            case "Insert":
                                // With no row (index -1) this inserts at position 0, at the top of
                                // the list.
                                EditPlanViewPoints.Insert(i + 1, new List<long>() { EditPlan.ViewPointX, EditPlan.ViewPointY, EditPlan.ViewPointZ, Convert.ToInt64(EditPlan.LookX * 100), Convert.ToInt64(EditPlan.LookY * 100), Convert.ToInt64(EditPlan.LookZ * 100), Convert.ToInt64(EditPlan.FieldOfView * 100) });
                                break;
                            case "Delete":
                                // Delete only acts when the row was found.
                                if (i >= 0)
                                    EditPlanViewPoints.Remove(vp);
                                break;
                            case "Up":
                                if (i > 0)
                                {
                                    EditPlanViewPoints.Remove(vp);
                                    EditPlanViewPoints.Insert(i - 1, vp);
                                }
                                break;
                            case "Down":
                                if (i < EditPlanViewPoints.Count - 1)
                                {
                                    EditPlanViewPoints.Remove(vp);
                                    EditPlanViewPoints.Insert(i + 1, vp);
                                }
                                break;
                        }
                    }
                }
            }
            catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
        }

        /// <summary>
        /// Writes an edited viewpoint cell back into its row. The row is taken from the binding's
        /// resolved source rather than the DataContext.
        /// </summary>
        private void TextBox_ViewPoint_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is TextBox t)
                {
                    BindingExpression exp = t.GetBindingExpression(TextBox.TextProperty);
                    if (exp != null)
                    {
                        if (exp.ResolvedSource is List<long> vp)
                            if (int.TryParse(exp.ResolvedSourcePropertyName.Substring(1, 1), out int i))
                            {
                                // Columns 0 to 2 are positions converted from physical units;
                                // higher columns are plain numbers kept in hundredths, so "12.34"
                                // becomes 1234.
                                if (i < 3)
                                    vp[i] = EditPlan.Doc.App.PhysicalMeasurementToSpannerMeasurement(t.Text);
                                else
                                    if (double.TryParse(t.Text, out double d))
                                    vp[i] = Convert.ToInt64(d * 100);
                            }
                        // Refreshing even after a failed parse puts the stored value back into the
                        // box.
                        exp.UpdateTarget();
                    }
                }
            }
            catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
        }
    }
}
