/*
 * Edits a document's settings in a window that works on copies. LoadData turns the document's
 * outlets, classifications, substitutes, measures, calculated measures, movement rows and models
 * into bindable rows. Each row remembers its original name and index, and rows added here get
 * negative indices. Row buttons and text handlers reorder, add, delete, rename and validate these
 * copies, colouring duplicates and formula errors. The clear-data buttons only record names in two
 * lists. The document is untouched until the green tick compares the copies with it, turns each
 * difference into a DoingObj, applies them singly or as one combined edit, then recalculates and
 * closes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;


namespace Spanner2
{
  /// <summary>
  /// Interaction logic for DocumentEditor.xaml
  /// </summary>
  public partial class DocumentEditor : Window
  {
    /// <summary>
    /// Document being edited. Handlers read it freely, but it is changed only through the DoingObj
    /// list applied at the end of GreenTick_Click.
    /// </summary>
    public DocumentObj? Doc { get; set; } = null;

    /// <summary>
    /// Each row holds the edited name in String1, the name at load in String2, and the load-time
    /// position as text in String3. A negative String3 marks a row added in this window.
    /// </summary>
    public ObservableCollection<StringStringStringObj> Outlets { get; set; }
    /// <summary>
    /// Filled with ClassificationRowObj instances, which also carry a formula, so code that needs
    /// the formula filters this list with OfType.
    /// </summary>
    public ObservableCollection<StringStringStringObj> Classifications { get; set; }

    /// <summary>
    /// Each MeasureObj.index is its position in Doc.Measures at load, or negative when the measure
    /// was added here; the save-time diff relies on this.
    /// </summary>
    public ObservableCollection<MeasureObj> Measures { get; set; }
    /// <summary>
    /// Compared with Doc.CalculatedMeasures position by position on save, so reordering counts as
    /// an edit of the whole list.
    /// </summary>
    public ObservableCollection<CalculatedMeasureObj> CalculatedMeasures { get; set; }

    /// <summary>
    /// Each movement row is four strings copied from the four items of a movementProtocol tuple:
    /// the first item's Code, the second item, the third item as text, and the fourth item.
    /// </summary>
    public ObservableCollection<ObservableCollection<string>> Movements { get; set; }

    /// <summary>
    /// Same three-string row layout as Outlets; the original position also indexes each product's
    /// Substitutes list.
    /// </summary>
    public ObservableCollection<StringStringStringObj> Substitutes { get; set; }

    /// <summary>
    /// Name of the chosen model in String1 and its settings string in String2, where an empty
    /// String1 means no model. It stands for a demand model or a coverage model depending on
    /// CoverageDemandModel.EarlierScreens. Handlers change this object's strings rather than
    /// replacing it.
    /// </summary>
    StringStringObj demandModel = null;
    public StringStringObj DemandModel
    {
      get 
      { 
        return demandModel; 
      }
      set 
      {
        demandModel = value;
      }
    }

    /// <summary>
    /// Same layout as demandModel: name in String1, settings string in String2, and an empty name
    /// means the document should have no space model.
    /// </summary>
    StringStringObj spaceModel = null;
    public StringStringObj SpaceModel
    {
      get { return spaceModel; }
      set
      {
        spaceModel = value;
      }
    }

    /// <summary>
    /// Menu entries from application settings, with a display name in String1 and the full stored
    /// string in String2. MenuItem_DemandModel_Click copies both into demandModel.
    /// </summary>
    public ObservableCollection<StringStringObj> SettingsDemandModels { get; } = new ObservableCollection<StringStringObj>();

    /// <summary>
    /// Space model menu entries in the same layout, copied into spaceModel by
    /// MenuItem_SpaceModel_Click.
    /// </summary>
    public ObservableCollection<StringStringObj> SettingsSpaceModels { get; } = new ObservableCollection<StringStringObj>();


    public DocumentEditor(DocumentObj doc)
    {
      // Must run before LoadData, which writes straight into named controls such as
      // TextBlock_FilePath and ComboBox_SubstitutionRangeScope.
      InitializeComponent();
      try
      {
        // Safe to do,because we don't need a Window loaded for a Document reference
        Doc = doc;
        // Bindings in the XAML resolve against the window itself, so they reach the collections
        // and model holders declared above.
        DataContext = this;
        // The window is widened only on screens wider than 880 pixels. For example, a 1920-wide
        // screen gives a width of 1840; smaller screens keep the XAML size. The height rule is the
        // same, with a 530 threshold.
        if (SystemParameters.PrimaryScreenWidth > 880)
        {
          Width = SystemParameters.PrimaryScreenWidth - 80;
        }
        if (SystemParameters.FullPrimaryScreenHeight > 530)
        {
          Height = SystemParameters.FullPrimaryScreenHeight - 80;
        }
        LoadData();
      }
      catch (Exception ex)
      {
        // Failures go to the shared application handler, so the constructor itself does not throw.
        MainWindow.SharedApp.ProcessError(ex);
      }
    }


    void LoadData()
    {
      try
      {
        // These lists must exist before any clear button is clicked, because the click handlers
        // call Contains on them with no null check. They start empty on every load.
        clearSalesData = new List<string>();
        clearSubstituteData = new List<string>();
        // The path is shown only when the document has one; otherwise the text block keeps its
        // XAML content.
        if (!string.IsNullOrEmpty(Doc.filePath))
        {
          TextBlock_FilePath.Text = Doc.filePath;
        }
        Outlets = new ObservableCollection<StringStringStringObj>();
        // The loop index becomes String3, so after reordering each row still knows which document
        // outlet it came from.
        for (int i = 0; i < Doc.Outlets.Count; i++) 
        { 
          // The name is stored twice, as current and original, so a later rename shows up as
          // String1 differing from String2.
          Outlets.Add(new StringStringStringObj(Doc.Outlets[i], Doc.Outlets[i], i.ToString())); 
        }
        Classifications = new ObservableCollection<StringStringStringObj>();
        for (int i = 0; i < Doc.ClassificationHeadings.Count; i++) 
        { 
          // The formula comes from the document's calculated classification of that heading, or is
          // null when the heading has none.
          Classifications.Add(new ClassificationRowObj(Doc.ClassificationHeadings[i], Doc.ClassificationHeadings[i], i.ToString(), Doc.CalculatedClassificationFor(Doc.ClassificationHeadings[i])?.Formula));
        }
        // Must run after Classifications is filled; the method returns at once while the
        // collection is null.
        ColourClassificationCalculations();
        Measures = new ObservableCollection<MeasureObj>();
        int mis = 0;
        foreach (var m in Doc.Measures)
        {
          // Each measure is rebuilt from its settings string, so edits change new objects rather
          // than Doc. The counter records the original position for the save-time diff.
          Measures.Add(new MeasureObj(m.SettingsString()) { index = mis++ });
        }
        // Measures are checked once at load, so the error text is right before any formula is
        // edited.
        CheckForMeasuresError();
        CalculatedMeasures = new ObservableCollection<CalculatedMeasureObj>();
        mis = 0;
        foreach (var m in Doc.CalculatedMeasures)
        {
          // Calculated measures are copied the same way, numbered from zero again.
          CalculatedMeasures.Add(new CalculatedMeasureObj(m.SettingsString()) { index = mis++ });
        }
        Movements = new ObservableCollection<ObservableCollection<string>>();
        // The code and the integer field are turned into text here, and GreenTick_Click compares
        // them back in the same text form.
        Doc.movementProtocol.ForEach(mp => { Movements.Add(new ObservableCollection<string> { mp.Item1.Code, mp.Item2, mp.Item3.ToString(), mp.Item4 }); });
        Substitutes = new ObservableCollection<StringStringStringObj>();
        for (int i = 0; i < Doc.Substitutes.Count; i++)
        {
          // Substitute rows use the same name, name, index layout as outlets.
          Substitutes.Add(new StringStringStringObj(Doc.Substitutes[i], Doc.Substitutes[i], i.ToString()));
        }

        // One combo entry per RangeScope value, with display text from
        // SubstitutionMeasures.ScopeDisplay and the enum name as the second string.
        ComboBox_SubstitutionRangeScope.ItemsSource = Enum.GetValues<RangeScope>()
          .Select(scope => new StringStringObj(SubstitutionMeasures.ScopeDisplay(scope), scope.ToString()))
          .ToList();
        // GreenTick_Click compares SelectedIndex with the same integer cast, so an untouched
        // selection produces no doing.
        ComboBox_SubstitutionRangeScope.SelectedIndex = (int)Doc.SubstitutionRangeScope;
        // GreenTick_Click compares the text with this same ToString before parsing, so untouched
        // text is skipped without being reparsed.
        TextBox_SubstitutionShare.Text = Doc.SubstitutionShare.ToString();
        TextBox_Comments.Text = Doc.Comments;
        // The comments section opens only when the document already has non-blank comments.
        Expander_Comments.IsExpanded = !string.IsNullOrWhiteSpace(Doc.Comments);

        // The EarlierScreens flag picks both the settings list for the demand menu and which
        // document model is loaded. GreenTick_Click and the edit buttons branch on the same flag.
        if (CoverageDemandModel.EarlierScreens)
        {
          // Entries are sorted by the whole stored string. The display name is the text before the
          // first '|', and a string without '|' is shown whole.
          Spanner2.Properties.Settings.Default.DemandModels.OfType<string>().OrderBy(s => s).ToList().ForEach(s => SettingsDemandModels.Add(new StringStringObj(s.Split("|")[0], s)));
        }
        else
        {
          // In coverage mode the display name comes from CoverageDemandModel.NameOf instead of
          // splitting the string.
          Spanner2.Properties.Settings.Default.CoverageDemandModels.OfType<string>().OrderBy(s => s).ToList().ForEach(s => SettingsDemandModels.Add(new StringStringObj(CoverageDemandModel.NameOf(s), s)));
        }
        // Space model entries use the same split: the name is before the first '|', and the full
        // string is kept for loading.
        Spanner2.Properties.Settings.Default.SpaceModels.OfType<string>().OrderBy(s => s).ToList().ForEach(s => SettingsSpaceModels.Add(new StringStringObj(s.Split("|")[0], s))); 

        // When the document has no space model, both strings are empty. Save and edit code treat
        // that as no model.
        SpaceModel = new StringStringObj(Doc.SpaceModel == null ? string.Empty : Doc.SpaceModel.Name, Doc.SpaceModel == null ? string.Empty : Doc.SpaceModel.SettingsString());

        if (CoverageDemandModel.EarlierScreens)
        {
          // DemandModel exposes SettingsString as a property, unlike SpaceModel, which calls a
          // method.
          DemandModel = new StringStringObj(Doc.DemandModel == null ? string.Empty : Doc.DemandModel.Name, Doc.DemandModel == null ? string.Empty : Doc.DemandModel.SettingsString);
        }
        else
        {
          // Coverage mode reads the document's CoverageModel into the same holder.
          DemandModel = new StringStringObj(Doc.CoverageModel == null ? string.Empty : Doc.CoverageModel.Name, Doc.CoverageModel == null ? string.Empty : Doc.CoverageModel.SettingsString);
        }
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
        // Closes without building any doings, so edits and clear marks made in the window are
        // dropped.
        Close();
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
        // Every detected change becomes one DoingObj here. Nothing is applied to Doc until the
        // end, so every comparison below still sees the document's old values.
        List<DoingObj> doings = new List<DoingObj>();
        // Time 1 is accepted only as an integer from 1 to 999 that differs from the current value;
        // other text is silently ignored. index1 holds the old value and index2 the new.
        if (int.TryParse(TextBox_Time1.Text, out int time1) && time1 > 0 && time1 < 1000 && time1 != Doc.Time1)
        {
          // Old and new values travel in index1 and index2, the same pairing used by the other
          // integer changes below.
          doings.Add(new DoingObj(Doc) { doingAction = "Change Time 1", targetObject = Doc, index1 = Doc.Time1, index2 = time1 });
        }
        // Time 2 follows the same 1 to 999 rule as Time 1.
        if (int.TryParse(TextBox_Time2.Text, out int time2) && time2 > 0 && time2 < 1000 && time2 != Doc.Time2)
        {
          doings.Add(new DoingObj(Doc) { doingAction = "Change Time 2", targetObject = Doc, index1 = Doc.Time2, index2 = time2 });
        }
        {
          // Comments are compared exactly, so clearing them to an empty string is recorded as a
          // change.
          if (TextBox_Comments.Text != Doc.Comments) 
          { 
            doings.Add(new DoingObj(Doc) { doingAction = "Change Document Comments", targetObject = Doc, referenceObject1 = Doc.Comments, referenceObject2 = TextBox_Comments.Text }); 
          }
          // Empty text is ignored, so the previous and latest descriptions can be changed here but
          // not cleared.
          if (TextBox_Previous.Text.Length > 0 && TextBox_Previous.Text != Doc.Previous) 
          { 
            doings.Add(new DoingObj(Doc) { doingAction = "Change Previous Description", targetObject = Doc, referenceObject1 = Doc.Previous, referenceObject2 = TextBox_Previous.Text }); 
          }
          if (TextBox_Latest.Text.Length > 0 && TextBox_Latest.Text != Doc.Latest) 
          { 
            doings.Add(new DoingObj(Doc) { doingAction = "Change Latest Description", targetObject = Doc, referenceObject1 = Doc.Latest, referenceObject2 = TextBox_Latest.Text }); 
          }
          // The combo was set to the document's index in Window_ContentRendered, so only a user
          // change differs here.
          if (ComboBox_DefaultOutlet.SelectedIndex != Doc.DefaultSelectedOutletIndex) 
          { 
            doings.Add(new DoingObj(Doc) { doingAction = "Change Default Selected Outlet", targetObject = Doc, index1 = Doc.DefaultSelectedOutletIndex, index2 = ComboBox_DefaultOutlet.SelectedIndex }); 
          }
          // The default channel is compared the same way as the default outlet.
          if (ComboBox_DefaultChannel.SelectedIndex != Doc.DefaultSelectedChannelIndex) 
          { 
            doings.Add(new DoingObj(Doc) { doingAction = "Change Default Selected Channel", targetObject = Doc, index1 = Doc.DefaultSelectedChannelIndex, index2 = ComboBox_DefaultChannel.SelectedIndex }); 
          }
          {
            // Clear Sales Data?
            int outletDataPointsCount = 4 * Doc.Measures.Count;
            // Outlets are matched by original name in String2, so renamed outlets still clear.
            // Rows with negative String3 are skipped because they have no data. This runs before
            // deletions and moves, so String3 still indexes the document's layout.
            if (Outlets.Any(ou => clearSalesData.Contains(ou.String2)))
            {
              foreach (int oui in Outlets.Where(ou => clearSalesData.Contains(ou.String2)).Select(ou => Convert.ToInt32(ou.String3)).ToList().Where(oui => oui > -1))
              {
                // Each outlet owns a contiguous block of 4 × measure count entries in a product's
                // Sales array. For example, with 3 measures the block is 12, so outlet 2 covers
                // indices 24 to 35.
                List<int> dataIndices = Enumerable.Range(oui * outletDataPointsCount, outletDataPointsCount).ToList();
                // The block must start at zero or above and end inside the range covered by the
                // document's outlets.
                if (dataIndices.Count > 0 && dataIndices[0] > -1 && dataIndices.Last() < Doc.Outlets.Count * outletDataPointsCount)
                {
                  // Builds (product, index, old value, 0) for every entry that is non-zero or not
                  // finite. Entries already exactly zero need no change and are left out.
                  var sales = Doc.Products.SelectMany(pr => dataIndices.Select(di => new Tuple<ProductObj, int, double, double>(pr, di, pr.Sales[di], 0))).Where(tpl => !(double.IsFinite(tpl.Item3) && tpl.Item3 == 0)).ToList();
                  if (sales.Count > 0)
                  {
                    // One doing per outlet. index1 carries the total length of all outlet blocks,
                    // and the three other reference lists start empty.
                    doings.Add(new DoingObj(Doc)
                    {
                      doingAction = "Clear Sales Data",
                      referenceObject1 = new List<string>(),
                      referenceObject2 = sales,
                      referenceObject3 = new List<Tuple<ProductObj, int, string, string>>(),
                      referenceObject4 = new List<Tuple<ProductObj, string>>(),
                      doingReference = "Update",
                      index1 = Doc.Outlets.Count * outletDataPointsCount
                    });
                  }
                }
              }
            }
            // Clear Substitute Data?
            if (Substitutes.Any(sb => clearSubstituteData.Contains(sb.String2)))
            {
              // Substitutes are matched by original name, and rows added in this window are
              // skipped, as for outlets.
              foreach (int sbi in Substitutes.Where(sb => clearSubstituteData.Contains(sb.String2)).Select(sb => Convert.ToInt32(sb.String3)).ToList().Where(sbi => sbi > -1))
              {
                // Only products whose Substitutes list reaches this index and whose slot has lost
                // demand, total demand or substitute entries are included.
                List<ProductObj> products = Doc.Products.Where(pr => pr.Substitutes.Count > sbi && (pr.Substitutes[sbi].LostDemand > 0 || pr.Substitutes[sbi].TotalDemand > 0 || pr.Substitutes[sbi].Substitutes.Count > 0)).ToList();
                if (products.Count > 0)
                {
                  // Each affected product gets a triple of the product, its current slot and a new
                  // SubstitutionObj to put in its place.
                  doings.Add(new DoingObj(Doc) 
                  {
                    doingAction = "Clear Substitute Data",
                    referenceObject1 = products.Select(pr => new Tuple<ProductObj, SubstitutionObj, SubstitutionObj>(pr, pr.Substitutes[sbi], new SubstitutionObj())).ToList(),
                    referenceObject2 = products,
                    doingReference = Doc.Substitutes[sbi],
                    index1 = sbi
                  });
                }
              }
            }
            // These lists model the document's order as the doings below reshape it. They start as
            // the original indices and are edited in step with each delete, add and move, so each
            // recorded index1 is a position in the order as it stands at that step.
            List<int> outletIndices = Enumerable.Range(0, Doc.Outlets.Count).ToList();
            List<int> substituteIndicies = Enumerable.Range(0, Doc.Substitutes.Count).ToList();
            // Indices with no remaining row are deleted, highest first, so removing one does not
            // shift the positions of others still waiting. For example, deleting 1 and 3 of 0 to 4
            // handles 3 first, then 1.
            List<int> outletIndicesToDelete = outletIndices.Where(oui => !Outlets.Any(ou => Convert.ToInt32(ou.String3) == oui)).OrderByDescending(oui => oui).ToList();
            List<int> substituteIndicesToDelete = substituteIndicies.Where(sbi => !Substitutes.Any(sb => Convert.ToInt32(sb.String3) == sbi)).OrderByDescending(sbi => sbi).ToList();
            foreach (int oui in outletIndicesToDelete)
            {
              // Start of the outlet's block, using the same 4 × measure count block size as sales
              // clearing.
              int offset = oui * outletDataPointsCount;
              // The doing keeps each product's values from the deleted outlet's block, next to the
              // outlet's name and index.
              doings.Add(new DoingObj(Doc) 
              {
                doingAction = "Delete Outlet",
                targetObject = Doc,
                doingReference = Doc.Outlets[oui],
                index1 = oui,
                referenceObject1 = Doc.Products.Select(pr => new Tuple<ProductObj, List<double>>(pr, Enumerable.Range(offset, outletDataPointsCount).Select(i => pr.Sales[i]).ToList())).ToList()
              });
              // Removes the value, not the position, so the list keeps matching the document once
              // this delete is applied.
              outletIndices.Remove(oui);
            }
            foreach (int sbi in substituteIndicesToDelete)
            {
              // Keeps each product's slot at this index, skipping products whose Substitutes list
              // is too short to have one.
              doings.Add(new DoingObj(Doc) 
              {
                doingAction = "Delete Substitute Data",
                targetObject = Doc,
                doingReference = Doc.Substitutes[sbi],
                index1 = sbi,
                referenceObject1 = Doc.Products.Where(pr => pr.Substitutes.Count > sbi).Select(pr => new Tuple< ProductObj, SubstitutionObj>(pr, pr.Substitutes[sbi])).ToList()
              });
              // Mirrors the substitute deletion in the model list, as for outlets.
              substituteIndicies.Remove(sbi);
            }
            // Add in the new ones
            var tupleszo = Outlets.Where(ou => Convert.ToInt32(ou.String3) < 0).Select(ou => new Tuple<int, int, string>(Convert.ToInt32(ou.String3), Outlets.IndexOf(ou), ou.String1)).OrderBy(tpl => tpl.Item2).ToList();
            // New rows are listed as (temporary index, final position, name), sorted by final
            // position; the outlet list was built on the line before. Inserting in ascending final
            // position means each insert lands after the earlier ones are in place.
            var tuplessb = Substitutes.Where(sb => Convert.ToInt32(sb.String3) < 0).Select(sb => new Tuple<int, int, string>(Convert.ToInt32(sb.String3), Substitutes.IndexOf(sb), sb.String1)).OrderBy(tpl => tpl.Item2).ToList();
            foreach (var tpl in tupleszo)
            {
              // index1 is the row's final position. Inserting the temporary index at the same
              // place keeps outletIndices as long as Outlets. For example, rows [0,-1,1] give the
              // list [0,-1,1] after -1 is inserted at 1.
              doings.Add(new DoingObj(Doc) { doingAction = "Add Outlet", targetObject = Doc, index1 = tpl.Item2, doingReference = tpl.Item3 });
              outletIndices.Insert(tpl.Item2, tpl.Item1);
            }
            foreach (var tpl in tuplessb)
            {
              doings.Add(new DoingObj(Doc) { doingAction = "Add Substitute Data", targetObject = Doc, index1 = tpl.Item2, doingReference = tpl.Item3 });
              // Added substitutes get the same position treatment in substituteIndicies.
              substituteIndicies.Insert(tpl.Item2, tpl.Item1);
            }
            // Do outlet movement ups
            for (int i = 0; i < Outlets.Count; i++)
            {
              // Bubbles each row's index up until the model order matches the screen, with one
              // Move Outlet Up doing per step. For example, original [0,1,2] shown as [2,0,1]: at
              // i = 0, index 2 moves from 2 to 1, then from 1 to 0, giving two doings. Earlier
              // positions are already fixed.
              while (Convert.ToInt32(Outlets[i].String3) != outletIndices[i])
              {
                // Position of the wanted index in the model list as it is now, which is always
                // below i while the loop is still running.
                int currentIndex = outletIndices.IndexOf(Convert.ToInt32(Outlets[i].String3));
                doings.Add(new DoingObj(Doc) { doingAction = "Move Outlet Up", targetObject = Doc, index1 = currentIndex, index2 = currentIndex - 1 });
                outletIndices.RemoveAt(currentIndex);
                // Reinserting one place higher mirrors exactly what the recorded move does to the
                // document.
                outletIndices.Insert(currentIndex - 1, Convert.ToInt32(Outlets[i].String3));
              }
            }
            // Do substitute movement ups
            for (int i = 0; i < Substitutes.Count; i++)
            {
              // Substitutes are reordered with the same bubbling steps and Move Substitutes Up
              // doings.
              while (Convert.ToInt32(Substitutes[i].String3) != substituteIndicies[i])
              {
                int currentIndex = substituteIndicies.IndexOf(Convert.ToInt32(Substitutes[i].String3));
                doings.Add(new DoingObj(Doc) { doingAction = "Move Substitutes Up", targetObject = Doc, index1 = currentIndex, index2 = currentIndex - 1 });
                substituteIndicies.RemoveAt(currentIndex);
                substituteIndicies.Insert(currentIndex - 1, Convert.ToInt32(Substitutes[i].String3));
              }
            }
            // Do renames
            for (int oui = 0; oui < Outlets.Count; oui++)
            {
              // Runs after the moves, so index1 is the row's final position. New rows are skipped
              // because their add doing already used the edited name.
              if (Outlets[oui].String1 != Outlets[oui].String2 && Convert.ToInt32(Outlets[oui].String3) >= 0)
              {
                doings.Add(new DoingObj(Doc) { doingAction = "Rename Outlet", targetObject = Doc, index1 = oui, referenceObject1 = Outlets[oui].String2, referenceObject2 = Outlets[oui].String1 });
              }
            }
            for (int sbi = 0; sbi < Substitutes.Count; sbi++)
            {
              // Substitute renames use the same rule, recording the original name and the new one.
              if (Substitutes[sbi].String1 != Substitutes[sbi].String2 && Convert.ToInt32(Substitutes[sbi].String3) >= 0)
              {
                doings.Add(new DoingObj(Doc) { doingAction = "Rename Substitutes", targetObject = Doc, index1 = sbi, referenceObject1 = Substitutes[sbi].String2, referenceObject2 = Substitutes[sbi].String1 });
              }
            }

            // Classifications follow the same delete, add, move and rename scheme, with String3
            // compared as text.
            List<int> classIndices = Enumerable.Range(0, Doc.ClassificationHeadings.Count).ToList();
            // Each index is compared with String3 as a string, so a row whose String3 is "2"
            // matches index 2.
            var classificationDeletions = classIndices.Where(cli => !Classifications.Any(sss => sss.String3 == cli.ToString())).OrderByDescending(i => i).ToList();
            foreach (int cli in classificationDeletions)
            {
              // Stores every product's value for this classification, so the doing holds what the
              // deletion removes.
              doings.Add(new DoingObj(Doc)
              {
                doingAction = "Delete Classification",
                targetObject = Doc,
                doingReference = Doc.ClassificationHeadings[cli],
                index1 = cli,
                referenceObject1 = Doc.Products.Select(pr => new Tuple<ProductObj, string>( pr, pr.Classifications[cli] )).ToList(),
              });
              // Mirrors the deletion in the model list so later moves see the right positions.
              classIndices.Remove(cli);
            }
            foreach (var tpl in Classifications.Where(cl => Convert.ToInt32(cl.String3) < 0).Select(cl => new Tuple<int, int, string>(Convert.ToInt32(cl.String3), Classifications.IndexOf(cl), cl.String1)).OrderBy(tpl => tpl.Item2).ToList())
            {
              // Added classifications get only a position and a name; their formulas go through
              // the calculated classifications doing below.
              doings.Add(new DoingObj(Doc) 
              {
                doingAction = "Add Classification", targetObject = Doc,
                index1 = tpl.Item2,
                doingReference = tpl.Item3,
              });
              classIndices.Insert(tpl.Item2, tpl.Item1);
            }
            for (int i = 0; i < Classifications.Count; i++)
            {
              // This loop uses the same bubbling as outlets, but checks positions by comparing
              // text.
              while (Classifications[i].String3 != classIndices[i].ToString())
              {
                int currentIndex = classIndices.IndexOf(Convert.ToInt32(Classifications[i].String3));
                doings.Add(new DoingObj(Doc)
                {
                  doingAction = "Move Classification Up",
                  targetObject = Doc,
                  index1 = currentIndex,
                  index2 = currentIndex - 1
                });
                classIndices.RemoveAt(currentIndex);
                classIndices.Insert(currentIndex - 1, Convert.ToInt32(Classifications[i].String3));
              }
            }
            for (int i = 0; i < Classifications.Count; i++)
            {
              // Classification renames come after moves, so index1 is the final position.
              if (Classifications[i].String1 != Classifications[i].String2 && Convert.ToInt32(Classifications[i].String3) >= 0)
              {
                doings.Add(new DoingObj(Doc) { doingAction = "Rename Classification", targetObject = Doc, index1 = i, referenceObject1 = Classifications[i].String2, referenceObject2 = Classifications[i].String1 });
              }
            }
            // Formulas from rows with non-blank calculations, built under the row's current name.
            List<string> classificationCalculations = ClassificationCalculationStrings();
            // Compared as sets, so reordering rows or repeating a string does not count as an
            // edit. When the sets differ, the whole new list replaces the old in one doing.
            if (!(new HashSet<string>(classificationCalculations)).SetEquals(Doc.CalculatedClassificationStrings()))
            {
              doings.Add(new DoingObj(Doc) { doingAction = "Edit Calculated Classifications", targetObject = Doc, referenceObject2 = classificationCalculations });
            }



            // Look at Deleted ones, and remove from List<int>
            List<int> measureIndices = Enumerable.Range(0, Doc.Measures.Count).ToList();
            // Measures whose original index no longer appears in any row are deleted, highest
            // first.
            var measureDeletions = Enumerable.Range(0, Doc.Measures.Count).Where(i => !Measures.Any(msr => msr.index == i)).OrderByDescending(i => i).ToList();
            foreach (int msi in measureDeletions)
            {
              // Unlike the other deletions, the target is the measure object itself rather than
              // the document.
              doings.Add(new DoingObj(Doc) { doingAction = "Delete Measure", targetObject = Doc.Measures[msi], index1 = msi });
              measureIndices.Remove(msi);
            }

            // Do Additions, in order
            foreach (var tpl in Measures.Where(msr => msr.index < 0).Select(msr => new Tuple<int, int, string>(msr.index, Measures.IndexOf(msr), msr.SettingsString())).OrderBy(tpl => tpl.Item2).ToList())
            {
              // The new measure's settings string goes in referenceObject1 and its final position
              // in index1.
              doings.Add(new DoingObj(Doc) { doingAction = "Add Measure", targetObject = Doc, index1 = tpl.Item2, referenceObject1 = tpl.Item3 });
              measureIndices.Insert(tpl.Item2, tpl.Item1);
            }

            // Do Measure Order Moves Up
            for (int i = 0; i < Measures.Count; i++)
            {
              // Measure order is restored by the same bubbling used for outlets, using
              // MeasureObj.index.
              while (Measures[i].index != measureIndices[i])
              {
                int currentIndex = measureIndices.IndexOf(Measures[i].index);
                doings.Add(new DoingObj(Doc) { doingAction = "Move Measure Up", targetObject = Doc, index1 = currentIndex, index2 = currentIndex - 1 });
                measureIndices.RemoveAt(currentIndex);
                measureIndices.Insert(currentIndex - 1, Measures[i].index);
              }
            }

            // Find Edited Measures
            for (int i = 0; i < Measures.Count; i++)
            {
              // Edits are found after the moves. Measures[i].index locates the original in
              // Doc.Measures, while index1 is the final position i where that measure sits once
              // the moves run.
              if (Measures[i].index > -1 && Measures[i].SettingsString() != Doc.Measures[Measures[i].index].SettingsString())
              {
                doings.Add(new DoingObj(Doc) { doingAction = "Edit Measure", targetObject = Doc, index1 = i, referenceObject1 = Doc.Measures[Measures[i].index].SettingsString(), referenceObject2 = Measures[i].SettingsString() });
              }
            }

            // Edit Calculated Measures
            if (CalculatedMeasures.Count != Doc.CalculatedMeasures.Count ||
                Enumerable.Range(0, CalculatedMeasures.Count).Any(fn => CalculatedMeasures[fn].SettingsString() != Doc.CalculatedMeasures[fn].SettingsString()))
            {
              // A change in count, or any settings-string difference at the same position,
              // replaces the whole list, with old and new settings strings. The count test runs
              // first, so the positional comparison never indexes past Doc.CalculatedMeasures.
              doings.Add(new DoingObj(Doc) { doingAction = "Edit Calculated Measures", targetObject = Doc, referenceObject1 = Doc.CalculatedMeasures.Select(cm => cm.SettingsString()).ToList(), referenceObject2 = CalculatedMeasures.Select(cm => cm.SettingsString()).ToList() });
            }

            // Movement changes
            bool movementsChanges = Movements.Count != Doc.movementProtocol.Count;
            // When the counts match, rows are compared field by field, and any difference marks
            // the protocol as changed.
            if (!movementsChanges)
            {
              for (int i = 0; i < Movements.Count; i++)
              {
                // The code and the integer field are compared as text, in the same form LoadData
                // produced.
                if (Movements[i][0] != Doc.movementProtocol[i].Item1.Code)
                {
                  movementsChanges = true;
                }
                else if (Movements[i][1] != Doc.movementProtocol[i].Item2)
                {
                  movementsChanges = true;
                }
                else if (Movements[i][2] != Doc.movementProtocol[i].Item3.ToString())
                {
                  movementsChanges = true;
                }
                else if (Movements[i][3] != Doc.movementProtocol[i].Item4)
                {
                  movementsChanges = true;
                }
              }
            }
            if (movementsChanges)
            {
              // Rows whose third field does not parse as an integer are left out of the new
              // protocol.
              List<Tuple<string, string, int, string>> tuples = new List<Tuple<string, string, int, string>>();
              foreach (var movement in Movements)
              {
                if (int.TryParse(movement[2], out int val))
                {
                  tuples.Add(new Tuple<string, string, int, string>(movement[0], movement[1], val, movement[3]));
                }
              }
              // The old protocol is flattened to plain tuples, with the first item reduced to its
              // Code, so old and new have the same shape.
              List<Tuple<string, string, int, string>> docTuples = Doc.movementProtocol.Select(mp => new Tuple<string, string, int, string>(mp.Item1.Code, mp.Item2, mp.Item3, mp.Item4)).ToList();
              doings.Add(new DoingObj(Doc) { doingAction = "Edit Movement Protocol", targetObject = Doc, referenceObject1 = docTuples, referenceObject2 = tuples });
            }

            // Text equal to the current value's ToString is skipped before parsing. Otherwise it
            // must parse, be non-negative and differ numerically, so "2.0" against 2 gives no
            // doing.
            if (TextBox_CaseRule.Text != Doc.CaseRule.ToString())
            {
              if (double.TryParse(TextBox_CaseRule.Text, out double caseRule) && caseRule >= 0)
              {
                if (caseRule != Doc.CaseRule)
                {
                  doings.Add(new DoingObj(Doc) { doingAction = "Edit Document Minimum Cases", targetObject = Doc, referenceObject1 = Doc.CaseRule, referenceObject2 = caseRule });
                }
              }
            }
            // Minimum days cover uses the same parse and non-negative rule as the case rule.
            if (TextBox_MinimumDaysCover.Text != Doc.MinimumDaysCover.ToString())
            {
              if (double.TryParse(TextBox_MinimumDaysCover.Text, out double minimunDaysCover) && minimunDaysCover >= 0)
              {
                if (minimunDaysCover != Doc.MinimumDaysCover)
                {
                  doings.Add(new DoingObj(Doc) { doingAction = "Edit Document Minimum Days Cover", targetObject = Doc, referenceObject1 = Doc.MinimumDaysCover, referenceObject2 = minimunDaysCover });
                }
              }
            }
            // Desired days cover uses the same rule again.
            if (TextBox_DesiredDaysCover.Text != Doc.DesiredDaysCover.ToString())
            {
              if (double.TryParse(TextBox_DesiredDaysCover.Text, out double desiredDaysCover) && desiredDaysCover >= 0)
              {
                if (desiredDaysCover != Doc.DesiredDaysCover)
                {
                  doings.Add(new DoingObj(Doc) { doingAction = "Edit Document Desired Days Cover", targetObject = Doc, referenceObject1 = Doc.DesiredDaysCover, referenceObject2 = desiredDaysCover });
                }
              }
            }

            // Substitution range scope?
            if (ComboBox_SubstitutionRangeScope.SelectedIndex >= 0 && ComboBox_SubstitutionRangeScope.SelectedIndex != (int)Doc.SubstitutionRangeScope)
            {
              // No selection (-1) is ignored. index1 holds the old enum value as an integer and
              // index2 the new selected index.
              doings.Add(new DoingObj(Doc)
              {
                doingAction = "Change Substitution Range Scope",
                targetObject = Doc,
                index1 = (int)Doc.SubstitutionRangeScope,
                index2 = ComboBox_SubstitutionRangeScope.SelectedIndex
              });
            }

            // Substitution share?
            if (TextBox_SubstitutionShare.Text != Doc.SubstitutionShare.ToString())
            {
              // The share must parse and lie between 0 and 1 inclusive; other text is ignored.
              if (double.TryParse(TextBox_SubstitutionShare.Text, out double substitutionShare) && substitutionShare >= 0 && substitutionShare <= 1)
              {
                if (substitutionShare != Doc.SubstitutionShare)
                {
                  doings.Add(new DoingObj(Doc) { doingAction = "Edit Document Substitution Share", targetObject = Doc, referenceObject1 = Doc.SubstitutionShare, referenceObject2 = substitutionShare });
                }
              }
            }
            // An empty name means no space model was chosen. A non-empty name is an Add when the
            // document has none, or a Change when the settings strings differ; clearing it is a
            // Remove.
            if (!string.IsNullOrEmpty(SpaceModel.String1))
            {
              if (Doc.SpaceModel == null || SpaceModel.String2 != Doc.SpaceModel.SettingsString())
              {
                doings.Add(new DoingObj(Doc) { targetObject = Doc, doingAction = (Doc.SpaceModel == null ? "Add" : "Change") + " Space Model", referenceObject1 = (Doc.SpaceModel == null ? string.Empty : Doc.SpaceModel.SettingsString()), referenceObject2 = SpaceModel.String2 });
              }
            }
            else if (string.IsNullOrEmpty(SpaceModel.String1) && Doc.SpaceModel != null)
            {
              doings.Add(new DoingObj(Doc) { targetObject = Doc, doingAction = "Remove Space Model", referenceObject1 = Doc.SpaceModel.SettingsString(), referenceObject2 = string.Empty });
            }

            // The demand or coverage models are editable in the list box, so scrap the existing
            // one if a new radio button is checked. Otherwise it wouldn't be obvious which
            // one you were choosing.
            if (!CoverageDemandModel.EarlierScreens)
            {
              // The coverage model is stored as an object parsed from String2. If parsing gives
              // null, the change is dropped and no doing is recorded.
              if (!string.IsNullOrEmpty(DemandModel.String1))
              {
                if (Doc.CoverageModel == null || DemandModel.String2 != Doc.CoverageModel.SettingsString)
                {
                  var dem = CoverageDemandModel.FromSettingsString(DemandModel.String2);
                  if (dem != null)
                  {
                    doings.Add(new DoingObj(Doc) { targetObject = Doc, doingAction = (Doc.CoverageModel == null ? "Add" : "Change") + " Coverage Demand Model", referenceObject1 = Doc.CoverageModel, referenceObject2 = dem });
                  }
                }
              }
              else if (string.IsNullOrEmpty(DemandModel.String1) && Doc.CoverageModel != null)
              {
                // Clearing the name removes the coverage model only when the document has one.
                doings.Add(new DoingObj(Doc) { targetObject = Doc, doingAction = "Delete Coverage Demand Model", referenceObject1 = Doc.CoverageModel, referenceObject2 = null });
              }
            }
            else
            {
              if (!string.IsNullOrEmpty(DemandModel.String1))
              {
                if (Doc.DemandModel == null || DemandModel.String2 != Doc.DemandModel.SettingsString)
                {
                  // In the earlier mode, the new demand model is built straight from the settings
                  // string.
                  doings.Add(new DoingObj(Doc) { targetObject = Doc, doingAction = (Doc.DemandModel == null ? "Add" : "Change") + " Demand Model", referenceObject1 = Doc.DemandModel, referenceObject2 = new DemandModelObj(DemandModel.String2) });
                }
              }
              else if (string.IsNullOrEmpty(DemandModel.String1) && Doc.DemandModel != null)
              {
                doings.Add(new DoingObj(Doc) { targetObject = Doc, doingAction = "Delete Demand Model", referenceObject1 = Doc.DemandModel, referenceObject2 = null });
              }
            }

            // Does it have any Planograms that should be updated?
            if (doings.Any(dng => dng.doingAction == "Edit Document Minimum Cases" || dng.doingAction == "Edit Document Minimum Days Cover" || dng.doingAction == "Edit Document Desired Days Cover"))
            {
              // All three inventory texts are parsed again because any one may be unchanged. If
              // any fails to parse or is negative, planograms are left alone.
              if (double.TryParse(TextBox_CaseRule.Text, out double newCaseRule) && newCaseRule >= 0 &&
                  double.TryParse(TextBox_MinimumDaysCover.Text, out double newMinimumDaysCover) && newMinimumDaysCover >= 0 &&
                  double.TryParse(TextBox_DesiredDaysCover.Text, out double newDesiredDaysCover) && newDesiredDaysCover >= 0)
              {
                // Doc still holds the old values because no doing has been applied yet. This
                // selects planograms whose three settings all equal the document's current ones.
                List<PlanogramObj> plans = Doc.Planograms.Where(pln => pln.CaseRule == Doc.CaseRule && pln.MinimumDaysCover == Doc.MinimumDaysCover && pln.DesiredDaysCover == Doc.DesiredDaysCover).ToList();
                if (plans.Count > 0)
                {
                  // The dialog lists the matching planograms by name for the user to tick.
                  CheckListDialog dlg = new CheckListDialog(plans.Select(pln => pln.Name).ToList(), true);
                  dlg.TitleText = SpannerLanguage.Update + " " + SpannerLanguage.Planograms + "?";
                  dlg.MessageText = SpannerLanguage.Update + " " + SpannerLanguage.Planograms + " " + SpannerLanguage.with + " " + SpannerLanguage.New + " " + SpannerLanguage.Inventory_Model + " " + SpannerLanguage.Values + "?";
                  if (dlg.ShowDialog() == true)
                  {
                    if (dlg.CheckList.Any(chk => chk.Check == true))
                    {
                      // Keeps the planograms whose name matches a ticked entry.
                      plans = plans.Join(dlg.CheckList.Where(chk => chk.Check == true), pln => pln.Name, ch => ch.What, (pln, ch) => pln).ToList();
                      foreach (PlanogramObj pln in plans)
                      {
                        List<Tuple<string, object, object>> planogramUpdates = new List<Tuple<string, object, object>>();
                        // Each setting that differs from the new value adds a (property name, old,
                        // new) triple. A planogram with nothing different gets no doing.
                        if (pln.CaseRule != newCaseRule)
                        {
                          planogramUpdates.Add(new Tuple<string, object, object>("CaseRule", pln.CaseRule, newCaseRule));
                        }
                        if (pln.MinimumDaysCover != newMinimumDaysCover)
                        {
                          planogramUpdates.Add(new Tuple<string, object, object>("MinimumDaysCover", pln.MinimumDaysCover, newMinimumDaysCover));
                        }
                        if (pln.DesiredDaysCover != newDesiredDaysCover)
                        {
                          planogramUpdates.Add(new Tuple<string, object, object>("DesiredDaysCover", pln.DesiredDaysCover, newDesiredDaysCover));
                        }
                        if (planogramUpdates.Count > 0)
                        {
                          // doingReference holds the number of changed settings, and the triples
                          // travel in referenceObject1.
                          doings.Add(new DoingObj(Doc) 
                          { 
                            targetObject = pln, 
                            doingAction = "Change Planogram Details",
                            doingReference = planogramUpdates.Count.ToString(),
                            referenceObject1 = planogramUpdates
                          });
                        }
                      }

                    }
                  }
                }
              }
            }


            // Do One or More Dongs?
            if (doings.Count == 1)
            {
              // A single change is applied as it is. Several changes are wrapped in one Document
              // Edit doing that holds the list, so they are applied together.
              Doc.AddAndDo(doings[0]);
            }
            else if (doings.Count > 1)
            {
              DoingObj multiDoing = new DoingObj(Doc) { doingAction = "Document Edit", targetObject = Doc, referenceObject1 = doings };
              Doc.AddAndDo(multiDoing);
            }
            
            // After any change, calculated measures are reattached to Doc and recompiled,
            // labelling is reloaded, and the document is recalculated and relabelled. With no
            // changes the window just closes.
            if (doings.Count > 0)
            {
              foreach (var cm in Doc.CalculatedMeasures)
              {
                cm.Doc = Doc;
                cm.CompileRoutine();
              }
              Doc.App.LoadLabelling();
              Doc.Calculate();
              Doc.ReLabel();
            }
            // The window closes whether or not anything changed.
            Close();
          }
        }
      }
      catch (Exception ex)
      {
        MainWindow.SharedApp.ProcessError(ex);
      }
    }

    /// <summary>
    /// Original outlet names whose sales are to be cleared on save.
    /// </summary>
    List<string> clearSalesData;
    /// <summary>
    /// Original substitute names whose substitute data is to be cleared on save.
    /// </summary>
    List<string> clearSubstituteData;

    /// <summary>
    /// Finds which item row a control belongs to. It takes the control's logical parent, then that
    /// parent's visual parent, and expects an item ContentPresenter. A generator returns -1 for
    /// containers it does not own, so the four lists are tried in turn and the first non-negative
    /// index wins; -1 means no match.
    /// </summary>
    int ElementGridContentPresenterSenderIndex(object sender)
    {
      if (sender is FrameworkElement && ((FrameworkElement)sender).Parent is FrameworkElement)
      {
        // The logical parent is the row's panel, and its visual parent is the container that
        // ItemContainerGenerator can map to an index.
        DependencyObject parent = VisualTreeHelper.GetParent(((FrameworkElement)sender).Parent);
        if (parent is ContentPresenter)
        {
          int index = ItemsControl_Outlets.ItemContainerGenerator.IndexFromContainer((ContentPresenter)parent);
          if (index > -1)
          {
            return index;
          }
          index = ItemsControl_Classifications.ItemContainerGenerator.IndexFromContainer((ContentPresenter)parent);
          if (index > -1)
          {
            return index;
          }
          index = ItemsControl_Measures.ItemContainerGenerator.IndexFromContainer((ContentPresenter)parent);
          if (index > -1)
          {
            return index;
          }
          index = ItemsControl_CalculatedMeasures.ItemContainerGenerator.IndexFromContainer((ContentPresenter)parent);
          return index;
        }
        return -1;
      }
      return -1;
    }


    /// <summary>
    /// Colours the box while typing when another substitute row already has this name; the row's
    /// own entry is excluded by reference. Nothing is committed here.
    /// </summary>
    private void TextBox_Substitute_TextChanged(object sender, TextChangedEventArgs e)
    {
      try
      {
        if (sender is TextBox && ((FrameworkElement)sender).DataContext is StringStringStringObj)
        {
          TextBox? tb = sender as TextBox;
          StringStringStringObj? sss = ((FrameworkElement)sender).DataContext as StringStringStringObj;

          if (Substitutes.Any(sb => sb != sss && sb.String1 == tb.Text))
          {
            tb.Background = Brushes.DarkSalmon;
          }
          else
          {
            tb.Background = Brushes.White;
          }
        }
      }
      catch (Exception ex)
      {
        MainWindow.SharedApp.ProcessError(ex);
      }
    }


    /// <summary>
    /// Outlet names get the same duplicate colouring while typing.
    /// </summary>
    private void TextBox_Outlet_TextChanged(object sender, TextChangedEventArgs e)
    {
      try
      {
        if (sender is TextBox && ((FrameworkElement)sender).DataContext is StringStringStringObj)
        {
          TextBox? tb = sender as TextBox;
          StringStringStringObj? sss = ((FrameworkElement)sender).DataContext as StringStringStringObj;

          if (Outlets.Any(ou => ou != sss && ou.String1 == tb.Text))
          {
            tb.Background = Brushes.DarkSalmon;
          }
          else
          {
            tb.Background = Brushes.White;
          }
        }
      }
      catch (Exception ex)
      {
        MainWindow.SharedApp.ProcessError(ex);
      }
    }

    /// <summary>
    /// Classification names get the same duplicate colouring while typing.
    /// </summary>
    private void TextBox_Classification_TextChanged(object sender, TextChangedEventArgs e)
    {
      try
      {
        if (sender is TextBox && ((FrameworkElement)sender).DataContext is StringStringStringObj)
        {
          TextBox? tb = sender as TextBox;
          StringStringStringObj? sss = ((FrameworkElement)sender).DataContext as StringStringStringObj;

          if (Classifications.Any(cl => cl != sss && cl.String1 == tb.Text))
          {
            tb.Background = Brushes.DarkSalmon;
          }
          else
          {
            tb.Background = Brushes.White;
          }
        }
      }
      catch (Exception ex)
      {
        MainWindow.SharedApp.ProcessError(ex);
      }
    }


    /// <summary>
    /// Finds the row from the visual tree rather than the DataContext, then compares the text with
    /// every other measure's Code. Any match gives the warning colour.
    /// </summary>
    private void TextBox_MeasureCode_TextChanged(object sender, TextChangedEventArgs e)
    {
      try
      {
        if (sender is TextBox && ((FrameworkElement)sender).Parent is Grid)
        {
          TextBox tb = sender as TextBox;

          int index = ElementGridContentPresenterSenderIndex(sender);
          if (index > -1)
          {
            Brush colour = Brushes.White;
            for (int i = 0; i < Measures.Count; i++)
            {
              if (i != index && Measures[i].Code == tb.Text)
              {
                colour = Brushes.DarkSalmon;
              }
            }
            tb.Background = colour;
          }
        }
      }
      catch (Exception ex)
      {
        MainWindow.SharedApp.ProcessError(ex);
      }
    }


    private void TextBox_CalculatedMeasureCode_TextChanged(object sender, TextChangedEventArgs e)
    {
      try
      {
        if (sender is TextBox && ((FrameworkElement)sender).DataContext is CalculatedMeasureObj)
        {
          TextBox tb = sender as TextBox;
          CalculatedMeasureObj cm = ((FrameworkElement)sender).DataContext as CalculatedMeasureObj;
          // Calculated measures are located through their DataContext and IndexOf instead of the
          // visual tree.
          int index = CalculatedMeasures.IndexOf(cm);

          if (index > -1)
          {
            Brush colour = Brushes.White;
            for (int i = 0; i < CalculatedMeasures.Count; i++)
            {
              if (i != index && CalculatedMeasures[i].Code == tb.Text)
              {
                colour = Brushes.DarkSalmon;
              }
            }
            tb.Background = colour;
          }
        }
      }
      catch (Exception ex)
      {
        MainWindow.SharedApp.ProcessError(ex);
      }
    }


    private void TextBox_Substitute_LostFocus(object sender, RoutedEventArgs e)
    {
      try
      {
        if (sender is TextBox && ((FrameworkElement)sender).DataContext is StringStringStringObj)
        {
          TextBox? tb = sender as TextBox;
          StringStringStringObj? sss = ((FrameworkElement)sender).DataContext as StringStringStringObj;

          tb.Background = Brushes.White;
          // Empty or duplicate names are rejected. Raising PropertyChanged for String1 makes the
          // binding reload the stored name into the box. Otherwise the text goes into String1, and
          // String2 keeps the original for rename detection.
          if (tb.Text.Length == 0 || Substitutes.Any(sb => sb != sss && sb.String1 == tb.Text))
          {
            sss.CallPropertyChanged("String1");
          }
          else
          {
            sss.String1 = tb.Text;
          }
        }
      }
      catch (Exception ex)
      {
        MainWindow.SharedApp.ProcessError(ex);
      }
    }


    private void TextBox_Outlet_LostFocus(object sender, RoutedEventArgs e)
    {
      try
      {
        if (sender is TextBox && ((FrameworkElement)sender).DataContext is StringStringStringObj)
        {
          TextBox? tb = sender as TextBox;
          StringStringStringObj? sss = ((FrameworkElement)sender).DataContext as StringStringStringObj;

          tb.Background = Brushes.White;
          // Outlet names follow the same reject-or-commit rule as substitutes.
          if (tb.Text.Length == 0 || Outlets.Any(ou => ou != sss && ou.String1 == tb.Text))
          {
            sss.CallPropertyChanged("String1");
          }
          else
          {
            sss.String1 = tb.Text;
          }
        }
      }
      catch (Exception ex)
      {
        MainWindow.SharedApp.ProcessError(ex);
      }
    }

    private void TextBox_Classification_LostFocus(object sender, RoutedEventArgs e)
    {
      try
      {
        if (sender is TextBox && ((FrameworkElement)sender).DataContext is StringStringStringObj)
        {
          TextBox? tb = sender as TextBox;
          StringStringStringObj? sss = ((FrameworkElement)sender).DataContext as StringStringStringObj;

          tb.Background = Brushes.White;
          // Classification names follow the same rule, with formula updates added after a
          // successful rename.
          if (tb.Text.Length == 0 || Classifications.Any(cl => cl != sss && cl.String1 == tb.Text))
          {
            sss.CallPropertyChanged("String1");
          }
          else
          {
            // The old name is kept so that other rows' formulas mentioning this heading can be
            // rewritten.
            string oldValue = sss.String1;
            sss.String1 = tb.Text;
            if (oldValue != sss.String1)
            {
              // Every other row with a formula is rebuilt with the heading renamed. Only formulas
              // whose text changes, compared after trimming, are written back.
              foreach (ClassificationRowObj other in Classifications.OfType<ClassificationRowObj>().Where(r => r != sss && !string.IsNullOrWhiteSpace(r.Calculation)))
              {
                string newFormula = new CalculatedClassification(other.String1, other.Calculation)
                  .WithHeadingRenamed(oldValue, sss.String1).Formula;
                if (newFormula != other.Calculation.Trim())
                {
                  other.Calculation = newFormula;
                }
              }
            }
          }
          // Recolours in every case, since a rename or a revert can change which formulas refer to
          // unknown headings.
          ColourClassificationCalculations();
        }
      }
      catch (Exception ex)
      {
        MainWindow.SharedApp.ProcessError(ex);
      }
    }


    private void TextBox_ClassificationCalculation_LostFocus(object sender, RoutedEventArgs e)
    {
      try
      {
        // Checks every formula again after any formula edit, because one formula can make another
        // circular.
        ColourClassificationCalculations();
      }
      catch (Exception ex)
      {
        MainWindow.SharedApp.ProcessError(ex);
      }
    }


    private List<string> ClassificationCalculationStrings()
    {
      // Line breaks in a formula become spaces before its settings string is built, so the stored
      // form has no line breaks.
      return Classifications.OfType<ClassificationRowObj>()
        .Where(row => !string.IsNullOrWhiteSpace(row.Calculation))
        .Select(row => new CalculatedClassification(row.String1, row.Calculation.Replace("\r", " ").Replace("\n", " ")).SettingsString).ToList();
    }


    /// <summary>
    /// Last result of SpannerFunctions.MakeCalculationDependancies, set by CheckForMeasuresError.
    /// </summary>
    bool calculationsConsistent;


    /// <summary>
    /// Checks every formula row and sets its background and tooltip. A parse error is reported
    /// first, then membership in the circular list from CalculatedClassification.CalculationOrder,
    /// then headings that are neither a classification name here nor a product property. Rows
    /// without a formula get a white background and a null tip.
    /// </summary>
    private void ColourClassificationCalculations()
    {
      if (Classifications == null)
      {
        return;
      }
      List<ClassificationRowObj> rows = Classifications.OfType<ClassificationRowObj>().ToList();
      List<(ClassificationRowObj row, CalculatedClassification calc)> calculated = rows
        .Where(row => !string.IsNullOrWhiteSpace(row.Calculation))
        .Select(row => (row, new CalculatedClassification(row.String1, row.Calculation))).ToList();
      // Only the circular output is used here; the order the method returns is discarded.
      CalculatedClassification.CalculationOrder(calculated.Select(c => c.calc), out List<CalculatedClassification> circular);
      // Uses the edited names in String1 with ordinal comparison, so heading matches are
      // case-sensitive.
      HashSet<string> headings = new HashSet<string>(Classifications.Select(cl => cl.String1), StringComparer.Ordinal);
      foreach (ClassificationRowObj row in rows)
      {
        // For a row without a formula, FirstOrDefault returns a tuple whose calc is null, which
        // skips every check.
        var entry = calculated.FirstOrDefault(c => c.row == row);
        string error = string.Empty;
        if (entry.calc != null)
        {
          if (!entry.calc.IsValid)
          {
            error = entry.calc.Error;
          }
          else if (circular.Contains(entry.calc))
          {
            // The message names the headings this formula tests that are themselves calculated.
            error = "Circular: it tests " + string.Join(", ", entry.calc.Headings().Where(h => calculated.Any(c => c.calc.Name == h))) + ", which cannot be calculated before it";
          }
          else
          {
            // A heading is unknown when it is not a classification name here and
            // GroupRuleFunctions.ProductProperty returns null for it.
            List<string> unknown = entry.calc.Headings().Where(h => !headings.Contains(h) && GroupRuleFunctions.ProductProperty(h) == null).ToList();
            if (unknown.Count > 0)
            {
              error = "No classification or product property called " + string.Join(", ", unknown);
            }
          }
        }
        // The background is chosen by name, so the binding receives "White" or "Orange" as text.
        row.CalculationBackground = error.Length == 0 ? "White" : "Orange";
        row.CalculationTip = error.Length > 0 ? SpannerLanguage.Rule + " " + SpannerLanguage.Error + ": " + error : entry.calc?.Formula;
      }
    }


    private void TextBox_MeasureCode_LostFocus(object sender, RoutedEventArgs e)
    {
      try
      {
        if (sender is TextBox)
        {
          TextBox tb = sender as TextBox;

          int index = ElementGridContentPresenterSenderIndex(tb);
          // Acts only when the typed code differs from the measure's current code.
          if (index > -1 && Measures[index].Code != tb.Text)
          {
            bool ok = true;
            for (int i = 0; i < Measures.Count; i++)
            {
              if (i != index && Measures[i].Code == tb.Text)
              {
                ok = false;
              }
            }
            if (ok)
            {
              // The new code is committed only when no other measure already uses it. Otherwise
              // UpdateTarget reloads the bound Code into the box, discarding the typing.
              Measures[index].Code = tb.Text;
            }
            else
            {
              tb.GetBindingExpression(TextBox.TextProperty).UpdateTarget();
            }
          }
        }
      }
      catch (Exception ex)
      {
        MainWindow.SharedApp.ProcessError(ex);
      }
    }


    private void TextBox_CalculatedMeasureCode_LostFocus(object sender, RoutedEventArgs e)
    {
      try
      {
        if (sender is TextBox && ((FrameworkElement)sender).DataContext is CalculatedMeasureObj)
        {
          TextBox tb = sender as TextBox;
          CalculatedMeasureObj cm = ((FrameworkElement)sender).DataContext as CalculatedMeasureObj;
          int index = CalculatedMeasures.IndexOf(cm);

          // Calculated measure codes follow the same reject-or-commit rule within their own list.
          if (index > -1 && CalculatedMeasures[index].Code != tb.Text)
          {
            bool ok = true;
            for (int i = 0; i < CalculatedMeasures.Count; i++)
            {
              if (i != index && CalculatedMeasures[i].Code == tb.Text)
              {
                ok = false;
              }
            }
            if (ok)
            {
              CalculatedMeasures[index].Code = tb.Text;
            }
            else
            {
              tb.GetBindingExpression(TextBox.TextProperty).UpdateTarget();
            }
          }
        }
      }
      catch (Exception ex)
      {
        MainWindow.SharedApp.ProcessError(ex);
      }
    }


    private void Button_ChangeSSSList_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        if (sender is Button)
        {
          Button? button = sender as Button;
          StringStringStringObj? sss = ((FrameworkElement)button).DataContext as StringStringStringObj;
          if (sss != null && (button).Tag != null && button.Tag is string)
          {
            // The Tag holds two words: the list and the action, such as "Outlet Add" or
            // "Classification Up". Any other shape is ignored.
            string[] tags = ((string)button.Tag).Split(" ");
            if (tags.Length == 2)
            {
              ObservableCollection<StringStringStringObj> ssss = null;
              string namePrefix = null;
              // The first word picks the row list and the localized prefix used for new names. An
              // unknown word leaves both null, so nothing happens.
              switch (tags[0])
              {
              case "Outlet":
                ssss = Outlets;
                namePrefix = SpannerLanguage.Outlet;
                break;
              case "Classification":
                ssss = Classifications;
                namePrefix = SpannerLanguage.Classification;
                break;
              case "Substitute":
                ssss = Substitutes;
                namePrefix = SpannerLanguage.Substitute;
                break;
              }
              if (ssss != null && !string.IsNullOrEmpty(namePrefix))
              {
                // The row is found by reference in the chosen list.
                int index = ssss.IndexOf(sss);
                switch (tags[1])
                {
                case "Add":
                  if (index > -1)
                  {
                    // Picks the smallest number not yet used in a name of the form prefix, space,
                    // number. With "Outlet 1" and "Outlet 2" present, the new row is "Outlet 3".
                    int i = 1;
                    while (ssss.Any(fn => fn.String1 == namePrefix + " " + i.ToString()))
                    {
                      i++;
                    }
                    string nameString = namePrefix + " " + i.ToString();
                    // New rows take an index one below the current minimum (or below 0 if that is
                    // lower), so every unsaved row has a unique negative index. For example, with
                    // minimum 0 the new row gets -1, and the next one -2.
                    string numberString = (Math.Min(0, ssss.Min(fn => Convert.ToInt32(fn.String3))) - 1).ToString();
                    // The new row goes just below the clicked one. Classification rows must be
                    // ClassificationRowObj so they can hold a formula, which starts empty.
                    ssss.Insert(index + 1, tags[0] == "Classification" ? new ClassificationRowObj(nameString, nameString, numberString, null) : new StringStringStringObj(nameString, nameString, numberString));
                  }
                break;
                case "Up":
                  if (index > 0)
                  {
                    // Remove then reinsert moves the same object, so its original name and index
                    // travel with it.
                    ssss.Remove(sss);
                    ssss.Insert(index - 1, sss);
                  }
                break;
                case "Down":
                  if (index < ssss.Count - 1)
                  {
                    // A move down stops at the last row.
                    ssss.Remove(sss);
                    ssss.Insert(index + 1, sss);
                  }
                break;
                case "Delete":
                  if (index > -1)
                  {
                    // Rows are removed only from this window's list. GreenTick_Click turns
                    // original indices that no longer appear into delete doings.
                    ssss.Remove(sss);
                  }
                break;
                }
                // Classification changes can alter which headings exist, so formulas are
                // rechecked.
                if (tags[0] == "Classification")
                {
                  ColourClassificationCalculations();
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

    private void Button_ChangeList_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        if (sender is Button)
        {
          Button button = sender as Button;
          if (button.Tag != null && button.Tag is string)
          {
            // The Tag is split on spaces into a list name and an action. Measure rows are found
            // through the visual tree, and number format and movement rows through their
            // DataContext.
            string[] tags = ((string)button.Tag).Split(" ");
            if (tags.Length > 1)
            {
              if (tags[0] == "Measure")
              {
                // Returns -1 when the button is not inside a measure row, which blocks every
                // action below.
                int index = ElementGridContentPresenterSenderIndex(button);
                if (tags[1] == "Up" && index > 0)
                {
                  MeasureObj? msr = Measures[index];
                  // Remove then reinsert keeps the same MeasureObj with its original index for the
                  // save-time diff.
                  Measures.RemoveAt(index);
                  Measures.Insert(index - 1, msr);
                }
                else if (tags[1] == "Down" && index > -1 && index < Measures.Count - 1)
                {
                  MeasureObj? msr = Measures[index];
                  Measures.RemoveAt(index);
                  Measures.Insert(index + 1, msr);
                }
                else if (tags[1] == "Delete" && index > -1 && Measures.Count > 1)
                {
                  // A measure is deleted only while more than one remains, so at least one measure
                  // is kept.
                  Measures.RemoveAt(index);
                }
                else if (tags[1] == "Add" && index > -1)
                {
                  int i = 1;
                  // New codes are the upper-cased localized code word plus the first free number.
                  while (Measures.Any(msr => msr.Code == SpannerLanguage.Code.ToUpper() + i.ToString()))
                  {
                    i++;
                  }
                  // A negative index makes GreenTick_Click record this measure as an Add Measure
                  // carrying its settings string.
                  MeasureObj? msr = new MeasureObj()
                  {
                    Code = SpannerLanguage.Code.ToUpper() + i.ToString(),
                    index = Math.Min(0, Measures.Min(msr => msr.index)) - 1
                  };
                  Measures.Insert(index + 1, msr);
                }
              }
              else if (tags[0] == "CalculatedMeasure")
              {
                int index = ElementGridContentPresenterSenderIndex(button);
                if (tags[1] == "Up" && index > 0)
                {
                  // Calculated measures move the same way as measures.
                  CalculatedMeasureObj? cm = CalculatedMeasures[index];
                  CalculatedMeasures.RemoveAt(index);
                  CalculatedMeasures.Insert(index - 1, cm);
                }
                else if (tags[1] == "Down" && index > -1 && index < CalculatedMeasures.Count - 1)
                {
                  CalculatedMeasureObj cm = CalculatedMeasures[index];
                  CalculatedMeasures.RemoveAt(index);
                  CalculatedMeasures.Insert(index + 1, cm);
                }
                else if (tags[1] == "Delete" && index > -1 && Measures.Count > 1)
                {
                  CalculatedMeasures.RemoveAt(index);
                }
                else if (tags[1] == "Add" && index > -1)
                {
                  int i = 1;
                  while (CalculatedMeasures.Any(msr => msr.Code == SpannerLanguage.Code.ToUpper() + i.ToString()))
                  {
                    i++;
                  }
                  // A new calculated measure gets the next free code, a negative index, and
                  // "Product Double" as its type.
                  CalculatedMeasureObj? cm = new CalculatedMeasureObj()
                  {
                    Code = SpannerLanguage.Code.ToUpper() + i.ToString(),
                    index = Math.Min(0, CalculatedMeasures.Min(msr => msr.index)) - 1,
                    Type = "Product Double"
                  };
                  CalculatedMeasures.Insert(index + 1, cm);
                }
              }
              else if (tags[0] == "NumberFormat" && ((FrameworkElement)button).DataContext is NumberFormatObj)
              {
                NumberFormatObj? nf = ((FrameworkElement)button).DataContext as NumberFormatObj;
                // Finds the format list of the measure whose popup contains this button.
                ObservableCollection<NumberFormatObj> nfs = PopedUpNumberFormats(button);
                // nfs is null when the button is not in the expected layout, and the edit is then
                // skipped.
                if (nfs != null && nfs.Contains(nf))
                {
                  int index = nfs.IndexOf(nf);
                  if (tags[1] == "Up" && index > 0)
                  {
                    nfs.RemoveAt(index);
                    nfs.Insert(index - 1, nf);
                  }
                  else if (tags[1] == "Down" && index < nfs.Count - 1)
                  {
                    nfs.RemoveAt(index);
                    nfs.Insert(index + 1, nf);
                  }
                  else if (tags[1] == "Delete" && nfs.Count > 1)
                  {
                    // The last remaining format of a measure cannot be deleted.
                    nfs.RemoveAt(index);
                  }
                  else if (tags[1] == "Add")
                  {
                    // Formats added here get only a description; Button_AddNumberFormat_Click also
                    // sets the format and scale.
                    nfs.Insert(index + 1, new NumberFormatObj() { Description = SpannerLanguage.Format });
                  }
                }
              }
              else if (tags[0] == "Movement" && ((FrameworkElement)button).DataContext is ObservableCollection<string>)
              {
                ObservableCollection<string>? mt = ((FrameworkElement)button).DataContext as ObservableCollection<string>;
                // The row list is found by reference, so a movement row from elsewhere is ignored.
                if (Movements.Contains(mt))
                {
                  int index = Movements.IndexOf(mt);
                  if (tags[1] == "Up" && index > 0)
                  {
                    Movements.RemoveAt(index);
                    Movements.Insert(index - 1, mt);
                  }
                  else if (tags[1] == "Down" && index < Movements.Count - 1)
                  {
                    Movements.RemoveAt(index);
                    Movements.Insert(index + 1, mt);
                  }
                  else if (tags[1] == "Delete")
                  {
                    // Movement rows can be deleted down to none, unlike measures and formats.
                    Movements.RemoveAt(index);
                  }
                  else if (tags[1] == "Add")
                  {
                    // Inserts a default row below the clicked one with fixed starting values in
                    // the four fields.
                    Movements.Insert(index + 1, new ObservableCollection<string> { SpannerLanguage.Code, "Outlet", "1", "TY" });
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
    /// Walks up from a format button to the measure that owns the format list. The path is the
    /// button's StackPanel, optionally one more StackPanel, then two visual parents through a
    /// ContentPresenter to a StackPanel whose DataContext is a MeasureObj. Any other layout returns
    /// null.
    /// </summary>
    ObservableCollection<NumberFormatObj> PopedUpNumberFormats(Button button)
    {
      if (button.Parent is StackPanel)
      {
        StackPanel ? sp = button.Parent as StackPanel;
        if (sp.Parent is StackPanel)
        {
          // An extra StackPanel level is allowed for buttons nested one panel deeper.
          sp = sp.Parent as StackPanel;
        }

        DependencyObject? ip = VisualTreeHelper.GetParent(sp);
        if (ip != null && ip is ContentPresenter)
        {
          var cpIp = VisualTreeHelper.GetParent(ip as ContentPresenter);
          if (cpIp != null && cpIp is StackPanel)
          {
            sp = cpIp as StackPanel;
            if (sp.DataContext is MeasureObj)
            {
              return ((MeasureObj)sp.DataContext).NumberFormats;
            }
          }
        }
      }
      return null;
    }


    void CheckForMeasuresError()
    {
      try
      {
        // With no measures nothing is checked, and the error text keeps its previous visibility.
        if (Measures != null && Measures.Count > 0)
        {
          var measures = Measures.ToList();
          // A copy of the list is passed, and the boolean result alone decides whether the error
          // text shows.
          calculationsConsistent = SpannerFunctions.MakeCalculationDependancies(measures);
          if (calculationsConsistent)
          {
            TextBlock_Measure_Error.Visibility = Visibility.Collapsed;
          }
          else
          {
            TextBlock_Measure_Error.Visibility = Visibility.Visible;
          }
        }
      }
      catch (Exception ex)
      {
        MainWindow.SharedApp.ProcessError(ex);
      }
    }


    private void Window_ContentRendered(object sender, EventArgs e)
    {
      try
      {
        // Runs after the window first renders. Both combos start at the document's indices, so
        // GreenTick_Click records a doing only if the user changes them.
        ComboBox_DefaultOutlet.SelectedIndex = Doc.DefaultSelectedOutletIndex;
        ComboBox_DefaultChannel.SelectedIndex = Doc.DefaultSelectedChannelIndex;
      }
      catch (Exception ex)
      {
        MainWindow.SharedApp.ProcessError(ex);
      }
    }

    private void TextBox_Calculation_LostFocus(object sender, RoutedEventArgs e)
    {
      try
      {
        // Any measure formula edit rechecks the whole measure set.
        CheckForMeasuresError();
      }
      catch (Exception ex)
      {
        MainWindow.SharedApp.ProcessError(ex);
      }
    }

    private void Button_OpenMeasureNumberFormats_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        if (sender is Button)
        {
          Button button = sender as Button;
          if (button.Parent is Grid)
          {
            Grid parent = (Grid)button.Parent;
            // Opens the first Popup among the button's sibling grid children; a grid without one
            // does nothing.
            int popupCount = parent.Children.OfType<Popup>().Count();
            if (popupCount > 0)
            {
              parent.Children.OfType<Popup>().First().IsOpen = true;
            }
          }
        }
      }
      catch (Exception ex)
      {
        MainWindow.SharedApp.ProcessError(ex);
      }
    }

    private void TextBox_Movement_TextChanged(object sender, TextChangedEventArgs e)
    {
      try
      {
        if (sender is TextBox)
        {
          TextBox tb = sender as TextBox;
          // A movement code is valid only if it matches a measure code, ignoring case; any other
          // text is coloured.
          if (Measures.Any(msr => string.Equals(tb.Text, msr.Code, StringComparison.OrdinalIgnoreCase)))
          {
            tb.Background = Brushes.White;
          }
          else
          {
            tb.Background = Brushes.DarkSalmon;
          }
        }
      }
      catch (Exception ex)
      {
        MainWindow.SharedApp.ProcessError(ex);
      }
    }

    private void TextBox_Movement_LostFocus(object sender, RoutedEventArgs e)
    {
      try
      {
        if (sender is TextBox)
        {
          TextBox tb = sender as TextBox;
          if (((FrameworkElement)sender).DataContext is ObservableCollection<string>)
          {
            ObservableCollection<string> mt = ((FrameworkElement)sender).DataContext as ObservableCollection<string>;
            if (Measures.Any(msr => string.Equals(tb.Text, msr.Code, StringComparison.OrdinalIgnoreCase)))
            {
              // A valid code is stored upper-cased in the row's first field. UpdateTarget then
              // refreshes the box from its binding either way, which also removes text that
              // matched no measure.
              mt[0] = tb.Text.ToUpper();
            }
            ((FrameworkElement)sender).GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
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
        if (e.Key == Key.Escape)
        {
          // Escape closes like the red cross, discarding all edits.
          Close();
        }
      }
      catch (Exception ex)
      {
        MainWindow.SharedApp.ProcessError(ex);
      }
    }

    private void Button_AddNumberFormat_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        Button button = sender as Button;
        if (button != null)
        {
          MeasureObj? measure = ((FrameworkElement)sender).DataContext as MeasureObj;
          if (measure != null)
          {
            // The button's DataContext decides the owner, a measure or a calculated measure. The
            // new entry uses the standard .NET "N0" format, which shows no decimals, and a scale
            // of 1.
            measure.NumberFormats.Add(new NumberFormatObj() 
            { 
              Description = SpannerLanguage.Number + " " + SpannerLanguage.Format + " " + SpannerLanguage.Name,
              Format = "N0",
              Scale = 1
            });
          }
          else
          {
            CalculatedMeasureObj? cm = ((FrameworkElement)sender).DataContext as CalculatedMeasureObj;
            if (cm != null)
            {
              cm.NumberFormats.Add(new NumberFormatObj()
              {
                Description = SpannerLanguage.Number + " " + SpannerLanguage.Format + " " + SpannerLanguage.Name,
                Format = "N0",
                Scale = 1
              });
            }
          }
        }
      }
      catch (Exception ex)
      {
        MainWindow.SharedApp.ProcessError(ex);
      }
    }

    private void Button_AddCalculatedMeasure_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        CalculatedMeasureObj calc = new CalculatedMeasureObj();
        calc.Code = SpannerLanguage.Code;
        calc.Description = SpannerLanguage.Description;
        calc.Type = "Product Double";
        // Appends at the end with the localized code and description words. Calculated measures
        // are saved by comparing positions and settings strings.
        CalculatedMeasures.Add(calc);
      }
      catch (Exception ex)
      {
        MainWindow.SharedApp.ProcessError(ex);
      }
    }

    /// <summary>
    /// Collapses an outlet's clear-sales button when there is nothing to clear. That is the case
    /// when there are no products, the name is not a document outlet, the outlet is already marked,
    /// or no product has a non-zero or non-finite value in its block. Products whose Sales array is
    /// too short for the block are skipped.
    /// </summary>
    private void HideJellyButtonIfNoSalesData(JellyButton jelly, string outlet)
    {
      if (Doc.Products.Count == 0)
      {
        jelly.Visibility = Visibility.Collapsed;
      }
      else
      {
        // Whether there are any number >0 or numbers are not finite.
        int index = Doc.Outlets.IndexOf(outlet);
        // Outlets added in this window are not in Doc.Outlets, so their button is hidden.
        if (index < 0)
        {
          jelly.Visibility = Visibility.Collapsed;
        }
        else if (clearSalesData != null && clearSalesData.Contains(outlet))
        {
          jelly.Visibility = Visibility.Collapsed;
        }
        else
        {
          int count = Doc.Measures.Count * 4;
          // For example, 2 measures give 8 entries per outlet, so outlet index 1 checks entries 8
          // to 15.
          List<int> indices = Enumerable.Range(index * count, count).ToList();
          if (!Doc.Products.Any(pr => indices[indices.Count - 1] < pr.Sales.Length && indices.Any(i => !double.IsFinite(pr.Sales[i]) || pr.Sales[i] != 0)))
          {
            jelly.Visibility = Visibility.Collapsed;
          }
        }
      }
    }

    private void JellyButton_Loaded(object sender, RoutedEventArgs e)
    {
      try
      {
        // " this is necessary because the Jelly is set in an ItemsControl, and the Clear Sales Data buttons needs to be turned off
        // at Load because the ItemsControl doesn't exist until after the Window has run, so it has no data context at Window Load. "
        JellyButton jelly = sender as JellyButton;
        if (jelly != null)
        {
          StringStringStringObj? sss = ((FrameworkElement)sender).DataContext as StringStringStringObj;
          if (sss != null)
          {
            // Runs the check at ApplicationIdle priority, after higher-priority dispatcher work
            // such as layout and binding has been processed.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
              // The outlet is looked up by its original name, since Doc.Outlets still holds
              // original names.
              HideJellyButtonIfNoSalesData(jelly, sss.String2);
            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
          }
        }
      }
      catch (Exception ex)
      {
        MainWindow.SharedApp.ProcessError(ex);
      }
    }

    private void JellyButton_ClearSalesData_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        JellyButton jelly = sender as JellyButton;
        if (jelly != null)
        {
          StringStringStringObj? sss = ((FrameworkElement)sender).DataContext as StringStringStringObj;
          // Marks the outlet by its original name; nothing is cleared until the green tick, and a
          // second click is ignored.
          if (sss != null && !clearSalesData.Contains(sss.String2))
          {
            clearSalesData.Add(sss.String2);
            // Hiding the button records the mark visually; HideJellyButtonIfNoSalesData also keeps
            // it hidden.
            jelly.Visibility = Visibility.Collapsed;
          }
        }
      }
      catch (Exception ex)
      {
        MainWindow.SharedApp.ProcessError(ex);
      }
    }

    private void JellyButton_ClearSubstituteData_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        JellyButton jelly = sender as JellyButton;
        if (jelly != null)
        {
          StringStringStringObj? sss = ((FrameworkElement)sender).DataContext as StringStringStringObj;
          // Substitutes are marked by original name the same way, for GreenTick_Click to clear.
          if (sss != null && !clearSubstituteData.Contains(sss.String2))
          {
            clearSubstituteData.Add(sss.String2);
            jelly.Visibility = Visibility.Collapsed;
          }
        }
      }
      catch (Exception ex)
      {
        MainWindow.SharedApp.ProcessError(ex);
      }
    }


    private void JellyButton_AddSubstitueDescription_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        int i = 1;
        // Finds the first free number for a name built from the localized substitute and
        // description words.
        while (Substitutes.Any(fn => fn.String1 == (SpannerLanguage.Substitute + " " + SpannerLanguage.Description + " " + i.ToString())))
        {
          i++;
        }
        // The temporary index is one less than the smaller of the lowest existing index and 0.
        // Append(0) makes an empty list give -1; indices 0, 1 and 2 also give -1, and the next add
        // gives -2.
        Substitutes.Add(new StringStringStringObj(
          SpannerLanguage.Substitute + " " + SpannerLanguage.Description + " " + i.ToString(),
          SpannerLanguage.Substitute + " " + SpannerLanguage.Description + " " + i.ToString(),
          (Substitutes.Select(fn => Convert.ToInt32(fn.String3)).Append(0).Min() - 1).ToString() ));
      }
      catch (Exception ex)
      {
        MainWindow.SharedApp.ProcessError(ex);
      }
    }
    /// <summary>
    /// User can choose from existing demand models, and check one of the radio buttons. When a combobox setting is chosen the demand model text
    /// that it generates is stored in the DemandModel.String2 variable, then the plot is gererated when the greenTick is clicked in
    /// DemandModelEditorX.GreenTick_Click
    /// </summary>
    private void Button_EditDemandModel_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        // I want to Edit what is in DemandModel.String2. If it is a new DemandModel then generate it with the config,
        // then dismiss the config window and do the Plot and PlotAB in a DemandModelEditorX window.
        if (!CoverageDemandModel.EarlierScreens)
        {
          // In coverage mode the current settings string is parsed, or a new model comes from the
          // document when parsing gives null. The editor's result replaces both strings.
          EditCoverageModelRow(CoverageDemandModel.FromSettingsString(demandModel.String2) ?? Doc.NewCoverageModel());
          return;
        }
        // The settings string is parsed before the choice, and this object goes to the full
        // editor.
        DemandModelObj dm = new DemandModelObj(demandModel.String2);
        int indexToEdit = -1;
        if (Doc.Substitutes.Count > 0)
        {
          // With substitutes, the first choice edits without them and choice k + 1 edits with
          // substitute k.
          List<string> choices = new List<string> { $"{SpannerLanguage.Edit} {SpannerLanguage.Without} {SpannerLanguage.Substitutes}" };
          choices.AddRange(Doc.Substitutes.Select(sb => $"{SpannerLanguage.Edit} {SpannerLanguage.with} {sb}").ToList());
          ComboChoice cdbc = new ComboChoice(SpannerLanguage.Edit + " " + SpannerLanguage.Environment, choices);
          if (cdbc.ShowDialog() == true)
          {
            // Subtracting one turns the choice into -1 for no substitutes, or into a substitute
            // index.
            indexToEdit = cdbc.ComboBox_Choice.SelectedIndex - 1;
          }
          else
          {
            // Cancelling sets -2, which matches neither branch below, so nothing opens.
            indexToEdit = -2;
          }
        }
        if (indexToEdit == -1)
        {
          // Without a substitute choice, the indices editor opens on the stored settings string,
          // owned by this window.
          var dmie = new DemandModelIndicesEditorX(DemandModel.String2) { Owner = this };
          dmie.ShowDialog();
          if (dmie.DialogResult == true)
          {
            demandModel.String1 = dmie.DemandModel.Name;
            demandModel.String2 = dmie.DemandModel.SettingsString;
          }
        }
        else if (indexToEdit >= 0)
        {
          // The full editor gets the parsed model, the document and the chosen substitute index.
          DemandModelEditorX dmez = new DemandModelEditorX(dm, Doc, indexToEdit);
          dmez.InitialPlotAB(false);
          dmez.calledBy = "Document Editor";
          dmez.Owner = Application.Current.MainWindow;
          // This window is hidden while the editor is open and shown again after it closes. The
          // editor's owner is the main window.
          Hide();
          if (dmez.ShowDialog() == true)
          {
            demandModel.String1 = dmez.DemandModel.Name;
            demandModel.String2 = dmez.DemandModel.SettingsString;
          }
          Show();
        }
      }
      catch (Exception ex)
      {
        MainWindow.SharedApp.ProcessError(ex);
        // In case of an Exception at a point at when the EditorX window is hidden, and stopping it getting hidden.
        Show();
      }
    }

    /// <summary>
    /// User can choose from existing space models, and check one of the radio buttons. When a combobox setting is chosen the space model text
    /// that it generates is stored in the SpaceModel.String2 variable
    /// </summary>
    private void Button_EditSpaceModel_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        // With no space model chosen, the click goes to the new-model flow instead.
        if (string.IsNullOrEmpty(SpaceModel.String1))
        {
          JellyButton_NewSpaceModel_Click(null, null);
        }
        else
        {
          SpaceModelObj sm;
          try
          {
            // A settings string that fails to parse gives a fresh model with a localized default
            // name instead of an error.
            sm = new SpaceModelObj(SpaceModel.String2);
          }
          catch
          {
            sm = new SpaceModelObj() { Name = SpannerLanguage.New + " " + SpannerLanguage.Space + " " + SpannerLanguage.Model };
          }
          // Called on the model before the editor opens.
          sm.GettAllGroupsValuesIndices();
          SpaceModelEditorX dcx = new SpaceModelEditorX(sm ) { Owner = this };
          dcx.ShowDialog();
          if (dcx.DialogResult == true)
          {
            SpaceModel.String1 = dcx.SpaceModel.Name;
            // Only an OK result replaces the stored name and settings string.
            SpaceModel.String2 = dcx.SpaceModel.SettingsString();
          }
        }
      }
      catch (Exception ex)
      {
        MainWindow.SharedApp.ProcessError(ex);
      }
    }

    /// <summary>
    /// User can remove a space mode by checking its radio button then clicking on the X at the end of the row
    /// </summary>
    private void Button_DeleteSpaceModel_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        // Clearing both strings means no model. GreenTick_Click then records a removal if the
        // document has one.
        spaceModel.String1 = string.Empty;
        spaceModel.String2 = string.Empty;
      }
      catch (Exception ex)
      {
        MainWindow.SharedApp.ProcessError(ex);
      }
    }

    /// <summary>
    /// User can remove a demand model by checking its radio button then clicking on the X at the end of the row
    /// </summary>
    private void Button_DeleteDemandModel_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        // Clearing the demand holder leads to a Delete Demand Model or Delete Coverage Demand
        // Model doing on save when the document has that model.
        DemandModel.String1 = string.Empty;
        DemandModel.String2 = string.Empty;
      }
      catch (Exception ex)
      {
        MainWindow.SharedApp.ProcessError(ex);
      }
    }

    /// <summary>
    /// User can a new demand model by clicking on the + at the second row of controls
    /// </summary>
    private void JellyButton_NewDemandModel_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        // Only coverage models can be created here; with EarlierScreens set, the click does
        // nothing.
        if (!CoverageDemandModel.EarlierScreens)
        {
          EditCoverageModelRow(Doc.NewCoverageModel());
        }
      }
      catch (Exception ex)
      {
        MainWindow.SharedApp.ProcessError(ex);
      }
    }

    private void EditCoverageModelRow(CoverageDemandModel model)
    {
      // Opens the coverage editor as a dialog owned by this window, with -1 as its index argument.
      // Only an OK result copies the model's name and settings string into demandModel.
      CoverageModelEditor editor = new CoverageModelEditor(model, Doc, -1) { Owner = this };
      if (editor.ShowDialog() == true)
      {
        demandModel.String1 = editor.Model.Name;
        demandModel.String2 = editor.Model.SettingsString;
      }
    }

    /// <summary>
    /// User can a new space model by clicking on the + at the second row of controls
    /// </summary>
    private void JellyButton_NewSpaceModel_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        // A new space model starts with a localized default name and is kept only on OK.
        SpaceModelEditorX dcx = new SpaceModelEditorX(new SpaceModelObj() { Name = SpannerLanguage.New + " " + SpannerLanguage.Space + " " + SpannerLanguage.Model }) { Owner = this };
        dcx.ShowDialog();
        if (dcx.DialogResult == true)
        {
          SpaceModel.String1 = dcx.SpaceModel.Name;
          SpaceModel.String2 = dcx.SpaceModel.SettingsString();
        }
      }
      catch (Exception ex)
      {
        MainWindow.SharedApp.ProcessError(ex);
      }
    }

    private void MenuItem_SpaceModel_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        // Uses OriginalSource so that the clicked menu item supplies the values, even when the
        // handler sits on a parent element.
        if (e.OriginalSource is MenuItem)
        {
          MenuItem menuItem = e.OriginalSource as MenuItem;
          if (((FrameworkElement)menuItem).DataContext is StringStringObj)
          {
            StringStringObj SpaceModelData = ((FrameworkElement)menuItem).DataContext as StringStringObj;
            // Copies both strings into the existing holder; GreenTick_Click later compares them
            // with the document's model.
            spaceModel.String1 = SpaceModelData.String1;
            spaceModel.String2 = SpaceModelData.String2;
          }
        }
      }
      catch (Exception ex)
      {
        MainWindow.SharedApp.ProcessError(ex);
      }
    }

    private void MenuItem_DemandModel_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        if (e.OriginalSource is MenuItem)
        {
          MenuItem menuItem = e.OriginalSource as MenuItem;
          if (((FrameworkElement)menuItem).DataContext is StringStringObj)
          {
            StringStringObj DemandModelData = ((FrameworkElement)menuItem).DataContext as StringStringObj;
            // Copies the chosen settings entry into demandModel, as MenuItem_SpaceModel_Click does
            // for space models.
            demandModel.String1 = DemandModelData.String1;
            demandModel.String2 = DemandModelData.String2;
          }
        }
      }
      catch (Exception ex)
      {
        MainWindow.SharedApp.ProcessError(ex);
      }
    }
  }
}
