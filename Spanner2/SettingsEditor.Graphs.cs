/*
 * Event handlers for the settings window that let the user add, reorder, insert and delete entries
 * in several bound lists: compare display settings, planogram automation routines, graphs and
 * their items, AI merchandising rules and preset planograms. Most list handlers read the entry
 * from the clicked control's DataContext and the action from its Tag, find the entry with IndexOf,
 * and move it by removing it and reinserting it at the neighbouring index. Graph and preset
 * planogram names are given numbered defaults and checked for uniqueness when their text boxes
 * lose focus. Preset planogram code is kept as one pipe-delimited string and converted to and from
 * tab- and newline-separated text on the clipboard. Every handler catches any exception and hands
 * it to MainWindow.SharedApp.ProcessError, so no failure escapes the event.
 */
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Runtime.CompilerServices;

namespace Spanner2
{
    /// <summary>
    /// Interaction logic for SettingsEditor.xaml
    /// </summary>
    public partial class SettingsEditor : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Applies the button's Tag ("Up", "Down", "Delete" or "Insert") to the setting bound to
        /// that button; any other Tag falls through the switch and changes nothing.
        /// </summary>
        private void Button_MoveCompareDisplaySetting_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button button && button.DataContext is StringStringObj setting && button.Tag is string tag)
                {
                    // IndexOf gives -1 when the setting is no longer in the collection, and then
                    // the whole switch is skipped.
                    int index = CompareDisplaySettings.IndexOf(setting);
                    if (index > -1)
                    {
                        switch (tag)
                        {
                            case "Up":
                                if (index > 0)
                                {
                                    // Removing first shifts later items down by one, so inserting
                                    // at index - 1 places the setting just before its former upper
                                    // neighbour; for A,B,C with C at 2, removal leaves A,B and
                                    // inserting at 1 gives A,C,B.
                                    CompareDisplaySettings.Remove(setting);
                                    CompareDisplaySettings.Insert(index - 1, setting);
                                }
                                break;
                            case "Down":
                                // The last entry cannot move down; for any other entry index + 1
                                // is still a valid insert position after removal, e.g. A,B,C,D
                                // with B at 1 becomes A,C,D and then A,C,B,D.
                                if (index < CompareDisplaySettings.Count - 1)
                                {
                                    CompareDisplaySettings.Remove(setting);
                                    CompareDisplaySettings.Insert(index + 1, setting);
                                }
                                break;
                            case "Delete":
                                CompareDisplaySettings.Remove(setting);
                                break;
                            case "Insert":
                                // The new setting goes directly below the clicked one, filled with
                                // a fixed type pair.
                                CompareDisplaySettings.Insert(index + 1, new StringStringObj("Type", "Planogram Summary"));
                                break;
                        }
                    }
                }
            }
            catch (Exception err2) { MainWindow.SharedApp.ProcessError(err2); }
        }

        private void Button_AddPlanogramAutomation_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Each click appends a new routine; no check is made for an existing entry with
                // the same values.
                PlanogramAutomationRoutines.Add(new StringStringObj(SpannerLanguage.Description, "json"));
            }
            catch (Exception err2) { MainWindow.SharedApp.ProcessError(err2); }
        }

        private void Button_DeletePlanogramAutomation_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button button && button.DataContext is StringStringObj routine)
                {
                    if (PlanogramAutomationRoutines.Contains(routine))
                    {
                        PlanogramAutomationRoutines.Remove(routine);
                    }
                }
            }
            catch (Exception err2) { MainWindow.SharedApp.ProcessError(err2); }
        }



        /// <summary>
        /// The base name is built from the language strings; if it is taken (ignoring case), the
        /// first free suffix from 1 upward is used, so with "New Graph" and "new graph 1" present
        /// the loop stops at 2 and the graph is named "New Graph 2".
        /// </summary>
        private void Button_AddGraph_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var newGraph = new GraphDefinitionObj();
                string baseName = SpannerLanguage.New + " " + SpannerLanguage.Graph;
                if (Graphs.Any(g => string.Equals(g.Name, baseName, StringComparison.OrdinalIgnoreCase)))
                {
                    int nextNum = 1;
                    while (Graphs.Any(g => string.Equals(g.Name, baseName + " " + nextNum.ToString(), StringComparison.OrdinalIgnoreCase)))
                        nextNum++;
                    newGraph.Name = baseName + " " + nextNum.ToString();
                }
                else
                    newGraph.Name = baseName;

                Graphs.Add(newGraph);
            }
            catch (Exception err2) { MainWindow.SharedApp.ProcessError(err2); }
        }

        /// <summary>
        /// Opens the Popup that sits in the same StackPanel as the button and whose Tag string
        /// equals the button's Tag; if the button's parent is not a StackPanel or no such Popup
        /// exists, nothing opens.
        /// </summary>
        private void Button_OpenGraphPopup_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button btn && btn.Tag is string popupID)
                {
                    if (btn.Parent is StackPanel sp)
                    {
                        // Look for a Popup with Tag == popupID
                        var popup = sp.Children.OfType<Popup>().FirstOrDefault(p => p.Tag is string t && (string)t == popupID);
                        if (popup != null)
                        {
                            popup.IsOpen = true;
                        }
                    }
                }
            }
            catch (Exception err2) { MainWindow.SharedApp.ProcessError(err2); }
        }

        /// <summary>
        /// Handles the graph row buttons: Up, Down and Delete act on the clicked graph, Insert adds
        /// a uniquely named graph below it, and Copy and Paste move a graph through the clipboard
        /// as its settings text.
        /// </summary>
        private void Button_MoveGraph_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button button && button.DataContext is GraphDefinitionObj graphObj && button.Tag is string tag)
                {
                    int index = Graphs.IndexOf(graphObj);
                    if (index > -1)
                    {
                        switch (tag)
                        {
                            case "Up":
                                if (index > 0)
                                {
                                    Graphs.Remove(graphObj);
                                    Graphs.Insert(index - 1, graphObj);
                                }
                                break;
                            case "Down":
                                if (index < Graphs.Count - 1)
                                {
                                    Graphs.Remove(graphObj);
                                    Graphs.Insert(index + 1, graphObj);
                                }
                                break;
                            case "Insert":

                                var ng = new GraphDefinitionObj();
                                string baseName = SpannerLanguage.New + " " + SpannerLanguage.Graph;
                                // Uses the same naming rule as the add button: the plain base name
                                // if free, otherwise the lowest unused numbered suffix starting at
                                // 1.
                                if (Graphs.Any(g => string.Equals(g.Name, baseName, StringComparison.OrdinalIgnoreCase)))
                                {
                                    int nextNum = 1;
                                    while (Graphs.Any(g => string.Equals(g.Name, baseName + " " + nextNum.ToString(), StringComparison.OrdinalIgnoreCase)))
                                        nextNum++;
                                    ng.Name = baseName + " " + nextNum.ToString();
                                }
                                else
                                    ng.Name = baseName;

                                // Placed directly after the clicked graph rather than at the end
                                // of the list.
                                Graphs.Insert(index + 1, ng);
                                break;
                            case "Delete":

                                Graphs.Remove(graphObj);
                                break;
                            case "Copy":

                                // The clipboard receives the graph's SettingsString text, which
                                // the Paste case feeds back into the GraphDefinitionObj
                                // constructor.
                                Clipboard.SetText(graphObj.SettingsString());
                                break;
                            case "Paste":

                                // Paste only runs when the clipboard holds text, and the rebuilt
                                // graph is appended to the end of the list regardless of which row
                                // was clicked; its name is not checked against existing graphs
                                // here.
                                if (Clipboard.ContainsText())
                                {
                                    Graphs.Add(new GraphDefinitionObj(Clipboard.GetText()));
                                }
                                break;



                        }
                    }
                }
            }
            catch (Exception err2) { MainWindow.SharedApp.ProcessError(err2); }
        }

        private void Button_AddGraphItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button button && button.DataContext is GraphDefinitionObj graph)
                {
                    // The item is created with a reference to its owning graph and a default
                    // header built from the language strings.
                    graph.Items.Add(new GraphItemObj(graph) { Header = SpannerLanguage.Graph + " " + SpannerLanguage.Item });
                }
            }
            catch (Exception err2) { MainWindow.SharedApp.ProcessError(err2); }
        }

        private void Button_MoveGraphItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button button && button.DataContext is GraphItemObj graphItem && button.Tag is string tag)
                {
                    // The owning graph is found by scanning every graph for one whose Items
                    // contains this item; the first match is used, and if none holds it the click
                    // does nothing.
                    GraphDefinitionObj graph = Graphs.FirstOrDefault(g => g.Items.Contains(graphItem));
                    if (graph != null)
                    {
                        int index = graph.Items.IndexOf(graphItem);
                        if (index > -1)
                        {
                            switch (tag)
                            {
                                case "Up":
                                    // Up, Down, Delete and Insert follow the same
                                    // remove-then-reinsert rules as the graph list, applied within
                                    // the owning graph's Items.
                                    if (index > 0)
                                    {
                                        graph.Items.Remove(graphItem);
                                        graph.Items.Insert(index - 1, graphItem);
                                    }
                                    break;
                                case "Down":
                                    if (index < graph.Items.Count - 1)
                                    {
                                        graph.Items.Remove(graphItem);
                                        graph.Items.Insert(index + 1, graphItem);
                                    }
                                    break;
                                case "Delete":
                                    graph.Items.Remove(graphItem);
                                    break;
                                case "Insert":
                                    graph.Items.Insert(index + 1, new GraphItemObj(graph) { Header = SpannerLanguage.Graph + " " + SpannerLanguage.Item });
                                    break;


                            }
                        }
                    }
                }
            }
            catch (Exception err2) { MainWindow.SharedApp.ProcessError(err2); }
        }



        /// <summary>
        /// Commits the typed name only if it is not empty and no other graph already uses it,
        /// compared ignoring case.
        /// </summary>
        private void TextBox_GraphName_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is TextBox tbx && tbx.DataContext is GraphDefinitionObj graph)
                {
                    if (!string.IsNullOrEmpty(tbx.Text) && !Graphs.Any(g => g != graph && string.Equals(g.Name, tbx.Text, StringComparison.OrdinalIgnoreCase)))
                    {
                        graph.Name = tbx.Text;
                        // Raising the change notification tells bindings to read Name again after
                        // the accepted edit.
                        graph.CallPropertyChanged(nameof(GraphDefinitionObj.Name));
                    }
                    else
                    {
                        // A rejected name is not stored, but the notification is still raised so
                        // bindings read the old Name back and the box stops showing the rejected
                        // text.
                        graph.CallPropertyChanged(nameof(GraphDefinitionObj.Name));
                    }
                }
            }
            catch (Exception err2) { MainWindow.SharedApp.ProcessError(err2); }
        }

        private void Button_AddAIMerchandisingRule_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // New rules start with a label built from the language strings and an empty value,
                // and duplicates are allowed.
                this.AIMerchandisingRules.Add(new StringStringObj(SpannerLanguage.Merchandising + " " + SpannerLanguage.Rule, string.Empty));
            }
            catch (Exception err2) { MainWindow.SharedApp.ProcessError(err2); }
        }

        /// <summary>
        /// AI rules support only Up, Down and Delete; there is no Insert case, so that Tag does
        /// nothing here.
        /// </summary>
        private void Button_MoveAIRule_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button button && button.DataContext is StringStringObj rule && button.Tag is string tag)
                {
                    int index = this.AIMerchandisingRules.IndexOf(rule);
                    if (index > -1)
                    {
                        switch (tag)
                        {
                            case "Up":
                                if (index > 0)
                                {
                                    this.AIMerchandisingRules.Remove(rule);
                                    this.AIMerchandisingRules.Insert(index - 1, rule);
                                }
                                break;
                            case "Down":
                                if (index < this.AIMerchandisingRules.Count - 1)
                                {
                                    this.AIMerchandisingRules.Remove(rule);
                                    this.AIMerchandisingRules.Insert(index + 1, rule);
                                }
                                break;
                            case "Delete":
                                this.AIMerchandisingRules.Remove(rule);
                                break;
                        }
                    }
                }
            }
            catch (Exception err2) { MainWindow.SharedApp.ProcessError(err2); }
        }

        /// <summary>
        /// Unlike graph names, the check here is case-sensitive and numbering starts at 2: with
        /// "Preset Planogram" present the new entry is "Preset Planogram 2", and with that present
        /// too it becomes "Preset Planogram 3".
        /// </summary>
        private void Button_AddPresetPlanogram_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var name = SpannerLanguage.Preset + " " + SpannerLanguage.Planogram;
                if (PresetPlanograms.Any(pp => pp.String1 == name))
                {
                    int i = 2;
                    while (PresetPlanograms.Any(pp => pp.String1 == name + " " + i.ToString())) i++;
                    name += " " + i.ToString();
                }
                // The preset starts with empty code in String2.
                this.PresetPlanograms.Add(new StringStringObj(name, string.Empty));
            }
            catch (Exception err2) { MainWindow.SharedApp.ProcessError(err2); }
        }

        private void Button_MovePresetPlanogram_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button button && button.DataContext is StringStringObj presetPlanogram && button.Tag is string tag)
                {
                    int index = this.PresetPlanograms.IndexOf(presetPlanogram);
                    if (index > -1)
                    {
                        switch (tag)
                        {
                            case "Up":
                                if (index > 0)
                                {
                                    this.PresetPlanograms.Remove(presetPlanogram);
                                    this.PresetPlanograms.Insert(index - 1, presetPlanogram);
                                }
                                break;
                            case "Down":
                                if (index < this.PresetPlanograms.Count - 1)
                                {
                                    this.PresetPlanograms.Remove(presetPlanogram);
                                    this.PresetPlanograms.Insert(index + 1, presetPlanogram);
                                }
                                break;
                            case "Delete":
                                this.PresetPlanograms.Remove(presetPlanogram);
                                break;
                        }
                    }
                }
            }
            catch (Exception err2) { MainWindow.SharedApp.ProcessError(err2); }
        }

        /// <summary>
        /// Puts the preset's code on the clipboard as rows: String2 is split on '|' and each group
        /// of three values becomes one tab-separated line.
        /// </summary>
        private void Button_EditPresetCode_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button button && button.DataContext is StringStringObj presetPlanogram)
                {
                    var vals = presetPlanogram.String2.Split("|");

                    var content = new List<string>();
                    // The bound Length - 2 keeps i + 2 in range, so only complete triples are
                    // written; for "a|b|c|d|e|f|g" the loop runs at i = 0 and 3, giving "a\tb\tc"
                    // and "d\te\tf", and the trailing "g" is left out.
                    for (int i = 0; i < vals.Length - 2; i += 3)
                    {
                        content.Add($"{vals[i]}\t{vals[i + 1]}\t{vals[i + 2]}");
                    }

                    // Lines are joined with a bare "\n", which the paste handler also accepts.
                    Clipboard.SetText(String.Join("\n", content));
                }
            }
            catch (Exception err2) { MainWindow.SharedApp.ProcessError(err2); }
        }

        /// <summary>
        /// Reverses the copy format: tabs and line breaks from the clipboard become '|' separators
        /// in String2.
        /// </summary>
        private void Button_PastePresetCode_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button button && button.DataContext is StringStringObj presetPlanogram)
                {
                    var txt = Clipboard.GetText();
                    // An empty clipboard leaves the existing code untouched.
                    if (!string.IsNullOrEmpty(txt))
                    {
                        // Removing "\r" first lets a Windows "\r\n" line end turn into one
                        // separator; "a\tb\tc\r\nd\te\tf" becomes "a|b|c|d|e|f".
                        txt = txt.Replace("\r", string.Empty);
                        txt = txt.Replace("\n", "|");
                        txt = txt.Replace("\t", "|");
                        // The text is stored as is, with no check that the values come in groups
                        // of three; the copy handler only writes complete groups back out.
                        presetPlanogram.String2 = txt;
                    }

                }
            }
            catch (Exception err2) { MainWindow.SharedApp.ProcessError(err2); }
        }

        /// <summary>
        /// Commits a preset name only if it is not empty and no other preset already uses it,
        /// compared ignoring case, which is looser than the case-sensitive check used when presets
        /// are added.
        /// </summary>
        private void TextBox_PresetPlanogramName_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is TextBox tbx && tbx.DataContext is StringStringObj ss)
                {
                    if (!string.IsNullOrEmpty(tbx.Text) && !PresetPlanograms.Any(pp => pp != ss && string.Equals(pp.String1, tbx.Text, StringComparison.OrdinalIgnoreCase)))
                    {
                        ss.String1 = tbx.Text;
                    }
                    else
                    {
                        // On rejection String1 is assigned its own current value, so the stored
                        // name stays as it was.
                        ss.String1 = ss.String1;
                    }
                }
            }
            catch (Exception err2) { MainWindow.SharedApp.ProcessError(err2); }
        }
    }
}
