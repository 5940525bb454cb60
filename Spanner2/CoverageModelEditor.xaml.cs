using Spanner2.Properties;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

/* Build, read and keep a substitution coverage model.

   CoverageModelBuilder.Build works the model out from recorded substitution; this form lets
   it be viewed, corrected and kept. */

namespace Spanner2
{
    /// <summary>
    /// Edits a coverage model and shows what it does to the product list.
    /// </summary>
    public partial class CoverageModelEditor : Window, INotifyPropertyChanged
    {
        private const string AllValues = "(all values)";

        private const string BlankValue = "(blank)";

        /// <summary>
        /// When set, Build runs as the form opens, against the substitutes settings given.
        /// </summary>
        public bool BuildOnOpen;

        private int selectedSubstituteIndex = -1;

        private bool fitWeights = true;

        private List<string> missingValues = new List<string>();

        /// <summary>
        /// The values the selected attribute takes in the selected segment that have no strength yet.
        /// </summary>
        public List<string> MissingValues
        {
            get { return missingValues; }
            set { missingValues = value; NotifyPropertyChanged(); }
        }

        private string selectedMissingValue;

        /// <summary>
        /// The value to add strengths for, or all of them.
        /// </summary>
        public string SelectedMissingValue
        {
            get { return selectedMissingValue; }
            set { selectedMissingValue = value; NotifyPropertyChanged(); }
        }

        /// <summary>The segments of the model, one row each, in the order they are tried.</summary>
        public ObservableCollection<SegmentRow> Segments { get; } = new ObservableCollection<SegmentRow>();

        private SegmentRow selectedSegment;

        /// <summary>The segment whose attributes are shown and edited.</summary>
        public SegmentRow SelectedSegment
        {
            get => this.selectedSegment;
            set
            {
                this.selectedSegment = value;
                NotifyPropertyChanged();

                // Changing segment also moves the attribute selection to the new segment's first
                // attribute, or to null. Through SelectedAttribute that redraws the matrix, so the
                // matrix is never left on another segment's attribute.
                SelectedAttribute = this.selectedSegment?.Attributes.FirstOrDefault();
            }
        }

        private AttributeRow selectedAttribute;

        /// <summary>The attribute whose value-to-value matrix is shown.</summary>
        public AttributeRow SelectedAttribute
        {
            get => this.selectedAttribute;
            // Every change of attribute redraws the matrix and the tools that go with it.
            set { this.selectedAttribute = value; NotifyPropertyChanged(); ShowStrengths(); }
        }

        private string report = string.Empty;

        /// <summary>What the form last said of itself.</summary>
        public string Report
        {
            get { return this.report; }
            set { this.report = value; NotifyPropertyChanged(); }
        }

        private string segmentNote = string.Empty;

        /// <summary>How many products each segment takes.</summary>
        public string SegmentNote
        {
            get { return this.segmentNote; }
            set { this.segmentNote = value; NotifyPropertyChanged(); }
        }

        private string strengthTitle = string.Empty;

        /// <summary>What the strength matrix shows.</summary>
        public string StrengthTitle
        {
            get { return this.strengthTitle; }
            set { this.strengthTitle = value; NotifyPropertyChanged(); }
        }

        private List<List<StrengthCell>> strengthRows = new List<List<StrengthCell>>();

        /// <summary>The strength matrix, one row per value, the first row and column naming them.</summary>
        public List<List<StrengthCell>> StrengthRows
        {
            get { return this.strengthRows; }
            set { this.strengthRows = value; NotifyPropertyChanged(); }
        }

        /// <inheritdoc/>
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// A number as it is shown for editing.
        /// </summary>
        private static string Shown(double number, string format = "0.##")
        {
            // NaN and infinity are shown as an empty box, not as text that could not be read back
            // in.
            return double.IsFinite(number) ? number.ToString(format, CultureInfo.CurrentCulture) : string.Empty;
        }

        /// <summary>
        /// A value of an attribute as it is shown: blank as <see cref="BlankValue"/>.
        /// </summary>
        private static string ValueName(string value) { return !string.IsNullOrEmpty(value) ? value : BlankValue; }

        /// <summary>
        /// The document the model is to be built from.
        /// </summary>
        public DocumentObj Document { get; }

        /// <summary>
        /// The model being edited, built in a copy so that cancelling leaves the caller's untouched.
        /// </summary>
        public CoverageDemandModel Model { get; private set; }

        /// <summary>The model's name.</summary>
        public String ModelName
        {
            get { return this.Model.Name; }
            set { this.Model.Name = (value ?? string.Empty).Trim(); NotifyPropertyChanged(); }
        }

        /// <summary>The demand measure built from.</summary>
        public String DemandMeasureCode
        {
            get { return this.Model.DemandMeasureCode; }
            set { this.Model.DemandMeasureCode = (value ?? string.Empty).Trim(); NotifyPropertyChanged(); }
        }

        /// <summary>The distribution measure built from, which may be blank.</summary>
        public String DistributionMeasureCode
        {
            get { return this.Model.DistributionMeasureCode; }
            set { this.Model.DistributionMeasureCode = (value ?? string.Empty).Trim(); NotifyPropertyChanged(); }
        }

        /// <summary>The rate-of-sale measure built from, which may be blank.</summary>
        public String RateOfSaleMeasureCode
        {
            get { return this.Model.RateOfSaleMeasureCode; }
            set { this.Model.RateOfSaleMeasureCode = (value ?? string.Empty).Trim(); NotifyPropertyChanged(); }
        }

        /// <summary>The period whose demand is sorted and weighted.</summary>
        public int TimeIndex
        {
            get { return this.Model.TimeIndex; }
            // A negative period is ignored; the change is raised anyway so the box returns to the
            // period kept.
            set { if (value >= 0) { this.Model.TimeIndex = value; } NotifyPropertyChanged(); }
        }

        /// <summary>The index of the substitutes settings substitution is learned from.</summary>
        public int SelectedSubstituteIndex
        {
            get { return this.selectedSubstituteIndex; }
            set { this.selectedSubstituteIndex = value; NotifyPropertyChanged(); }
        }

        /// <summary>Whether attribute weights are fitted to error data, or one is used throughout.</summary>
        public bool FitWeights
        {
            get { return this.fitWeights; }
            set { this.fitWeights = value; NotifyPropertyChanged(); }
        }

        /// <summary>The proportion of attempted demand lost, per unit deviance; what the fit was measured at.</summary>
        public String LostShareScaleText
        {
            get { return Shown(this.Model.LostShareScale, "0.###"); }
            set
            {
                // An unreadable or unusable scale leaves the old one in place, and the change is
                // raised anyway so the box shows it again.
                if (GroupRuleFunctions.TryNumber(value, out double number) && CoverageDemandModel.ScaleUsable(number))
                {
                    this.Model.LostShareScale = number;
                }

                NotifyPropertyChanged();
            }
        }

        /// <summary>The rate at which demand is given up, per unit deviance; what the fit was measured at.</summary>
        public String GiveUpScaleText
        {
            get { return Shown(this.Model.GiveUpScale, "0.###"); }
            set
            {
                if (GroupRuleFunctions.TryNumber(value, out double number) && CoverageDemandModel.ScaleUsable(number))
                {
                    this.Model.GiveUpScale = number;
                }

                NotifyPropertyChanged();
            }
        }

        /// <summary>Shown while there are substitutes settings to learn from; hidden where there are none.</summary>
        public Visibility ChooseVisibility =>
            this.Document?.Substitutes != null && this.Document.Substitutes.Count > 0
                ? Visibility.Visible
                : Visibility.Collapsed;

        /// <summary>The proportion given to a change whose strength comes to nothing.</summary>
        public String DefaultStrengthText
        {
            get { return this.selectedAttribute != null ? Shown(this.selectedAttribute.Attribute.DefaultStrength, "0.00") : string.Empty; }
            set
            {
                // A default strength must lie from 0 to 1. The matrix is redrawn afterwards so
                // that cells still shown from the default show the new value.
                if (this.selectedAttribute != null && GroupRuleFunctions.TryNumber(value, out double number) && number >= 0 && number <= 1)
                {
                    this.selectedAttribute.Attribute.DefaultStrength = number;
                }

                NotifyPropertyChanged();
                ShowStrengths();
            }
        }

        /// <summary>Shown while there is an attribute whose value pairs can be edited.</summary>
        public Visibility StrengthToolsVisibility => this.selectedAttribute != null ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>Opens the editor on a copy of <paramref name="model"/>.</summary>
        public CoverageModelEditor(CoverageDemandModel model, DocumentObj document, int substituteIndex = -1)
        {
            this.Document = document;
            // The model is copied by a round trip through its settings string, so edits here touch
            // only the copy until the caller takes Model back. Where model is null, or its string
            // gives nothing back, the form starts on a new, empty model.
            this.Model = CoverageDemandModel.FromSettingsString(model?.SettingsString) ?? new CoverageDemandModel();

            InitializeComponent();

            // The substitutes settings the model was last kept with are found by name. A name that
            // is no longer in the document gives -1.
            int chosen = document?.Substitutes != null ? document.Substitutes.IndexOf(this.Model.SubstituteSetName) : -1;
            // An index passed in wins first, then the model's own set, then the only set where the
            // document has exactly one. Otherwise nothing is chosen and Build asks for one.
            this.SelectedSubstituteIndex = substituteIndex >= 0
                ? substituteIndex
                : chosen >= 0
                    ? chosen
                    : document?.Substitutes != null && document.Substitutes.Count == 1 ? 0 : -1;

            // The rows must be loaded before the report, since HealthLines checks the model that
            // the rows wrap.
            LoadRows();

            this.Report = string.Join(Environment.NewLine, HealthLines());
        }

        /// <summary>Runs Build for a model opened to be refreshed.</summary>
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            try
            {
                if (this.BuildOnOpen)
                {
                    // The flag is cleared before Build, so that a later ContentRendered, or a
                    // Build that throws, does not build a second time.
                    this.BuildOnOpen = false;

                    Build();
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Fills the rows from the model; the segment called <paramref name="selectName"/> if there is one.
        /// </summary>
        private void LoadRows(string selectName = null)
        {
            this.Segments.Clear();

            foreach (CoverageSegment segment in this.Model.Segments)
            {
                this.Segments.Add(new SegmentRow(segment));
            }

            this.SelectedSegment = this.Segments.FirstOrDefault(row => row.Name == selectName) ?? this.Segments.FirstOrDefault();

            Recount();
        }

        /// <summary>
        /// Counts how many products each segment would take, the first whose rule it meets, and
        /// remarks on products that none takes.
        /// </summary>
        private void Recount()
        {
            if (this.Document == null) { return; }

            int[] counts = new int[this.Segments.Count];
            int unused = 0;

            foreach (ProductObj product in this.Document.Products)
            {
                int home = -1;

                // The loop stops at the first segment that covers the product. The order of
                // Segments therefore decides where a product goes: with segments A then B, a
                // product both rules take is counted under A only.
                for (int s = 0; s < this.Segments.Count && home < 0; s++)
                {
                    if (this.Segments[s].Segment.Covers(product)) { home = s; }
                }

                // A product no segment covers counts towards the note and towards no segment.
                if (home < 0) { unused++; } else { counts[home]++; }
            }

            for (int s = 0; s < this.Segments.Count; s++)
            {
                this.Segments[s].ProductCount = counts[s];
            }

            this.SegmentNote =
                (unused > 0 ? $"{unused} {SpannerLanguage.Products} in no segment. " : string.Empty)
                + "A product goes to the first segment whose rule it meets. "
                + "A segment with no rule takes every product left.";
        }

        /// <summary>The matrix of how readily each value of the selected attribute moves to each other.</summary>
        private void ShowStrengths()
        {
            List<List<StrengthCell>> rows = new List<List<StrengthCell>>();
            CoverageAttribute attribute = this.selectedAttribute?.Attribute;

            // These are raised before the early return, so the tools hide and the default box
            // empties when no attribute is selected.
            NotifyPropertyChanged(nameof(StrengthToolsVisibility));
            NotifyPropertyChanged(nameof(DefaultStrengthText));

            if (attribute == null)
            {
                this.StrengthTitle = string.Empty;
                this.StrengthRows = rows;

                MissingValues = new List<string>();
                SelectedMissingValue = null;

                return;
            }

            List<string> values = MatrixValues(attribute);
            // The missing values are turned into their shown names here, so a blank value appears
            // as BlankValue. Button_AddStrengthValue_Click turns it back into an empty string.
            List<string> missing = SegmentValues(attribute).Where(v => !values.Contains(v)).Select(ValueName).ToList();

            // AllValues is offered only where it would add more than one value. With a single
            // missing value it would do the same as picking that value.
            if (missing.Count > 1) { missing.Insert(0, AllValues); }

            MissingValues = missing;
            SelectedMissingValue = missing.FirstOrDefault();

            if (values.Count == 0)
            {
                this.StrengthTitle = attribute.Name + ": no strengths yet. "
                    + "Build works them out from substitute data, or add the segment's values below and type them.";
                this.StrengthRows = rows;

                return;
            }

            this.StrengthTitle = attribute.Name + ": how readily shoppers of the value on the left move "
                + "to the value above (staying with the same value = 1). "
                + "Type a strength from 0 to 1. A Build works every strength out again from the substitute data.";

            List<StrengthCell> header = new List<StrengthCell>
            {
                new StrengthCell { Content = string.Empty, Width = 126, Background = "Gainsboro", Alignment = "Left" }
            };

            header.AddRange(values.Select(v => new StrengthCell
                { Content = ValueName(v), Width = 66, Background = "Gainsboro", Alignment = "Right" }));

            rows.Add(header);

            foreach (string from in values)
            {
                List<StrengthCell> row = new List<StrengthCell>
                {
                    new StrengthCell { Content = ValueName(from), Width = 126, Background = "Gainsboro", Alignment = "Left",
                        Attribute = attribute, From = from, Removable = true }
                };

                row.AddRange(values.Select(to => from == to
                    ? new StrengthCell { Content = Shown(1, "0.00"), Width = 66, Background = "WhiteSmoke", Alignment = "Right" }
                    : new StrengthCell { Width = 66, Background = "White", Alignment = "Right",
                        Attribute = attribute, From = from, To = to, Editable = true }));

                rows.Add(row);
            }

            this.StrengthRows = rows;
        }

        /// <summary>
        /// The values that have a strength with them, marked or learned.
        /// </summary>
        private static List<string> MatrixValues(CoverageAttribute attribute)
        {
            // A value belongs to the matrix if it is on either side of any strength key, so a
            // value with only incoming or only outgoing strengths still gets a row and a column.
            return attribute.Strengths.Keys.Select(key => key.Item1)
                .Concat(attribute.Strengths.Keys.Select(key => key.Item2))
                .Distinct().ToList();
        }

        /// <summary>
        /// Every value of the attribute taken by a product of the selected segment, sorted.
        /// </summary>
        private List<string> SegmentValues(CoverageAttribute attribute)
        {
            List<string> values = new List<string>();

            // Segment counts and indexes come from the rows, so SelectedSegment must be one of
            // Segments for any value to be found.
            if (this.Document == null || this.SelectedSegment == null) { return values; }

            int index = this.Document.ClassificationHeadings.IndexOf(attribute.Name);
            int selected = this.Segments.IndexOf(this.SelectedSegment);

            if (index < 0 || selected < 0) { return values; }

            foreach (ProductObj product in this.Document.Products)
            {
                int home = -1;

                // The same first-match rule as Recount applies, so the values listed are those of
                // products this segment actually takes, not of every product its rule would cover.
                for (int s = 0; s < this.Segments.Count && home < 0; s++)
                {
                    if (this.Segments[s].Segment.Covers(product)) { home = s; }
                }

                if (home != selected) { continue; }

                // A product with no classifications, or with fewer than the heading's index,
                // counts as having a blank value, as does a null entry.
                string value = product.Classifications != null && index < product.Classifications.Count ? product.Classifications[index] ?? string.Empty : string.Empty;

                if (!values.Contains(value)) { values.Add(value); }
            }

            // Values are sorted for the missing-value list only; the matrix keeps the order of
            // MatrixValues.
            values.Sort(StringComparer.CurrentCultureIgnoreCase);

            return values;
        }

        /// <summary>
        /// Adds the strength entry cells for the selected value (at <see cref="DefaultStrengthText"/>),
        /// or for every value that has none yet.
        /// </summary>
        private void Button_AddStrengthValue_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                CoverageAttribute attribute = this.selectedAttribute?.Attribute;

                // The button does nothing while nothing is chosen, including when the missing list
                // is empty.
                if (attribute == null || SelectedMissingValue == null) { return; }

                IEnumerable<string> additions = SelectedMissingValue == AllValues
                    ? this.MissingValues.Where(v => v != AllValues)
                    : new[] { SelectedMissingValue };

                List<string> values;

                // The shown BlankValue name is mapped back to the empty string the strengths are
                // keyed by.
                List<string> chosen = additions.Select(v => v == BlankValue ? string.Empty : v).ToList();

                // Values are taken from the strengths once and then grown as values are added, so
                // each added value also pairs with the ones added before it in this click.
                values = MatrixValues(attribute);

                foreach (string value in chosen)
                {
                    if (!values.Contains(value))
                    {
                        foreach (string other in values)
                        {
                            // Both directions are seeded at the attribute's default strength, and
                            // existing strengths are never overwritten.
                            if (!attribute.Strengths.ContainsKey((value, other))) { attribute.Strengths[(value, other)] = attribute.DefaultStrength; }

                            if (!attribute.Strengths.ContainsKey((other, value))) { attribute.Strengths[(other, value)] = attribute.DefaultStrength; }
                        }

                        // The first value has no other to pair with, so it gets a self strength of
                        // 1. Without that key it would not appear in MatrixValues and the matrix
                        // would stay empty.
                        if (values.Count == 0) { attribute.Strengths[(value, value)] = 1; }

                        values.Add(value);
                    }
                }

                // Note is computed from the strengths, so the row has to be told to show it again.
                this.selectedAttribute.StrengthsChanged();
                ShowStrengths();
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Removes every strength that a value is part of, both sides.
        /// </summary>
        private void Button_DeleteStrengthValue_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only a row label carries Removable and an attribute; header and entry cells are
                // ignored.
                if (sender is not FrameworkElement element || element.DataContext is not StrengthCell cell || !cell.Removable || cell.Attribute == null)
                {
                    return;
                }

                // The keys are copied with ToList before removing, since the dictionary cannot
                // change while it is being enumerated.
                foreach ((string, string) key in cell.Attribute.Strengths.Keys.Where(key => key.Item1 == cell.From || key.Item2 == cell.From).ToList())
                {
                    cell.Attribute.Strengths.Remove(key);
                }

                this.selectedAttribute?.StrengthsChanged();
                ShowStrengths();
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>Redraws the matrix for the attribute a name box has now been set to.</summary>
        private void AttributeName_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Only the selected attribute's box redraws the matrix. IsLoaded keeps out the
                // SelectionChanged that comes while the list is first being filled.
                if (sender is FrameworkElement element && element.DataContext is AttributeRow row && ReferenceEquals(row, this.SelectedAttribute) && this.IsLoaded)
                {
                    ShowStrengths();
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Says what is wrong with the model, or that it is sound.
        /// </summary>
        private List<string> HealthLines()
        {
            // With no document there is nothing to check against, so no lines are given.
            return this.Document == null ? new List<string>() : CoverageModelHealth.Describe(CoverageModelHealth.Check(this.Document, this.Model));
        }

        /// <summary>Selects the segment whose box is being edited.</summary>
        private void SegmentBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // Focusing a box inside a row does not select the ListBox item on its own, so the
            // segment is selected here, and only when it changes, to spare a redraw.
            if (sender is FrameworkElement element && element.DataContext is SegmentRow row && !ReferenceEquals(this.SelectedSegment, row))
            {
                this.SelectedSegment = row;
            }
        }

        /// <summary>Recounts a segment's products once its rule has been left.</summary>
        private void SegmentRule_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                Recount();
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Adds an empty segment.
        /// </summary>
        private void Button_AddSegment_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The name starts at one past the count, and the loop steps up until it names no
                // existing segment. With segments "Segment 1" and "Segment 3", the first try is
                // "Segment 3" and then "Segment 4".
                string name = SpannerLanguage.Segment + " " + (Segments.Count + 1).ToString(CultureInfo.InvariantCulture);

                for (int n = Segments.Count + 2; Segments.Any(row => row.Name == name); n++)
                {
                    name = SpannerLanguage.Segment + " " + n.ToString(CultureInfo.InvariantCulture);
                }

                CoverageSegment segment = new CoverageSegment();
                segment.Definition.GroupName = name;

                // Where the last segment has no rule and reads correctly, it takes every product
                // left. The new segment goes in front of it so that it still gets products.
                int index = Model.Segments.Count > 0
                    && Model.Segments[Model.Segments.Count - 1].Definition.Rule is null
                    && Model.Segments[Model.Segments.Count - 1].IsValid
                        ? Model.Segments.Count - 1
                        : Model.Segments.Count;

                // Model.Segments and the rows are kept in the same order at the same index, since
                // Recount and Build go by the rows while the model is what is kept.
                Model.Segments.Insert(index, segment);

                SegmentRow row = new SegmentRow(segment);
                Segments.Insert(index, row);

                SelectedSegment = row;

                Recount();
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Removes the segment whose button was pressed.
        /// </summary>
        private void Button_DeleteSegment_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is FrameworkElement element && element.DataContext is SegmentRow row)
                {
                    Model.Segments.Remove(row.Segment);

                    // Cross-segment entries are keyed by segment name on either side. Those naming
                    // the deleted segment are copied out first, then removed.
                    foreach ((string, string) key in Model.CrossSegment.Keys.Where(key => key.Item1 == row.Name || key.Item2 == row.Name).ToList())
                    {
                        Model.CrossSegment.Remove(key);
                    }

                    Segments.Remove(row);

                    // Selection falls back to the first segment only where the deleted row was the
                    // selected one, or nothing was selected.
                    if (this.SelectedSegment is null || !Segments.Contains(this.SelectedSegment))
                    {
                        this.SelectedSegment = Segments.FirstOrDefault();
                    }

                    Recount();
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Moves the selected segment up or down, as the button's tag says.
        /// </summary>
        private void Button_MoveSegment_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (this.SelectedSegment is null || sender is not FrameworkElement element) { return; }

                int index = Segments.IndexOf(this.SelectedSegment);
                // Any tag but "Up" moves the segment down.
                int destination = (element.Tag as string) == "Up" ? index - 1 : index + 1;

                // Moving past either end does nothing.
                if (index < 0 || destination < 0 || destination >= Segments.Count) { return; }

                SegmentRow row = this.SelectedSegment;

                // The model and the rows are moved the same way, keeping their orders equal. The
                // row is held beforehand because the move can change what SelectedSegment holds.
                Model.Segments.RemoveAt(index);
                Model.Segments.Insert(destination, row.Segment);

                Segments.Move(index, destination);
                // The segment is selected again after the move so that it stays selected.
                this.SelectedSegment = row;

                Recount();
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>Selects the attribute whose box is being edited.</summary>
        private void AttributeBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // Focusing a box inside a row does not select the ListBox item on its own, so the
            // attribute is selected here.
            if (sender is FrameworkElement element && element.DataContext is AttributeRow row && !ReferenceEquals(this.SelectedAttribute, row))
            {
                this.SelectedAttribute = row;
            }
        }

        /// <summary>
        /// Adds the default attribute: the first not already in the segment.
        /// </summary>
        private void Button_AddAttribute_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (this.SelectedSegment is null || this.Document is null) { return; }

                // Headings are tried in document order. Where every heading is already in the
                // segment, nothing is added.
                string name = this.Document.ClassificationHeadings.FirstOrDefault(h => !this.SelectedSegment.Attributes.Any(row => row.Name == h));

                if (name is null) { return; }

                // A new attribute starts at weight 1 with no strengths, and every value change it
                // does not know is taken at strength 1.
                CoverageAttribute attribute = new CoverageAttribute { Name = name, Weight = 1, DefaultStrength = 1 };

                this.SelectedSegment.Segment.Attributes.Add(attribute);

                AttributeRow row = new AttributeRow(attribute);
                this.SelectedSegment.Attributes.Add(row);

                this.SelectedAttribute = row;
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Removes the attribute whose button was pressed, with its strengths.
        /// </summary>
        private void Button_DeleteAttribute_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (this.SelectedSegment != null && sender is FrameworkElement element && element.DataContext is AttributeRow row)
                {
                    this.SelectedSegment.Segment.Attributes.Remove(row.Attribute);
                    this.SelectedSegment.Attributes.Remove(row);

                    // The selection moves to the first attribute left, or to null, and the matrix
                    // is redrawn.
                    this.SelectedAttribute = this.SelectedSegment.Attributes.FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Clears the selected segment's attributes and builds, so that they are chosen afresh.
        /// </summary>
        private void JellyButton_Choose_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (this.SelectedSegment is null) { return; }

                if (this.Document is null || this.SelectedSubstituteIndex < 0 || this.Document.Substitutes is null || this.SelectedSubstituteIndex >= this.Document.Substitutes.Count)
                {
                    this.Report = "Choose the substitute data set to build from.";

                    return;
                }

                // The check runs before the attributes are cleared, so that a model that cannot be
                // built keeps them.
                if (!SegmentsUsable(out string problem))
                {
                    this.Report = problem;

                    return;
                }

                // The model's list and the rows' list are cleared together; Build reads the rows.
                // A segment with no attributes is sent with none, which leaves their choice to the
                // builder.
                this.SelectedSegment.Segment.Attributes.Clear();
                this.SelectedSegment.Attributes.Clear();

                Build();
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Says what would be wrong with the model if built from the screen as it stands.
        /// </summary>
        private bool SegmentsUsable(out string problem)
        {
            problem = null;

            if (this.Segments.Count == 0)
            {
                problem = "The model has no segments.";
            }
            else if (this.Segments.Any(row => string.IsNullOrWhiteSpace(row.Name)))
            {
                problem = "A segment has no name.";
            }
            else if (this.Segments.GroupBy(row => row.Name).Any(g => g.Count() > 1))
            {
                problem = "Two segments have the same name.";
            }
            else if (this.Segments.Any(row => !row.Segment.IsValid))
            {
                problem = "The rule of segment '" + this.Segments.First(row => !row.Segment.IsValid).Name + "' cannot be read.";
            }
            else if (this.Segments.Any(row => row.Attributes.GroupBy(att => att.Name).Any(g => g.Count() > 1)))
            {
                problem = "A segment lists the same attribute twice.";
            }

            return problem is null;
        }

        /// <summary>
        /// Builds the model from the substitution data, with the cursor a wristwatch.
        /// </summary>
        public void Build()
        {
            if (this.Document is null) { return; }

            if (this.SelectedSubstituteIndex < 0 || this.Document.Substitutes is null || this.SelectedSubstituteIndex >= this.Document.Substitutes.Count)
            {
                this.Report = "Choose the substitute data set to build from.";

                return;
            }

            if (!SegmentsUsable(out string problem))
            {
                this.Report = problem;

                return;
            }

            CoverageBuildRequest request = new CoverageBuildRequest
            {
                Name = this.Model.Name,
                DemandMeasureCode = this.Model.DemandMeasureCode,
                DistributionMeasureCode = this.Model.DistributionMeasureCode,
                RateOfSaleMeasureCode = this.Model.RateOfSaleMeasureCode,
                TimeIndex = this.Model.TimeIndex,
                FitWeights = this.FitWeights,
                LostShareScale = this.Model.LostShareScale,
                GiveUpScale = this.Model.GiveUpScale
            };

            foreach (SegmentRow row in this.Segments)
            {
                // Segments are sent in their row order, which is the order in which products are
                // given to them.
                request.Segments.Add((row.Name, row.Rule));

                if (row.Attributes.Count > 0)
                {
                    request.Attributes[row.Name] = row.Attributes.Select(att => att.Name).ToList();
                }

                // Weights are sent only where they are not fitted. A segment without attributes
                // then sends an empty set.
                if (!this.FitWeights)
                {
                    request.Weights[row.Name] = row.Attributes.ToDictionary(att => att.Name, att => att.Attribute.Weight);
                }
            }

            // The selected segment is recorded by name before Build, because the model and all its
            // rows are replaced by the result.
            string selected = this.SelectedSegment?.Name;
            Cursor previousCursor = this.Cursor;

            // The previous cursor is put back in finally, whether the build succeeds, gives an
            // error or throws.
            this.Cursor = Cursors.Wait;
            try
            {
                CoverageBuildResult result = CoverageModelBuilder.Build(this.Document, this.SelectedSubstituteIndex, request);

                if (result.Error != null)
                {
                    // On error the model and rows stay as they were.
                    this.Report = result.Error;

                    return;
                }

                this.Model = result.Model;

                LoadRows(selected);

                List<string> lines = CoverageModelBuilder.Describe(result);
                // Lines about products in no segment or in more than one segment are left out
                // here.
                lines.AddRange(HealthLines().Where(line => !line.Contains("in no segment") && !line.Contains("more than one segment")));

                this.Report = string.Join(Environment.NewLine, lines);

                // Only ModelName is raised again; the other header fields still show what was sent
                // in the request.
                NotifyPropertyChanged(nameof(ModelName));
            }
            finally
            {
                this.Cursor = previousCursor;
            }
        }

        /// <summary>
        /// Builds the model from the substitution data.
        /// </summary>
        private void JellyButton_Build_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Build();
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Says why a model cannot be kept, or that it may be.
        /// </summary>
        private bool ReadyToKeep()
        {
            if (string.IsNullOrWhiteSpace(this.Model.Name))
            {
                this.Report = "The model has no name.";

                return false;
            }

            if (!SegmentsUsable(out string problem))
            {
                this.Report = problem;

                return false;
            }

            // The chosen substitutes set is written into the model by name, so a later opening can
            // find it again by IndexOf.
            if (this.SelectedSubstituteIndex >= 0 && this.Document?.Substitutes != null && this.SelectedSubstituteIndex < this.Document.Substitutes.Count)
            {
                this.Model.SubstituteSetName = this.Document.Substitutes[this.SelectedSubstituteIndex];
            }

            return true;
        }

        /// <summary>
        /// Saves the model to the application's settings, under its name.
        /// </summary>
        private void JellyButton_SaveToSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!ReadyToKeep()) { return; }

                // Both Save and OK first run ReadyToKeep, which may set the substitutes set name
                // on the model before it is kept.
                Model.CarryCalculatedClassifications(Document);

                StringCollection models = Settings.Default.CoverageDemandModels;

                // Kept models are matched by name, so saving a model whose name is already in
                // settings replaces that entry rather than adding a second one.
                int index = models.OfType<string>().Select(CoverageDemandModel.NameOf).ToList().IndexOf(this.Model.Name);

                if (index >= 0) { models[index] = this.Model.SettingsString; } else { models.Add(this.Model.SettingsString); }

                Settings.Default.Save();

                // The save message is put in front of the previous report, which is kept below it.
                this.Report = (index >= 0 ? "'" + this.Model.Name + "' in settings was replaced." : "'" + this.Model.Name + "' was added to settings.")
                    + Environment.NewLine + Environment.NewLine + this.Report;
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Accepts the model as it stands.
        /// </summary>
        private void JellyButton_OK_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!ReadyToKeep()) { return; }

                // Setting DialogResult closes the window; the caller reads Model.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Cancels the form with nothing returned.
        /// </summary>
        private void JellyButton_Cancel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                DialogResult = false;
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// A segment as shown and worked on, over its <see cref="CoverageSegment"/>.
        /// </summary>
        public class SegmentRow : INotifyPropertyChanged
        {
            /// <summary>The segment.</summary>
            public CoverageSegment Segment { get; }

            /// <summary>The attributes the segment is described over, with their proportions.</summary>
            public ObservableCollection<AttributeRow> Attributes { get; } = new ObservableCollection<AttributeRow>();

            private int productCount;

            /// <summary>How many products the document's first matching segment gives this segment.</summary>
            public int ProductCount
            {
                get => productCount;
                set { productCount = value; NotifyPropertyChanged(); }
            }

            /// <inheritdoc/>
            public event PropertyChangedEventHandler PropertyChanged;

            private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
            {
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            /// <summary>
            /// Wraps a segment.
            /// </summary>
            public SegmentRow(CoverageSegment segment)
            {
                this.Segment = segment;

                foreach (CoverageAttribute attribute in segment.Attributes)
                {
                    Attributes.Add(new AttributeRow(attribute));
                }
            }

            /// <summary>The segment's name.</summary>
            public string Name
            {
                get => this.Segment.Name;
                // The name lives on the segment's definition and is trimmed. The rows' names are
                // what SegmentsUsable checks for blanks and duplicates.
                set { this.Segment.Definition.GroupName = (value ?? string.Empty).Trim(); NotifyPropertyChanged(); }
            }

            /// <summary>The rule, as typed; it may say that it cannot be read.</summary>
            public string Rule
            {
                get => this.Segment.Definition.RuleDescription;
                set
                {
                    // Null is kept as an empty rule. Whether it reads is shown through
                    // RuleBackground and RuleTip, raised here, while the product counts wait for
                    // focus to leave.
                    this.Segment.Definition.RuleDescription = value ?? string.Empty;

                    NotifyPropertyChanged();
                    NotifyPropertyChanged(nameof(RuleBackground));
                    NotifyPropertyChanged(nameof(RuleTip));
                }
            }

            /// <summary>Orange while the rule cannot be read, white while it can.</summary>
            public string RuleBackground => this.Segment.IsValid ? "White" : "Orange";

            /// <summary>What the rule means, or why it cannot be read.</summary>
            public string RuleTip => this.Segment.IsValid
                ? this.Segment.Definition.Rule != null
                    ? this.Segment.Definition.RuleDescription : "No rule: every product that no segment above takes"
                : SpannerLanguage.Rule + " Error";

            /// <summary>The proportion of a segment's demand lost when a substitution cannot be made.</summary>
            public string LostShareText
            {
                // The share is kept as a fraction and shown as a percentage, so 0.25 is shown as
                // 25.
                get => Shown(100 * this.Segment.DefaultLostShare, "0.#");
                set
                {
                    // A trailing percent sign is accepted. Values outside 0 to 100 are ignored,
                    // and the box then shows the old value again.
                    if (GroupRuleFunctions.TryNumber((value ?? string.Empty).Replace("%", string.Empty), out double number) && number >= 0 && number <= 100)
                    {
                        this.Segment.DefaultLostShare = number / 100;
                    }

                    NotifyPropertyChanged();
                }
            }

            /// <summary>The segment's curve.</summary>
            public string CurveText
            {
                get => Shown(this.Segment.Curve, "0.###");
                set
                {
                    // A negative or unreadable curve is ignored, and the box shows the old value
                    // again.
                    if (GroupRuleFunctions.TryNumber(value, out double number) && number >= 0) { this.Segment.Curve = number; }

                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// An attribute of a segment as shown and worked on, over its <see cref="CoverageAttribute"/>.
        /// </summary>
        public class AttributeRow : INotifyPropertyChanged
        {
            /// <summary>The attribute.</summary>
            public CoverageAttribute Attribute { get; }

            /// <inheritdoc/>
            public event PropertyChangedEventHandler PropertyChanged;

            private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
            {
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            /// <summary>
            /// Wraps an attribute.
            /// </summary>
            public AttributeRow(CoverageAttribute attribute)
            {
                this.Attribute = attribute;
            }

            /// <summary>The attribute's name.</summary>
            public string Name
            {
                get => this.Attribute.Name;
                set
                {
                    // Setting the same name again is ignored, so that the strengths survive a
                    // rebinding.
                    if (value is null || value == Attribute.Name) { return; }

                    this.Attribute.Name = value;
                    // Strengths are keyed by values of one attribute, so a new attribute name
                    // discards them and resets the default strength to 1.
                    this.Attribute.Strengths.Clear();
                    this.Attribute.DefaultStrength = 1;

                    NotifyPropertyChanged();
                    NotifyPropertyChanged(nameof(Note));
                }
            }

            /// <summary>The proportion of change attributed to this attribute; used as it is where weights are not fitted.</summary>
            public string WeightText
            {
                get => Shown(this.Attribute.Weight, "0.##");
                // A negative or unreadable weight is ignored, and the box then shows the old
                // value.
                set { if (GroupRuleFunctions.TryNumber(value, out double number) && number >= 0) { this.Attribute.Weight = number; } NotifyPropertyChanged(); }
            }

            /// <summary>Says that there are no strengths yet, where there are none.</summary>
            public string Note => this.Attribute.Strengths.Count > 0 ? string.Empty : "no strengths yet: Build, or add values";

            /// <summary>Re-shows the note after the strengths have changed.</summary>
            public void StrengthsChanged()
            {
                NotifyPropertyChanged(nameof(Note));
            }
        }

        /// <summary>
        /// One cell of the strength matrix: a value's label, the header, a strength to be typed,
        /// or the remover of the value's whole row and column.
        /// </summary>
        public class StrengthCell : INotifyPropertyChanged
        {
            /// <summary>The label, or nothing where the cell is an entry box.</summary>
            public string Content { get; set; }

            /// <summary>The cell's width.</summary>
            public double Width { get; set; }

            /// <summary>The cell's background colour.</summary>
            public String Background { get; set; }

            /// <summary>Which way the cell's text starts.</summary>
            public String Alignment { get; set; }

            /// <summary>The attribute whose strength the cell holds.</summary>
            public CoverageAttribute Attribute;

            /// <summary>The label's value.</summary>
            public string From;

            /// <summary>The column's value.</summary>
            public string To;

            /// <summary>There is a strength to be set for these two values.</summary>
            public bool Editable;

            /// <summary>The label's value has a strength, so can be deleted with its whole row.</summary>
            public bool Removable;

            /// <inheritdoc/>
            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>The label and header cells show their value.</summary>
            public Visibility TextVisibility => this.Editable ? Visibility.Collapsed : Visibility.Visible;

            /// <summary>Only a cell to be typed in shows an entry box.</summary>
            public Visibility BoxVisibility => this.Editable ? Visibility.Visible : Visibility.Collapsed;

            /// <summary>Only a label whose value has a strength has a remover.</summary>
            public Visibility DeleteVisibility => this.Removable ? Visibility.Visible : Visibility.Collapsed;

            /// <summary>A label leaves room for its remover.</summary>
            public string TextPadding => this.Removable ? "3,0,18,0" : "3,0,3,0";

            /// <summary>What the cell is for, where it is to be typed in.</summary>
            public string Tip => this.Editable
                ? "How readily shoppers of '" + ValueName(this.From) + "' move to '" + ValueName(this.To)
                    + "': from 0 to 1, where staying with the same value is 1"
                : null;

            /// <summary>The strength, as typed.</summary>
            public string Text
            {
                // Strength on the attribute gives the value shown for a pair, which may come from
                // the default where the pair has no entry.
                get => this.Editable ? Shown(this.Attribute.Strength(this.From, this.To), "0.00") : string.Empty;
                set
                {
                    // Only a number from 0 to 1 is stored. Anything else is dropped, and raising
                    // Text makes the box show the stored strength again.
                    if (this.Editable && GroupRuleFunctions.TryNumber(value, out double number) && number >= 0 && number <= 1)
                    {
                        this.Attribute.Strengths[(this.From, this.To)] = number;
                    }

                    this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Text)));
                }
            }
        }
    }
}
