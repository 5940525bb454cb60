/*
 * Loads the application's stored settings into the bindable collections and controls of a WPF
 * settings window, and writes edited values back. Most lists are kept as string collections whose
 * fields are joined by "|"; within a field, "=", a backslash or a "Name:" prefix may also separate
 * parts. Load methods split these strings into rows of ObservableCollection<string> or objects,
 * and the Save and ...Strings methods join them back. Many loaders come in pairs: a parameterless
 * one reads the setting and passes it to an overload that creates, clears or appends to the target
 * collection. Several save methods also refresh the shared AppObj, and most methods send
 * exceptions to MainWindow.SharedApp.ProcessError instead of rethrowing, so a failed step keeps
 * whatever was already loaded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using TextBox = System.Windows.Controls.TextBox;

namespace Spanner2
{
    /// <summary>
    /// Interaction logic for SettingsEditor.xaml
    /// </summary>

    public partial class SettingsEditor : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Raised through NotifyPropertyChanged so bindings see properties that are assigned or
        /// replaced in code.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// With no argument, CallerMemberName fills in the calling member's name; the loaders pass
        /// names explicitly because they notify about other properties.
        /// </summary>
        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The shared application object, which the loaders read (image methods, inventory
        /// defaults, language substitution) and the save methods refresh.
        /// </summary>
        public AppObj SpannerApp { get; set; }

        /// <summary>
        /// SpannerApp is assigned before InitializeComponent and LoadCurrentSettings, so any loader
        /// that calls into the app finds it set, and DataContext is set last, after the collections
        /// have been filled.
        /// </summary>
        public SettingsEditor(AppObj spannerApp)
        {
            SpannerApp = spannerApp;
            InitializeComponent();
            LoadCurrentSettings();
            DataContext = this;
        }

        /// <summary>
        /// Keeps CalculatedMeasuresGroups in step with the Group values of CalculatedMeasures:
        /// first it appends each missing group name, then it removes each name that no measure
        /// uses. Both queries are materialised with ToList before ForEach, so the collection is
        /// never changed while it is being enumerated.
        /// </summary>
        public void MakeCalculatedMeasuresGroups()
        {
            // Example: measures in groups A and B against a list of {B, C}. The first group join
            // finds no match for A and appends it, giving {B, C, A}. The second finds no measure
            // in C and removes it, leaving {B, A}. Existing entries keep their order and new ones
            // go at the end.
            try
            {

                {

                    // update the options for measurement groups if new

                    List<string> allGroups = (from cm in CalculatedMeasures group cm by cm.Group into fn select fn.Key).ToList();

                    (from c in allGroups

                     join cmg in CalculatedMeasuresGroups on c equals cmg into d

                     let mss = new { d = c, isMissing = d.Count() == 0 }

                     where mss.isMissing

                     select mss.d).ToList().ForEach(mss => CalculatedMeasuresGroups.Add(mss));

                    // remove any group that is not used by any calculated measure

                    (from c in CalculatedMeasuresGroups

                     join allc in allGroups on c equals allc into d

                     let unw = new { cmg = c, isUnwanted = d.Count() == 0 }

                     where unw.isUnwanted

                     select unw.cmg).ToList().ForEach(unw => CalculatedMeasuresGroups.Remove(unw));
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        public void SaveSync()
        {
            // The whole Sync collection is rebuilt, so entries removed in the editor disappear
            // from settings.
            Properties.Settings.Default.Sync.Clear();
            foreach (var s in SyncSettings)
            {
                // Each sync row is stored as three "|"-separated fields in String1, String2,
                // String3 order, and the reader expects that order back.
                Properties.Settings.Default.Sync.Add(s.String1 + "|" + s.String2 + "|" + s.String3);
            }
            // Tells the app to re-evaluate HasSynchronisations now that the stored list has
            // changed.
            SpannerApp.CallPropertyChanged("HasSynchronisations");
        }

        public void SaveSharePointSync()
        {
            Properties.Settings.Default.SharePointSync.Clear();
            // The AutoSync flag is always written first as "AutoSync:Y" or "AutoSync:N". The three
            // id entries below follow it only when they are non-empty, so a blank id leaves no
            // line at all.
            Properties.Settings.Default.SharePointSync.Add("AutoSync:" + (sharePointSiteAutoSync ? "Y" : "N"));
            if (!String.IsNullOrEmpty(sharePointSiteId))
            {
                Properties.Settings.Default.SharePointSync.Add("SiteId:" + sharePointSiteId);
            }
            if (!String.IsNullOrEmpty(sharePointClientId))
            {
                Properties.Settings.Default.SharePointSync.Add("ClientId:" + sharePointClientId);
            }
            if (!String.IsNullOrEmpty(sharePointTenantId))
            {
                Properties.Settings.Default.SharePointSync.Add("TenantId:" + sharePointTenantId);
            }
            // After the prefixed entries, each site path and OneDrive path pair is stored as
            // "site|onedrive" with no prefix, which is how these rows differ from the "Name:" rows
            // above.
            foreach (var s in SitePathsOneDrivePaths)
            {
                Properties.Settings.Default.SharePointSync.Add(s.String1 + "|" + s.String2);
            }
            SpannerApp.CallPropertyChanged("HasSharePointSync");
        }

        public void SaveVisualExportsToSettingsAndApp() //VisualExports
        {
            try
            {
                // Settings are cleared before the app reloads, so LoadVisualExports sees only the
                // list just written.
                Properties.Settings.Default.VisualExports.Clear(); // visual export settings stored as "name(|key,value)*"

                // SettingsString gives each export's own serialised form, and the order of the
                // collection is kept.
                foreach (var ve in VisualExports.Select(ve => ve.SettingsString()))
                {
                    Properties.Settings.Default.VisualExports.Add(ve);
                }

                // Update the visuals for export based on these visual export settings

                SpannerApp.LoadVisualExports();
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Writes favourites and table definitions to settings and then rebuilds SpannerApp.Tables
        /// from those settings. It tries to keep the main window's table group when the rebuild
        /// loses the selected parent table.
        /// </summary>
        public void SaveTablesToSettingsAndApp() //SaveTables
        {
            // The favourites query is a group join of TableDefinitions against FavouriteTables on
            // ID. It keeps each defined table ID that appears at least once in the favourites, in
            // definition order. Favourite IDs with no matching definition are dropped, and a
            // favourite listed twice still yields one entry per definition.
            try
            {

                // First save whether the tables are marked as favourites

                string[] favouriteTables =

                         (from td in TableDefinitions

                          join ft in FavouriteTables on td.ID equals ft into joinFavouriteTables

                          let fn = new { td = td.ID, fav = joinFavouriteTables.Count() > 0 }

                          where fn.fav

                          select fn.td).ToArray<string>();

                // Settings and the app's favouriteTables list get the same array, so both hold the
                // same IDs in the same order.
                Properties.Settings.Default.FavouriteTables.Clear();

                Properties.Settings.Default.FavouriteTables.AddRange(favouriteTables);

                SpannerApp.favouriteTables = favouriteTables.ToList();

                // then save the Tables

                List<string> tableDefinitions = TableDefinitions.Select(td => td.SettingsString()).ToList();

                Properties.Settings.Default.Tables.Clear();

                tableDefinitions.ForEach(td => Properties.Settings.Default.Tables.Add(td));

                // The selected parent table is captured before the app's table list is cleared and
                // reloaded, because the reload can leave SelectedParentTable null.
                TableDefinitionObj curPT = SpannerApp.SelectedParentTable;

                // Tables are cleared first so LoadSettingsTables builds the list from the settings
                // just written, not on top of the old entries.
                SpannerApp.Tables.Clear();

                SpannerApp.LoadSettingsTables();

                // This runs only when a parent table was selected before and none is selected
                // after the reload. If at least one table's Filters does not contain
                // "ParentTable", the main window's TableGroup combo box is set back to the
                // previous table's TableType.
                if (curPT != null && SpannerApp.SelectedParentTable == null)
                {
                    if (SpannerApp.Tables.Any(tbl => !tbl.Filters.Contains("ParentTable")))
                    {
                        SpannerApp.Main.ComboBox_TableGroup.SelectedItem = curPT.TableType;
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        public void SaveCalculatedMeasuresToSettings() //CalculatedMeasures
        {
            try
            {
                // Clear then add, so the stored list matches CalculatedMeasures exactly, including
                // removals.
                Properties.Settings.Default.CalculatedMeasures.Clear();

                CalculatedMeasuresStrings().ForEach(cm => Properties.Settings.Default.CalculatedMeasures.Add(cm));
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Each measure's SettingsString, in collection order, is the form
        /// SaveCalculatedMeasuresToSettings stores.
        /// </summary>
        public List<string> CalculatedMeasuresStrings()
        {
            return (from cm in CalculatedMeasures select cm.SettingsString()).ToList();
        }

        /// <summary>
        /// Reads the Movement setting, splits each entry on "|", and hands the arrays to the
        /// List&lt;String[]&gt; overload.
        /// </summary>
        public void LoadDefaultMovement() //DefaultMovement
        {
            try
            {
                LoadDefaultMovement(
                    (from s in Properties.Settings.Default.Movement.OfType<string>()
                     select s.Split("|")).ToList());
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// The inner LoadInventoryModel catches its own errors, so SubstitutionShare is still read
        /// when the model string fails to parse.
        /// </summary>
        public void LoadInventoryModel() // InventoryModel
        {
            try
            {
                LoadInventoryModel(Properties.Settings.Default.InventoryModel);
                SubstitutionShare = Properties.Settings.Default.SubstitutionShare;
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// DefaultInventoryValues turns the stored string into numbers, used by position: [0]
        /// CaseRule, [1] MinimumDaysCover, [2] DesiredDaysCover. If it returns fewer than three,
        /// the first missing index throws and is reported, and the values already assigned stay
        /// set.
        /// </summary>
        public void LoadInventoryModel(string inventoryModelString)
        {
            try
            {
                List<double> inventoryparameters = SpannerApp.DefaultInventoryValues(inventoryModelString);

                CaseRule = inventoryparameters[0];
                MinimumDaysCover = inventoryparameters[1];
                DesiredDaysCover = inventoryparameters[2];
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Same as the settings reader but takes raw "|"-joined strings, for example "a|b|c"
        /// becomes the array [a, b, c].
        /// </summary>
        public void LoadDefaultMovement(List<String> defaultMovements)
        {
            try
            {
                LoadDefaultMovement(

                    (from dm in defaultMovements select dm.Split("|")).ToList());
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// An existing DefaultMovements collection is cleared and reused rather than replaced, so
        /// views bound to that instance keep working. Each array becomes one row of strings, in the
        /// same order.
        /// </summary>
        public void LoadDefaultMovement(List<String[]> defaultMovements)
        {
            try
            {
                if (DefaultMovements == null)
                {
                    DefaultMovements = new ObservableCollection<ObservableCollection<string>>();
                }
                else
                {
                    DefaultMovements.Clear();
                }

                foreach (String[] defMove in defaultMovements)
                {
                    ObservableCollection<String> parts = new ObservableCollection<String>();
                    Array.ForEach(defMove, dm => parts.Add(dm));
                    DefaultMovements.Add(parts);
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        } // load movements

        public void SaveDefaultInventoryModelToSettings() //InventoryModel
        {
            try
            {
                // Written in the order LoadInventoryModel reads by index, with invariant culture
                // so the decimal separator is always ".". For example, 0.5, 2 and 7 give "0.5|2|7"
                // whatever the user's locale.
                Properties.Settings.Default.InventoryModel = CaseRule.ToString(CultureInfo.InvariantCulture) + "|" + MinimumDaysCover.ToString(CultureInfo.InvariantCulture) + "|" + DesiredDaysCover.ToString(CultureInfo.InvariantCulture);

                Properties.Settings.Default.SubstitutionShare = SubstitutionShare;
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        public void SaveDefaultMovementsToSettings()
        {
            try
            {
                // The stored Movement list is replaced wholesale by the rows currently in
                // DefaultMovements.
                Properties.Settings.Default.Movement.Clear();

                DefaultMovementStrings().ForEach(fn => Properties.Settings.Default.Movement.Add(fn));
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        } // save movements

        /// <summary>
        /// Inverse of the loaders: each row is joined with "|", so [a, b, c] becomes "a|b|c", and
        /// load then save round-trips a row unchanged. An empty row gives an empty string.
        /// </summary>
        public List<string> DefaultMovementStrings()
        {
            List<string> pickMoveIDs = new List<string>();

            foreach (ObservableCollection<string> pickMove in DefaultMovements)
            {
                pickMoveIDs.Add(String.Join("|", pickMove));
            }

            return pickMoveIDs;
        } // movement list

        public void LoadMeasurementOptions()
        {
            try
            {
                LoadMeasurementOptions(Properties.Settings.Default.Measurement);

                LoadCountFittings(Properties.Settings.Default.FittingsNumbering);
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Selects every ComboBoxItem whose string Tag equals the stored value. OfType skips items
        /// that are not ComboBoxItems, and no match leaves the current selection as it is.
        /// </summary>
        public void LoadCountFittings(String fittingsCount)
        {
            try
            {
                foreach (var cbi in ComboBox_CountFittings.Items.OfType<ComboBoxItem>())
                {
                    if (cbi.Tag is string && (string)cbi.Tag == fittingsCount)
                    {
                        cbi.IsSelected = true;
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Scans every item and sets SelectedIndex on each match, so with duplicate tags the last
        /// match wins. With no match the selection is unchanged.
        /// </summary>
        public void LoadMeasurementOptions(String measurement)
        {
            try
            {
                for (int i = 0; i < ComboBox_MeasurementOptions.Items.Count; i++)
                {
                    if (ComboBox_MeasurementOptions.Items[i] is ComboBoxItem)
                    {
                        ComboBoxItem mu = ComboBox_MeasurementOptions.Items[i] as ComboBoxItem;
                        if (mu.Tag is string && (string)mu.Tag == measurement)
                        {
                            ComboBox_MeasurementOptions.SelectedIndex = i;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        } // load measurement options


        public void LoadClassifications()
        {
            try
            {
                // Names are loaded first so that LoadCalculatedClassifications has rows to attach
                // formulas to. Its overwrite flag is true, so formulas kept from earlier rows are
                // then replaced by the stored ones.
                LoadClassifications(Properties.Settings.Default.Classifications.OfType<string>().ToList());

                if (Properties.Settings.Default.CalculatedClassifications != null)
                {
                    LoadCalculatedClassifications(Properties.Settings.Default.CalculatedClassifications.OfType<string>().ToList(), true);
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        } // load Classifications

        /// <summary>
        /// Builds a five-column classification row. Column 0 is the name and column 2 the formula,
        /// which the methods here read and write. Columns 1 and 3 start as "White", and column 4
        /// starts empty. A null calculation becomes an empty string.
        /// </summary>
        private static ObservableCollection<string> ClassificationRow(string name, string calculation = "")
        {
            return new()
            {
                name,
                "White",
                calculation ?? String.Empty,   // the calculation
                "White",
                String.Empty
            };
        }

        /// <summary>
        /// Rebuilds DefaultClassifications from a list of names and restores any formula held by an
        /// earlier row with the same name. TryAdd keeps the first formula for a duplicated name.
        /// Example: an existing row "Fast" with formula "X&gt;3", reloaded with ["Fast", "Slow"],
        /// gives Fast with "X&gt;3" and Slow with an empty formula.
        /// </summary>
        public void LoadClassifications(List<string> classifications)
        {
            try
            {
                // preserve any calculations already defined, so re-loading the same classifications doesn't lose them

                Dictionary<string, string> existingCalcs = new Dictionary<string, string>();

                if (DefaultClassifications == null)
                {
                    DefaultClassifications = new ObservableCollection<ObservableCollection<string>>();
                }
                else
                {
                    foreach (ObservableCollection<string> row in DefaultClassifications)
                    {
                        // Rows shorter than three columns or with a blank formula have nothing to
                        // keep.
                        if (row.Count > 2 && !String.IsNullOrWhiteSpace(row[2]))
                        {
                            existingCalcs.TryAdd(row[0], row[2]);
                        }
                    }
                    DefaultClassifications.Clear();
                }

                foreach (string classification in classifications)
                {
                    DefaultClassifications.Add(ClassificationRow(classification, existingCalcs.TryGetValue(classification, out string calc) ? calc : String.Empty));
                }

                // Colouring runs after every row is rebuilt, so it sees the final list.
                ColourClassifications();
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        } // load plain and calculated Classifications

        public void LoadCalculatedClassifications(List<string> calculatedClassifications, bool overwrite)
        {
            try
            {
                // Does nothing until LoadClassifications has created the collection, because
                // formulas only attach to existing rows.
                if (DefaultClassifications == null) return;

                // With overwrite, every formula is blanked first, so rows not named in the new
                // list end up with no formula instead of an old one.
                if (overwrite)
                {
                    foreach (ObservableCollection<string> dc in DefaultClassifications)
                    {
                        dc[2] = String.Empty;
                    }
                }

                foreach (string ccstr in calculatedClassifications)
                {
                    // Strings that FromSettingsString cannot turn into an object come back null
                    // and are skipped.
                    CalculatedClassification calculated = CalculatedClassification.FromSettingsString(ccstr);

                    if (calculated != null)
                    {
                        // Matching is an exact, case-sensitive comparison against column 0, and
                        // only the first matching row is updated. Formulas for names with no row
                        // are dropped.
                        var matched = DefaultClassifications.FirstOrDefault(fn => fn[0] == calculated.Name);

                        if (matched != null)
                        {
                            matched[2] = calculated.Formula; // update the formula in the list
                        }
                    }
                }

                ColourClassifications();
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        } // load classifications

        /// <summary>
        /// Only rows with a non-blank formula are saved. CR and LF are each replaced by a space so
        /// every formula fits on one settings line, for example "a\r\nb" becomes "a  b".
        /// </summary>
        public List<string> CalculatedClassificationStrings()
        {
            return (from row in DefaultClassifications
                    where row.Count > 2 && !String.IsNullOrWhiteSpace(row[2])
                    select new CalculatedClassification(row[0],
                        row[2].Replace("\r", " ").Replace("\n", " ")).SettingsString).ToList();
        }

        /// <summary>
        /// Parses "folder|key|orientation" strings into rows of 1, 3 or 5 columns: [folder], then
        /// key plus its translation, then orientation plus its translation. Fields past the third
        /// are ignored, and without overwrite the rows are appended to the existing ones.
        /// </summary>
        public void LoadImageMethods(List<string> methods, bool overwrite)
        {
            try
            {
                if (ImageMethods == null)
                {
                    ImageMethods = new ObservableCollection<ObservableCollection<string>>();
                }
                else if (overwrite)
                {
                    ImageMethods.Clear();
                }

                foreach (string m in methods)
                {
                    ObservableCollection<String> folderkey = new();
                    string[] parts = m.Split("|");

                    // An empty string still splits into one empty part, so every row has at least
                    // a folder column.
                    folderkey.Add(parts[0]);

                    if (parts.Length > 1)
                    {
                        folderkey.Add(parts[1]);
                        folderkey.Add(TranslatedImageSearchKey(parts[1]));
                    }

                    if (parts.Length > 2)
                    {
                        folderkey.Add(parts[2]);
                        folderkey.Add(TranslatedImageSearchOrientation(parts[2]));
                    }

                    ImageMethods.Add(folderkey);
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        } // image methods

        /// <summary>
        /// Replaces the shapes list with the stored Shapes entries.
        /// </summary>
        public void LoadSettingsShapes()
        {
            LoadSettingsShapes(Properties.Settings.Default.Shapes.OfType<string>(), true);
        }

        /// <summary>
        /// Unlike most loaders this method has no try/catch, so a parse error in ShapeObj reaches
        /// the caller.
        /// </summary>
        public void LoadSettingsShapes(IEnumerable<string> settingsShapes, bool overWrite)
        {// "ID|4CSHM|NS|NJ|NE|NW|...||"

            if (SettingsShapes == null)
            {
                SettingsShapes = new ObservableCollection<ShapeObj>();
            }
            else if (overWrite)
            {
                SettingsShapes.Clear();
            }

            foreach (string ss in settingsShapes)
            {
                // The first "|" field is the shape ID and is removed, so ShapeObj receives only
                // the remaining parameters.
                List<string> shapeParameters = ss.Split("|").ToList();

                String shapeID = shapeParameters[0];

                shapeParameters.RemoveAt(0);

                // IDs are compared case-insensitively, and the first shape with a given ID wins.
                // Without overwrite that includes shapes already in the list.
                if (!SettingsShapes.Any(ss => ss.ID.ToLower() == shapeID.ToLower()))
                {
                    SettingsShapes.Add(new ShapeObj(shapeParameters, shapeID) { Source = "Settings" });
                }
            }
        }

        public void LoadShapesSearch() // load list
        {
            try
            {
                LoadShapesSearch(Properties.Settings.Default.ShapesPaths.OfType<string>().ToList(), true);
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Each stored path becomes a StringStringObj with an empty second string. Without
        /// overwrite the paths are appended.
        /// </summary>
        public void LoadShapesSearch(List<string> shapesSearches, bool overwrite) // load list
        {
            try
            {
                if (ShapesSearch == null)
                {
                    ShapesSearch = new ObservableCollection<StringStringObj>();
                }
                else if (overwrite)
                {
                    ShapesSearch.Clear();
                }

                foreach (String ss in shapesSearches)
                {
                    ShapesSearch.Add(new StringStringObj(ss, String.Empty));
                }

                // Raised explicitly because ShapesSearch may have just been replaced by a new
                // collection, and bindings need to move to that instance.
                NotifyPropertyChanged("ShapesSearch");
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Unlike the list overload, this one always clears the rows and builds them from
        /// SpannerApp.ImageSearchMethods, so every row has all five columns in the same layout.
        /// </summary>
        public void LoadImageMethods() //load
        {
            try
            {
                if (ImageMethods == null)
                {
                    ImageMethods = new ObservableCollection<ObservableCollection<string>>();
                }
                else
                {
                    ImageMethods.Clear();
                }

                foreach (ImageSearchMethodObj ism in SpannerApp.ImageSearchMethods)
                {
                    ObservableCollection<String> folderkey = new();

                    folderkey.Add(ism.Folder);
                    folderkey.Add(ism.FileKey);
                    folderkey.Add(TranslatedImageSearchKey(ism.FileKey));
                    folderkey.Add(ism.Orientation);
                    folderkey.Add(TranslatedImageSearchOrientation(ism.Orientation));

                    ImageMethods.Add(folderkey);
                }

                // Any positive AutoImageLoad value checks the box, and zero or less unchecks it.
                if (Properties.Settings.Default.AutoImageLoad > 0)
                {
                    CheckBox_AutoImageLoad.IsChecked = true;
                }
                else
                {
                    CheckBox_AutoImageLoad.IsChecked = false;
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        public void LoadPositionLabels()
        {
            try
            {
                LoadPositionLabels(Properties.Settings.Default.LabelCodes.OfType<String>().ToList(), true);
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Each label code is split on a backslash. A code with more than two parts is flagged "Y"
        /// and others "N", followed by the first two parts. For example "A\B" gives [N, A, B] and
        /// "A\B\C" gives [Y, A, B], with the third part not stored.
        /// </summary>
        public void LoadPositionLabels(List<String> labelCodes, bool overwrite)
        {
            try
            {
                if (PositionLabels == null)
                {
                    PositionLabels = new ObservableCollection<ObservableCollection<String>>();
                }
                else if (overwrite)
                {
                    PositionLabels.Clear();
                }

                foreach (String pc in labelCodes)
                {
                    ObservableCollection<String> parts = new ObservableCollection<String>();

                    string[] codeParts = pc.Split('\\');

                    // The flag is decided from the part count before the parts are added, so
                    // column 0 is always the flag.
                    if (codeParts.Length > 2)
                    {
                        parts.Add("Y"); // require position
                    }
                    else
                    {
                        parts.Add("N");
                    }

                    parts.Add(codeParts[0]);
                    // A code with no backslash has only one part, so this index throws. The error
                    // is reported, and the rows added before it stay in the list.
                    parts.Add(codeParts[1]);

                    PositionLabels.Add(parts);
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Copies scalar settings into properties and text boxes one by one. If any step throws,
        /// the ones after it keep their previous values.
        /// </summary>
        public void LoadMiscellaneous()
        {
            try
            {
                UndoLimit = Properties.Settings.Default.Undos;
                HighlightImagePixels = Properties.Settings.Default.HighlightImagesPixels;
                LargeImagePixels = Properties.Settings.Default.LargeImagePixels;

                AutoUpdateSettings = Properties.Settings.Default.AutoUpdateSettings;

                AutoSaveMins = Properties.Settings.Default.AutoSaveMins;

                montorAdjustment = Properties.Settings.Default.MonitorAdjustment;

                TextBox_HelpLink.Text = Properties.Settings.Default.Help;

                TextBox_SupportEmail.Text = Properties.Settings.Default.Support;
                TextBox_BarcodeScannerLatency.Text = Properties.Settings.Default.BarcodeScanner.ToString();
                // Stored as a number, and only the value 1 checks the box.
                CheckBox_PromptProductLibraryExport.IsChecked = Properties.Settings.Default.PromptProductLibraryExport == 1;

                TextBox_HardwareAdjustment.Text = Properties.Settings.Default.HardwareAdjustment;

                FacadePPM = Properties.Settings.Default.FacadePixelsPerMetre;

                // Only the exact string "Software" selects software rendering, and any other
                // value, including empty, selects hardware.
                if (Properties.Settings.Default.DefaultVisualRender == "Software")
                {
                    // set software render option
                    RadioButton_DefaultSofware.IsChecked = true;
                }
                else
                {
                    RadioButton_DefaultHardware.IsChecked = true;
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        public void LoadPresetBays()
        {
            try
            {
                LoadPresetBays(Properties.Settings.Default.Bays.OfType<string>().ToList(), true);
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }

        }

        /// <summary>
        /// Parses "Name|key=value|..." strings into bay presets. The first field is the name, and a
        /// field with no "=" is skipped. For "Tall|Height=200|Colour=Red" the result is Name "Tall"
        /// with elements Height = "200" and Colour = "Red". Without overwrite the presets are
        /// appended.
        /// </summary>
        public void LoadPresetBays(List<String> presets, bool overwrite)
        {
            try
            {
                if (PresetBays == null)
                {
                    PresetBays = new ObservableCollection<PresetObj>();
                }
                else if (overwrite)
                {
                    PresetBays.Clear();
                }



                foreach (String p in presets)
                {
                    PresetObj pr = new PresetObj() { PresetType = typeof(BayObj), Presets = new ObservableCollection<PresetObj.PresetElement>() };

                    string[] presetElements = p.Split("|");

                    for (int i = 0; i < presetElements.Length; i++)
                    {
                        string presetelement = presetElements[i];
                        if (i == 0)
                        {
                            pr.Name = presetelement;

                        }
                        else
                        {
                            String[] elementParts = presetelement.Split("=");

                            // A field such as "Height" with no "=" yields no element, while
                            // "Height=" yields one with an empty value.
                            if (elementParts.Length > 1)
                            {

                                string key = elementParts[0];

                                var prElement = new PresetObj.PresetElement(pr) { PropertyField = key, };

                                if (elementParts.Length == 2)
                                {
                                    prElement.Val = elementParts[1];
                                }
                                else if (elementParts.Length > 2)
                                {
                                    // Values may contain "=", because every part after the key is
                                    // joined back with "=". For example "Label=a=b" gives key
                                    // "Label" and value "a=b".
                                    prElement.Val = String.Join("=", Enumerable.Range(1, elementParts.Length - 1).Select(fn => elementParts[fn]).ToArray());
                                }
                                pr.Presets.Add(prElement);
                            }
                        }
                    }
                    PresetBays.Add(pr);
                }

                // Raised explicitly because PresetBays may have been replaced by a new collection
                // above.
                NotifyPropertyChanged("PresetBays");
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        } // presets are key value pairs (string and boolean)

        /// <summary>
        /// Builds the property choices for bay presets as [key, display label] pairs from two
        /// parallel arrays, and always creates a new collection. Math.Min keeps the loop within
        /// both arrays if their lengths ever differ.
        /// </summary>
        public void LoadPresetBayDrop() // preset bay drop for settings
        {
            try
            {
                string[] baytypemodkeys = { "Height", "Width", "Depth", "BaseHeight", "Thickness", "NotchSeparation", "NotchOffset", "Colour", "BorderColour", "BaseColour", "BaseBorderColour", "BorderThickness" };
                string[] baytypemods = { "Height", "Width", "Depth", "Base Height", "Back Thickness", "Notch Separation", "Notch Offset", "Colour", "Border Colour", "Base Colour", "Base Border Colour", "Border Thickness" };

                PresetBayDrop = new ObservableCollection<ObservableCollection<string>>();

                for (int i = 0; i < Math.Min(baytypemodkeys.Length, baytypemods.Length); i++)
                {
                    // Each word of the label is passed through LanguageSubstitution on its own and
                    // the results are rejoined with spaces, so "Base Height" becomes the
                    // substitution of "Base", a space, and the substitution of "Height".
                    PresetBayDrop.Add(new ObservableCollection<string>() { baytypemodkeys[i], string.Join(" ", baytypemods[i].Split(" ").Select(fn => SpannerApp.LanguageSubstitution(fn))) });
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }

        }

        public void LoadPresetShelves()
        {
            try
            {
                LoadPresetShelves(Properties.Settings.Default.Shelves.OfType<string>().ToList(), true);
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Same parsing as LoadPresetBays, but each preset is typed as FittingObj and added to
        /// PresetShelves. A field without "=" is skipped, and extra "=" signs stay in the value.
        /// </summary>
        public void LoadPresetShelves(List<String> presets, bool overwrite)
        {
            try
            {
                if (PresetShelves == null)
                {
                    PresetShelves = new ObservableCollection<PresetObj>();
                }
                else if (overwrite)
                {
                    PresetShelves.Clear();
                }


                foreach (String p in presets)
                {
                    // The PresetType given here is what distinguishes a shelf preset from a bay
                    // preset.
                    PresetObj pr = new PresetObj() { PresetType = typeof(FittingObj), Presets = new ObservableCollection<PresetObj.PresetElement>() };

                    string[] presetElements = p.Split("|");

                    for (int i = 0; i < presetElements.Length; i++)
                    {
                        string presetelement = presetElements[i];
                        if (i == 0)
                        {
                            pr.Name = presetelement;

                        }
                        else
                        {
                            String[] elementParts = presetelement.Split("=");

                            if (elementParts.Length > 1)
                            {

                                string key = elementParts[0];

                                var prElement = new PresetObj.PresetElement(pr) { PropertyField = key, };

                                if (elementParts.Length == 2)
                                {
                                    prElement.Val = elementParts[1];
                                }
                                else if (elementParts.Length > 2)
                                {
                                    // As with bays, every part after the key is joined back with
                                    // "=" so values keep their own "=" signs.
                                    prElement.Val = String.Join("=", Enumerable.Range(1, elementParts.Length - 1).Select(fn => elementParts[fn]).ToArray());
                                }
                                pr.Presets.Add(prElement);
                            }
                        }
                    }
                    PresetShelves.Add(pr);
                }

                // Raised because PresetShelves may have been replaced by a new collection
                // instance.
                NotifyPropertyChanged("PresetShelves");
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }

        } // presets are key value pairs (string and boolean)

    }
}
