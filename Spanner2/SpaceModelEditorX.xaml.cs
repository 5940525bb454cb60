/*
 * A WPF dialog that edits a SpaceModelObj in place: the model holds law groups, and each group
 * holds index laws whose rows or parameters depend on the group's law type. The constructor stores
 * the model's SettingsString, and GreenTick_Click compares against it to decide the dialog result.
 * Most row handlers find the law that owns an edited DoubleDoubleObj by searching only the
 * selected group's SpaceIndices, so they do nothing while no group is selected. Several handlers
 * remove an item and insert it again at the same position, so any listener to that collection sees
 * a removal and an insertion for it. Every handler passes exceptions to
 * MainWindow.SharedApp.ProcessError instead of letting them escape.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Spanner2;

/// <summary>
/// Interaction logic for SpaceModelEditorX.xaml
/// </summary>
public partial class SpaceModelEditorX : Window, System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Settings text of the model when the dialog opened; GreenTick_Click compares the current
    /// settings against it to tell whether anything changed.
    /// </summary>
    string preSpaceModel;
    /// <summary>
    /// Backing field for SpaceModel; handlers write through this field, so changes to the model's
    /// contents raise no SpaceModel notification from this window.
    /// </summary>
    SpaceModelObj spaceModel;
    /// <summary>
    /// The group whose laws the value-index, move and add-law handlers act on; it is null until a
    /// group is chosen.
    /// </summary>
    SpaceLawGroupObj selectedSpaceGroup;


    /// <summary>
    /// Set once by the constructor; the setter raises PropertyChanged so bindings pick up the
    /// model.
    /// </summary>
    public SpaceModelObj SpaceModel
    {
        get { return spaceModel; }
        set
        {
            spaceModel = value; NotifyPropertyChanged("SpaceModel");
        }
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the caller's name only when no argument is given; every caller
    /// here passes the name explicitly.
    /// </summary>
    private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
    {
        if (PropertyChanged != null)
            PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Lets code outside the window raise a change notification for any property name.
    /// </summary>
    public void CallPropertyChanged(string propertyName)
    {
        NotifyPropertyChanged(propertyName);
    }


    /// <summary>
    /// Read from the shared app on every access, so it can be null or change while the dialog is
    /// open; each use checks for null first.
    /// </summary>
    public DocumentObj? Doc { get { return MainWindow.SharedApp.SelectedDocument; } }
    public SpaceLawGroupObj? SelectedSpaceGroup
    {
        get { return selectedSpaceGroup; }
        // For a value-indexed group, GetPropertyValuesIndices runs on each law before the
        // notification, so bindings that re-read the group see the laws after that call.
        set
        {
            selectedSpaceGroup = value;
            if (selectedSpaceGroup != null && selectedSpaceGroup.LawType == SpaceLawType.ValueIndexed)
            {
                foreach (SpaceIndexLawObj spaceLaw in selectedSpaceGroup.SpaceIndices)
                {
                    spaceLaw.GetPropertyValuesIndices();
                }
            }
            NotifyPropertyChanged("SelectedSpaceGroup");
        }
    }

    /// <summary>
    /// Filled by ComboBox_ClassHeading_SelectionChanged and emptied on each selection change.
    /// </summary>
    public ObservableCollection<string> ClassificationValues { get; } = [];
    /// <summary>
    /// Filled once in the constructor with four entries in the order previous and latest for time
    /// 1, then previous and latest for time 2.
    /// </summary>
    public ObservableCollection<string> TimeOptions { get; } = [];

    public SpaceModelEditorX(SpaceModelObj spaceModel)
    {
        InitializeComponent();
        SetTimeOptions();

        this.SpaceModel = spaceModel;
        // Taken after the model is assigned and before any edit, so it is the baseline for the
        // change test on closing.
        preSpaceModel = spaceModel.SettingsString();
    }

    /// <summary>
    /// With a document, the week counts come from Doc.Time1 and Doc.Time2; for example, a Time1 of
    /// 4 makes the first entry the Previous label, 4 and the Weeks label joined by spaces.
    /// </summary>
    private void SetTimeOptions()
    {
        // If no document open
        if (Doc == null)
        {
            TimeOptions.Add(SpannerLanguage.Time + " 1 " + SpannerLanguage.Previous);
            TimeOptions.Add(SpannerLanguage.Time + " 1 " + SpannerLanguage.Latest);
            TimeOptions.Add(SpannerLanguage.Time + " 2 " + SpannerLanguage.Previous);
            TimeOptions.Add(SpannerLanguage.Time + " 2 " + SpannerLanguage.Latest);
        }
        else
        {
            TimeOptions.Add($"{SpannerLanguage.Previous} {Doc.Time1} {SpannerLanguage.Weeks}");
            TimeOptions.Add($"{SpannerLanguage.Latest} {Doc.Time1} {SpannerLanguage.Weeks}");
            TimeOptions.Add($"{SpannerLanguage.Previous} {Doc.Time2} {SpannerLanguage.Weeks}");
            TimeOptions.Add($"{SpannerLanguage.Latest} {Doc.Time2} {SpannerLanguage.Weeks}");
        }
    }


    /// <summary>
    /// A new group gets PropertyName "Y" and whatever law type SpaceLawGroupObj gives by default,
    /// and it becomes the selected group.
    /// </summary>
    private void Button_AddRuleGroup_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Default
            SpaceLawGroupObj spaceLawGroup = new()
            {
                PropertyName = "Y"
            };

            spaceModel.SpaceLawGroups.Add(spaceLawGroup);
            // Assigned through the property, not the field, so value-indexed loading and the
            // notification both run.
            this.SelectedSpaceGroup = spaceLawGroup;

        }
        catch (Exception err)
        {
            MainWindow.SharedApp.ProcessError(err);
        }
    }

    /// <summary>
    /// Lists the distinct values that the chosen classification takes across the document's
    /// products, sorted with the default string comparer; for example, values "B", "A", "B" give
    /// "A", "B".
    /// </summary>
    private void ComboBox_ClassHeading_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        try
        {
            // Cleared first so that an out-of-range selection, or no open document, leaves the
            // list empty.
            ClassificationValues.Clear();

            ComboBox? c = sender as ComboBox;
            if (c != null)
            {
                // Fill the classification headings list with the heading value labels for the selected class heading
                if (c.SelectedIndex > 0 && Doc != null && c.SelectedIndex < Doc.ClassificationHeadings.Count)
                {
                    int classIndex = c.SelectedIndex;
                    List<string> headings = [.. Doc.Products.Select(pr => pr.Classifications[classIndex]).Distinct().OrderBy(s => s)];
                    foreach (string heading in headings)
                    {
                        ClassificationValues.Add(heading);
                    }
                }
            }
        }
        catch (Exception err)
        {
            MainWindow.SharedApp.ProcessError(err);
        }
    }

    /// <summary>
    /// Acts only when the chosen index differs from the group's LawTypeIndex, so a selection that
    /// already matches the stored type leaves the laws untouched.
    /// </summary>
    private void ComboBox_LawTypeChange_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        try
        {
            ComboBox? c = sender as ComboBox;
            if (c != null)
            {
                object? o = c.DataContext;
                SpaceLawGroupObj? spaceLawGroup = o as SpaceLawGroupObj;
                if (spaceLawGroup != null)
                {

                    if (c.SelectedIndex != spaceLawGroup.LawTypeIndex)
                    {
                        // Written before the laws are reset, because SetSpaceIndexLawDefaultValues
                        // picks the defaults from Group.LawType.
                        spaceLawGroup.LawTypeIndex = c.SelectedIndex;

                        // Create a list of all the current indices
                        List<SpaceIndexLawObj> spaceLaws = [.. spaceLawGroup.SpaceIndices];

                        // Clear them from the indices list
                        spaceLawGroup.SpaceIndices.Clear();

                        // Change the indices back one by one
                        foreach (SpaceIndexLawObj spaceLaw in spaceLaws)
                        {
                            SetSpaceIndexLawDefaultValues(spaceLaw);
                        }

                        // Add the changed indices back
                        spaceLaws.ForEach(x => spaceLawGroup.SpaceIndices.Add(x));
                    }
                }
            }
        }
        catch (Exception err)
        {
            MainWindow.SharedApp.ProcessError(err);
        }
    }

    /// <summary>
    /// Runs one edit per TextBox Tag; unknown tags and text boxes without a string Tag are ignored.
    /// </summary>
    private void TextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        try
        {
            TextBox? t = sender as TextBox;
            if (t != null)
            {
                string? tag = t.Tag as string;
                if (tag != null)
                {
                    switch (tag)
                    {
                        case "RuleDescription":
                            // A non-empty description is stored only if GroupRuleFunctions can
                            // build a rule from it; otherwise the box turns orange and the stored
                            // description keeps its previous value.
                            if (t.DataContext is SpaceIndexLawObj)
                            {
                                SpaceIndexLawObj spaceLaw = t.DataContext as SpaceIndexLawObj;
                                string desc = t.Text.Trim();
                                if (!string.IsNullOrEmpty(desc))
                                {
                                    // Check that it is a valid group rule
                                    if (GroupRuleFunctions.MakeRuleFromDescription(desc) != null)
                                    {
                                        spaceLaw.RuleDescription = desc;
                                        t.Background = Brushes.White;
                                    }
                                    else
                                    {
                                        t.Background = Brushes.Orange;
                                    }
                                }
                                else if (spaceLaw.Rule != null || !string.IsNullOrEmpty(spaceLaw.RuleDescription))
                                {
                                    spaceLaw.RuleDescription = string.Empty;
                                }
                            }
                            break;
                        case "ValueIndices_Value":
                            double value;
                            // Uses TryParse with the current culture; text that does not parse is
                            // dropped without feedback.
                            if (double.TryParse(t.Text, out value))
                            {
                                object? o = t.DataContext;
                                DoubleDoubleObj? dd = o as DoubleDoubleObj;
                                if (dd != null)
                                {
                                    dd.Double1 = value;

                                    if (this.selectedSpaceGroup != null)
                                    {
                                        SpaceIndexLawObj? spacelaw = selectedSpaceGroup.SpaceIndices
                                            .FirstOrDefault(sli => sli.Indices.Contains(dd));
                                        if (spacelaw != null)
                                        {
                                            int lawIndex = spacelaw.Indices.IndexOf(dd);
                                            // Rows stay ordered by Double1. For example, with
                                            // values 1, 2, 3, editing the 1 to 5 gives lawIndex 0
                                            // but ddIndex 2, so the list is rebuilt as 2, 3, 5.
                                            List<DoubleDoubleObj> ddlaws = [.. spacelaw.Indices.OrderBy(h => h.Double1)];
                                            int ddIndex = ddlaws.IndexOf(dd);
                                            if (lawIndex != ddIndex)
                                            {
                                                spacelaw.Indices.Clear();
                                                ddlaws.ForEach(j => spacelaw.Indices.Add(j));
                                            }

                                            // Called whether or not the rows were reordered.
                                            spacelaw.SetPropertyValuesIndices();
                                        }
                                    }
                                }
                            }
                            break;
                        case "ValueIndices_Index":
                            double index;
                            // Changing Double2 cannot change the order, because rows are sorted
                            // only by Double1, so no re-sort happens here.
                            if (double.TryParse(t.Text, out index))
                            {
                                object? o = t.DataContext;
                                DoubleDoubleObj? dd = o as DoubleDoubleObj;
                                if (dd != null)
                                {
                                    dd.Double2 = index;

                                    if (this.selectedSpaceGroup != null)
                                    {
                                        SpaceIndexLawObj? spacelaw = selectedSpaceGroup.SpaceIndices
                                            .FirstOrDefault(sli => sli.Indices.Contains(dd));
                                        if (spacelaw != null)
                                        {
                                            spacelaw.SetPropertyValuesIndices();
                                        }
                                    }
                                }
                            }
                            break;
                        default:
                            break;
                    }


                }
            }
        }
        catch (Exception err)
        {
            MainWindow.SharedApp.ProcessError(err);
        }
    }

    /// <summary>
    /// Clicking a group's panel selects that group through the property.
    /// </summary>
    private void StackPanel_MouseDown(object sender, MouseButtonEventArgs e)
    {

        try
        {
            StackPanel? stackP = sender as StackPanel;
            if (stackP != null)
            {
                SpaceLawGroupObj? spaceLawGroup = stackP.DataContext as SpaceLawGroupObj;
                if (spaceLawGroup != null)
                {
                    this.SelectedSpaceGroup = spaceLawGroup;
                }
            }

        }
        catch (Exception err)
        {
            MainWindow.SharedApp.ProcessError(err);
        }
    }

    private void Button_AddValueIndex_Click(object sender, RoutedEventArgs e)
    {

        try
        {
            Button? button = sender as Button;
            if (button != null)
            {
                SpaceIndexLawObj? spaceIndexLaw = button.DataContext as SpaceIndexLawObj;
                if (spaceIndexLaw != null)
                {
                    // An empty law starts with the row (1, 1). Otherwise the new row's Double1 is
                    // one more than the last row's and its Double2 is copied; after (3, 0.8) the
                    // new row is (4, 0.8).
                    if (spaceIndexLaw.Indices.Count == 0)
                    {
                        // First indices on start up
                        spaceIndexLaw.Indices.Add(new DoubleDoubleObj() { Double1 = 1.0, Double2 = 1.0 });
                    }
                    else
                    {
                        // Just add to the end
                        spaceIndexLaw.Indices.Add(new DoubleDoubleObj() { Double1 = spaceIndexLaw.Indices.Last().Double1 + 1.0, Double2 = spaceIndexLaw.Indices.Last().Double2 });
                    }
                }
            }
        }
        catch (Exception err)
        {
            MainWindow.SharedApp.ProcessError(err);
        }
    }

    private void Button_DeleteValueIndex_Click(object sender, RoutedEventArgs e)
    {

        try
        {
            Button? button = sender as Button;
            if (button != null)
            {
                object? o = button.DataContext;
                DoubleDoubleObj? dd = o as DoubleDoubleObj;
                if (dd != null)
                {
                    if (selectedSpaceGroup != null)
                    {
                        SpaceIndexLawObj? spaceIndexLaw = selectedSpaceGroup.SpaceIndices.FirstOrDefault(sli => sli.Indices.Contains(dd));
                        if (spaceIndexLaw != null)
                        {
                            // A law keeps at least one row: with one row left, the click does
                            // nothing.
                            if (spaceIndexLaw.Indices.Count > 1) // Only delete row if more than one left
                            {
                                spaceIndexLaw.Indices.Remove(dd);
                                spaceIndexLaw.SetPropertyValuesIndices();
                            }
                        }
                    }

                }
            }
        }
        catch (Exception err)
        {
            MainWindow.SharedApp.ProcessError(err);
        }
    }

    /// <summary>
    /// The name is checked against saved settings entries that start with the name followed by "|";
    /// with a saved "Main|…", typing "Main" turns the box orange but "Mai" stays green. The colour
    /// is the only effect.
    /// </summary>
    private void TextBox_ModelName_TextChanged(object sender, TextChangedEventArgs e)
    {

        try
        {
            TextBox? t = sender as TextBox;
            if (t != null)
            {
                string propName = t.Text.Trim();
                if (Properties.Settings.Default.SpaceModels.Count == 0)
                {
                    t.Background = Brushes.LightGreen;
                }
                else if (Properties.Settings.Default.SpaceModels.OfType<string>().Any(s => s.StartsWith(propName + "|")))
                {
                    t.Background = Brushes.Orange;
                }
                else
                {
                    t.Background = Brushes.LightGreen;
                }
            }
        }
        catch (Exception err)
        {
            MainWindow.SharedApp.ProcessError(err);
        }
    }

    /// <summary>
    /// Clears both Indices and Parameters, then seeds them according to the owning group's law
    /// type.
    /// </summary>
    private void SetSpaceIndexLawDefaultValues(SpaceIndexLawObj spaceIndexLaw)
    {
        try
        {

            spaceIndexLaw.Indices.Clear();
            spaceIndexLaw.Parameters.Clear();
            switch (spaceIndexLaw.Group.LawType)
            {
                case SpaceLawType.ValueIndexed:
                    // A value-indexed law starts with two rows, (1, 1) and (2, 1).
                    spaceIndexLaw.Indices.Add(new DoubleDoubleObj { Double1 = 1.0, Double2 = 1.0 });
                    spaceIndexLaw.Indices.Add(new DoubleDoubleObj { Double1 = 2.0, Double2 = 1.0 });
                    spaceIndexLaw.SetPropertyValuesIndices();
                    break;
                case SpaceLawType.Exponential:
                    // Other types seed only Double1 of each parameter, for example 1, -1, 0 for
                    // Exponential; a law type with no case here is left with no rows and no
                    // parameters.
                    spaceIndexLaw.Parameters.Add(new DoubleDoubleObj { Double1 = 1.0 });
                    spaceIndexLaw.Parameters.Add(new DoubleDoubleObj { Double1 = -1.0 });
                    spaceIndexLaw.Parameters.Add(new DoubleDoubleObj { Double1 = 0 });
                    break;
                case SpaceLawType.Log:
                    spaceIndexLaw.Parameters.Add(new DoubleDoubleObj { Double1 = 1.0 });
                    spaceIndexLaw.Parameters.Add(new DoubleDoubleObj { Double1 = 0 });
                    break;
                case SpaceLawType.Power:
                    spaceIndexLaw.Parameters.Add(new DoubleDoubleObj { Double1 = 1.0 });
                    spaceIndexLaw.Parameters.Add(new DoubleDoubleObj { Double1 = 0.5 });
                    spaceIndexLaw.Parameters.Add(new DoubleDoubleObj { Double1 = 0 });
                    break;
                case SpaceLawType.Polynomial:
                    spaceIndexLaw.Parameters.Add(new DoubleDoubleObj { Double1 = 1.0 });
                    spaceIndexLaw.Parameters.Add(new DoubleDoubleObj { Double1 = 1.0 });
                    spaceIndexLaw.Parameters.Add(new DoubleDoubleObj { Double1 = 0 });
                    break;
                default:
                    break;
            }

        }
        catch (Exception err)
        {
            // Errors are reported here and not rethrown, so a caller such as the law-type handler
            // carries on with the next law.
            MainWindow.SharedApp.ProcessError(err);
        }
    }

    private void JellyButton_AddSpaceLaw_Click(object sender, RoutedEventArgs e)
    {

        try
        {
            if (this.selectedSpaceGroup != null)
            {
                // Group must be set before SetSpaceIndexLawDefaultValues runs, because that method
                // switches on Group.LawType.
                SpaceIndexLawObj spaceIndex = new()
                {
                    Group = selectedSpaceGroup
                };
                SetSpaceIndexLawDefaultValues(spaceIndex);
                selectedSpaceGroup.SpaceIndices.Add(spaceIndex);
            }

        }
        catch (Exception err)
        {
            MainWindow.SharedApp.ProcessError(err);
        }
    }

    /// <summary>
    /// The "less" tag drops the first parameter while more than one remains; any other tag puts a
    /// parameter of 1 in front, so [1, 1, 0] becomes [1, 1, 1, 0].
    /// </summary>
    private void Button_ChangePolyParameters_Click(object sender, RoutedEventArgs e)
    {

        try
        {
            Button? but = sender as Button;
            if (but != null)
            {
                string? tag = but.Tag as string;
                if (tag != null)
                {
                    SpaceIndexLawObj? spaceIndex = but.DataContext as SpaceIndexLawObj;
                    if (spaceIndex != null && this.selectedSpaceGroup != null)
                    {
                        if (this.selectedSpaceGroup.SpaceIndices.Contains(spaceIndex))
                        {
                            int groupIndex = selectedSpaceGroup.SpaceIndices.IndexOf(spaceIndex);
                            // The law is taken out of the group before its parameters change and
                            // inserted again at groupIndex, so its position in the list is kept.
                            selectedSpaceGroup.SpaceIndices.Remove(spaceIndex);

                            if (tag == "less")
                            {
                                if (spaceIndex.Parameters.Count > 1)
                                {
                                    spaceIndex.Parameters.RemoveAt(0);
                                }
                            }
                            else
                            {
                                spaceIndex.Parameters.Insert(0, new DoubleDoubleObj { Double1 = 1 });
                            }

                            selectedSpaceGroup.SpaceIndices.Insert(groupIndex, spaceIndex);
                        }
                    }
                }
            }
        }
        catch (Exception err)
        {
            MainWindow.SharedApp.ProcessError(err);
        }
    }

    private void Button_DeleteRuleGroup_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Button? button = sender as Button;
            if (button != null)
            {
                SpaceLawGroupObj? spaceLawGroup = button.DataContext as SpaceLawGroupObj;
                // Removes the group from the model; the selected-group field is not changed here.
                if (spaceLawGroup != null && spaceModel.SpaceLawGroups.Contains(spaceLawGroup))
                {
                    spaceModel.SpaceLawGroups.Remove(spaceLawGroup);
                }
            }
        }
        catch (Exception err)
        {
            MainWindow.SharedApp.ProcessError(err);
        }
    }

    private void JellyButton_SelectGroup_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            JellyButton? button = sender as JellyButton;
            if (button != null)
            {
                SpaceLawGroupObj? spaceLawGroup = button.DataContext as SpaceLawGroupObj;
                if (spaceLawGroup != null)
                {
                    this.SelectedSpaceGroup = spaceLawGroup;
                }
            }
        }
        catch (Exception err)
        {
            MainWindow.SharedApp.ProcessError(err);
        }
    }

    private void GreenTick_Click(object sender, RoutedEventArgs e)
    {

        try
        {
            // Runs before SettingsString is read, so any values this call sets are part of the
            // comparison.
            this.SpaceModel.SettAllGroupsValuesIndices();
            if (preSpaceModel == null || preSpaceModel != spaceModel.SettingsString())
            {
                if (!string.IsNullOrEmpty(spaceModel.Name))
                {
                    // The result is true only when the settings differ from the opening snapshot
                    // and the model has a non-empty name; otherwise DialogResult stays unset, and
                    // a ShowDialog caller gets false.
                    this.DialogResult = true;
                }
            }
            this.Close();
        }
        catch (Exception err)
        {
            MainWindow.SharedApp.ProcessError(err);
        }
    }

    private void Button_MoveSpaceIndexLaw_Click(object sender, RoutedEventArgs e)
    {

        try
        {
            Button? button = sender as Button;
            if (button != null)
            {
                SpaceIndexLawObj? spaceIndexLaw = button.DataContext as SpaceIndexLawObj;
                if (spaceIndexLaw != null)
                {
                    string? tag = button.Tag as string;
                    if (tag != null)
                    {
                        if (this.selectedSpaceGroup != null)
                        {
                            // IndexOf is -1 for a law outside the selected group, and then nothing
                            // happens.
                            int index = this.selectedSpaceGroup.SpaceIndices.IndexOf(spaceIndexLaw);
                            if (index > -1)
                            {
                                switch (tag)
                                {
                                    case "Up":
                                        // Moving up stops at the first position and moving down
                                        // stops at the last; for example, Down on index 2 of four
                                        // laws moves it to index 3.
                                        if (index > 0)
                                        {
                                            selectedSpaceGroup.SpaceIndices.Remove(spaceIndexLaw);
                                            selectedSpaceGroup.SpaceIndices.Insert(index - 1, spaceIndexLaw);
                                        }
                                        break;
                                    case "Down":
                                        if (index < this.selectedSpaceGroup.SpaceIndices.Count - 1)
                                        {
                                            selectedSpaceGroup.SpaceIndices.Remove(spaceIndexLaw);
                                            selectedSpaceGroup.SpaceIndices.Insert(index + 1, spaceIndexLaw);
                                        }
                                        break;
                                    case "Delete":
                                        // Delete keeps no minimum, unlike row deletion, so a group
                                        // can end up with no laws.
                                        selectedSpaceGroup.SpaceIndices.Remove(spaceIndexLaw);
                                        break;
                                    default:
                                        break;
                                }

                            }
                        }
                    }
                }
            }
        }
        catch (Exception err)
        {
            MainWindow.SharedApp.ProcessError(err);
        }
    }

    private void Button_CopySettings_Click(object sender, RoutedEventArgs e)
    {

        try
        {
            // Puts the same settings text that is used for change detection on the clipboard; a
            // clipboard failure goes to ProcessError.
            Clipboard.SetText(spaceModel.SettingsString());
        }
        catch (Exception err)
        {
            MainWindow.SharedApp.ProcessError(err);
        }
    }
}
