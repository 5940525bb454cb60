/*
 * A WPF dialog that creates or edits a named highlight rule: a classification heading plus an
 * ordered list of pairs, each linking one value of that classification to a colour string. The
 * constructor fills the candidate values from the document's products through SetValues. When
 * editing, it keeps only the saved pairs whose value still occurs. Row buttons reorder, insert or
 * delete pairs, and changing the classification clears them. Confirming stores the rule in the
 * application's list and as a pipe-delimited string in user settings, saves the settings, applies
 * the highlight to the document and closes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Spanner2
{
    public partial class CreateCustomClassificationHighlight : Window
    {
        /// <summary>
        /// Position of the edited rule in the application list, or -1 for a new rule. It is also -1
        /// when IndexOf cannot find the passed tuple, and confirming then adds a rule instead of
        /// replacing one.
        /// </summary>
        private int editHighlightIndex;
        /// <summary>
        /// Name the rule had when the dialog opened, null for a new rule; it lets the rule keep its
        /// own name and is used to find its saved settings string.
        /// </summary>
        private string? editHighlightOriginalName;

        public DocumentObj Doc { get; set; }
        public string SelectedClassification { get; set; }
        public string HighlightName { get; set; }
        public ObservableCollection<StringStringObj> Highlights { get; set; }
        public ObservableCollection<string> HighlightValues { get; set; }
        public CreateCustomClassificationHighlight(DocumentObj document, Tuple<string, string, List<StringStringObj>>? customHighlight)
        {
            InitializeComponent();

            try
            {
                this.Doc = document;
                this.Highlights = new ObservableCollection<StringStringObj>();
                this.HighlightValues = new ObservableCollection<string>();

                this.DataContext = this;

                if (customHighlight == null)
                {
                    this.editHighlightIndex = -1;
                    // First() throws when there are no headings, and the catch passes that to
                    // ProcessError.
                    this.SelectedClassification = this.Doc.ClassificationHeadings.First();

                    this.SetValues();
                }
                else
                {
                    this.editHighlightIndex = this.Doc.App.CustomClassificationHighlights.IndexOf(customHighlight);
                    this.editHighlightOriginalName = customHighlight.Item1;
                    this.HighlightName = customHighlight.Item1;
                    this.SelectedClassification = customHighlight.Item2;

                    this.SetValues();

#pragma warning disable CS8600, CS8602, CS8604 // Converting null literal or possible null value to non-nullable type.
                    // The join keeps saved pairs whose value is among the current values, in saved
                    // order. Because HighlightValues is distinct, each pair matches at most once.
                    // Copies are added so edits in the dialog leave the stored tuple untouched
                    // until confirmed.
                    foreach (StringStringObj cch in customHighlight.Item3.Join(this.HighlightValues,
                        ch => ch.String1,
                        hv => hv,
                        (ch, hv) => ch))
                    {
                        this.Highlights.Add(new StringStringObj(cch.String1, cch.String2));
                    }
#pragma warning restore CS8600, CS8602, CS8604 // Converting null literal or possible null value to non-nullable type.
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        private void SetValues()
        {
            try
            {
                this.HighlightValues.Clear();

                // The heading's position selects the matching entry in every product's
                // Classifications list.
                int indx = this.Doc.ClassificationHeadings.IndexOf(this.SelectedClassification);

                // Values are de-duplicated and then sorted; products with "B", "A", "B" give "A",
                // "B".
                this.Doc.Products.Select(pr => pr.Classifications[indx]).Distinct().OrderBy(cl => cl)
                    .ToList().ForEach(v =>
                    {
                        this.HighlightValues.Add(v);
                    });
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        private void RedCross_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Closes without storing anything.
                this.Close();
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        private void GreenTick_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is GreenTick)
                {
                    string highlightName;

                    // A name already used by another rule gets the smallest free numeric suffix;
                    // if "Red" and "Red 1" exist, a new "Red" becomes "Red 2". Keeping the
                    // unchanged name of the rule being edited is allowed.
                    if (this.Doc.App.CustomClassificationHighlights
                        .Any(tpl => tpl.Item1 == this.HighlightName))
                    {
                        if (string.IsNullOrEmpty(this.editHighlightOriginalName) ||
                            this.editHighlightOriginalName != this.HighlightName)
                        {
                            int nm = 1;

                            while (this.Doc.App.CustomClassificationHighlights
                                .Any(tpl => tpl.Item1 == this.HighlightName + " " + nm.ToString()))
                            {
                                nm++;
                            }

                            highlightName = this.HighlightName + " " + nm.ToString();
                        }
                        else
                            highlightName = this.HighlightName;
                    }
                    else
                        highlightName = this.HighlightName;

                    // A new list detaches the stored rule from the dialog's collection; the pair
                    // objects themselves are the ones shown in the dialog.
                    List<StringStringObj> highlightValues = new List<StringStringObj>();

                    foreach (StringStringObj cp in this.Highlights)
                    {
                        highlightValues.Add(cp);
                    }

                    Tuple<string, string, List<StringStringObj>> customHighlight = new Tuple<string, string, List<StringStringObj>>(highlightName, this.SelectedClassification, highlightValues);

                    // Serialised form is name|classification|value|colour|…, with "|" in the name,
                    // classification and values written as "<pipe>"; colours are not escaped. Name
                    // "A|B", classification "Size" and pair ("Large", "#FF708090") give
                    // "A<pipe>B|Size|Large|#FF708090".
                    string str = customHighlight.Item1.Replace("|", "<pipe>") + "|" + customHighlight.Item2.Replace("|", "<pipe>");

                    if (customHighlight.Item3.Count > 0)
                        str = str + "|" + string.Join("|", customHighlight.Item3.Select(vc => vc.String1.Replace("|", "<pipe>") + "|" + vc.String2));

                    // Remove then Insert at the same index keeps the rule's place in the list. The
                    // settings string is located by the original name prefix and replaced in
                    // place. If no settings string matches, settings stay unchanged.
                    if (editHighlightIndex > -1)
                    {
                        this.Doc.App.CustomClassificationHighlights.RemoveAt(editHighlightIndex);
                        this.Doc.App.CustomClassificationHighlights.Insert(editHighlightIndex, customHighlight);

                        if (this.editHighlightOriginalName != null &&
                            Properties.Settings.Default.CustomClassificationHighlights
                                .OfType<string>().Any(cch => cch.StartsWith(this.editHighlightOriginalName + "|")))
                        {
                            List<string> sl = Properties.Settings.Default.CustomClassificationHighlights
                                .OfType<string>().ToList();

                            // Takes the first settings entry starting with the original name plus
                            // "|", the same test used just above.
                            int indx = sl.IndexOf(sl.First(sl => sl.StartsWith(this.editHighlightOriginalName + "|")));

                            Properties.Settings.Default.CustomClassificationHighlights.RemoveAt(indx);
                            Properties.Settings.Default.CustomClassificationHighlights.Insert(indx, str);
                        }
                    }
                    else
                    {
                        // A new rule is appended to both the application list and the settings
                        // collection.
                        this.Doc.App.CustomClassificationHighlights.Add(customHighlight);
                        Properties.Settings.Default.CustomClassificationHighlights.Add(str);
                    }

                    // Persists the settings so the rule survives a restart.
                    Properties.Settings.Default.Save();

                    // Applies the finished rule to the document with the "Planogram" argument.
                    this.Doc.CustomHighlightClassification(customHighlight, "Planogram");

                    this.Close();
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        private void JellyButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is JellyButton)
                {
                    // A new pair starts with the first candidate value, or empty when there are
                    // none, and the fixed default colour string.
                    this.Highlights.Add(new StringStringObj(this.HighlightValues.Count == 0 ? string.Empty : this.HighlightValues.First(), "#FF708090"));
                };
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        private void ComboBox_Classification_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Skips events raised before the window is loaded, such as binding setting the
                // initial selection, so pairs restored for editing are not cleared.
                if (this.IsLoaded)
                {
                    // Existing pairs refer to values of the previous classification, so they are
                    // discarded before the new values are loaded.
                    this.Highlights.Clear();

                    this.SetValues();
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Row buttons name their action in Tag and carry the pair they belong to as DataContext.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button)
                {
                    Button btn = (Button)sender;

                    if (btn.Tag != null && btn.Tag is String && btn.DataContext is StringStringObj)
                    {
                        string ctag = (string)btn.Tag;
                        StringStringObj ctxt = (StringStringObj)btn.DataContext;

                        // indx is -1 if the pair is not in the collection; each case checks it
                        // before moving anything.
                        int indx = Highlights.IndexOf(ctxt);

                        switch (ctag)
                        {
                            case "Up":
                                // Moving up removes and reinserts one place earlier; moving c in
                                // [a, b, c] gives [a, c, b].
                                if (indx > 0)
                                {
                                    this.Highlights.Remove(ctxt);
                                    this.Highlights.Insert(indx - 1, ctxt);
                                }
                                break;
                            case "Down":
                                // Moving down removes and reinserts one place later; moving a in
                                // [a, b, c] gives [b, a, c]. The last row is left where it is.
                                if (indx > -1 && indx < this.Highlights.Count - 1)
                                {
                                    this.Highlights.Remove(ctxt);
                                    this.Highlights.Insert(indx + 1, ctxt);
                                }
                                break;
                            case "Delete":
                                if (indx > -1)
                                {
                                    this.Highlights.Remove(ctxt);
                                }
                                break;
                            case "Add":
                                // Inserts a default pair directly after the clicked row.
                                if (indx > -1)
                                {
#pragma warning disable CS8602 // Dereference of a possibly null reference.
                                    this.Highlights.Insert(indx + 1, new StringStringObj(this.HighlightValues.Count == 0 ? string.Empty : this.HighlightValues.First(), "#FF708090"));
#pragma warning restore CS8602 // Dereference of a possibly null reference.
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

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                // Escape closes without storing, like the red cross.
                if (e.Key == Key.Escape)
                {
                    this.Close();
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
    }
}
