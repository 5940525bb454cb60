/*
 * Builds the text of a settings export as a list of lines, after the user picks which of 42
 * setting groups to include in a checklist dialog. Each ticked group is appended in checklist
 * order. Groups that hold a collection write a "Label:count" header followed by one line per item.
 * Single values are written as a label line followed by a value line, or as one "Label:value"
 * line. The list opens with a fixed header line, an optional version pair and a random export ID,
 * and closes with an "END" line. If the dialog is cancelled or nothing is ticked, an empty list is
 * returned instead.
 */
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.InkML;
using DocumentFormat.OpenXml.Presentation;
using DocumentFormat.OpenXml.Wordprocessing;
using LiveChartsCore.SkiaSharpView.Drawing;
using Spanner2.Properties;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Security.Policy;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using static Spanner2.MainWindow;
using PresentationPath = System.Windows.Shapes.Path;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfColors = System.Windows.Media.Colors;

namespace Spanner2 {
    public partial class SettingsEditor : Window, INotifyPropertyChanged {
        /// <summary>
        /// Returns the export lines, or an empty list when nothing is to be exported. The order of
        /// the names passed to the dialog matters. Each CheckList index tested below is read as the
        /// group at that position, so inserting, removing or reordering a name here means every
        /// later index check must shift with it.
        /// </summary>
        private List<string> SettingsLines()
        {
            CheckListDialog csel = new CheckListDialog(new List<string>() { SpannerLanguage.Measurement, SpannerLanguage.Image + " " + SpannerLanguage.Search + " " + SpannerLanguage.Methods, SpannerLanguage.Shapes + " " + SpannerLanguage.Search, SpannerLanguage.Preset + " " + SpannerLanguage.Shapes, SpannerLanguage.Labels,
                SpannerLanguage.Default + " " + SpannerLanguage.Classifications, SpannerLanguage.Miscellaneous, SpannerLanguage.Preset + " " + SpannerLanguage.Bays, SpannerLanguage.Preset + " " + SpannerLanguage.Shelves, SpannerLanguage.Preset + " " + SpannerLanguage.Back + " " + SpannerLanguage.Bars,
                SpannerLanguage.Preset + " " + SpannerLanguage.Pegboards,SpannerLanguage.Preset + " " + SpannerLanguage.Freezer + " " + SpannerLanguage.Chests,SpannerLanguage.Preset + " " + SpannerLanguage.Curved + " " + SpannerLanguage.Shelves,SpannerLanguage.Preset + " " + SpannerLanguage.Display + " " + SpannerLanguage.Tables,
                SpannerLanguage.Preset + " " + SpannerLanguage.Pallets,SpannerLanguage.Preset + " " + SpannerLanguage.Points_of_Sale,SpannerLanguage.Default + " " + SpannerLanguage.Measures,SpannerLanguage.Calculated + " " + SpannerLanguage.Fields,SpannerLanguage.Default + " " + SpannerLanguage.Movement,SpannerLanguage.Tables,SpannerLanguage.Export + " " + SpannerLanguage.Templates,
                SpannerLanguage.Synchronisation, SpannerLanguage.SharePoint + " - " + SpannerLanguage.OneDrive + " " + SpannerLanguage.Synchronisation,SpannerLanguage.Custom + " " + SpannerLanguage.Classification + " " + SpannerLanguage.Highlight, SpannerLanguage.Product + " " + SpannerLanguage.Library + " " + SpannerLanguage.Interfaces,
                SpannerLanguage.Sales + " " + SpannerLanguage.Data + " " + SpannerLanguage.Interfaces, SpannerLanguage.Product + " " + SpannerLanguage.Navigator + " " + SpannerLanguage.Sales + " " + SpannerLanguage.Data,SpannerLanguage.Product + " " + SpannerLanguage.Classification + " " + SpannerLanguage.Matrices, SpannerLanguage.Assortment + " " + SpannerLanguage.View + " " + SpannerLanguage.Data + " " + SpannerLanguage.Items,
                SpannerLanguage.Automation,"PSA " + SpannerLanguage.Files,SpannerLanguage.Preset + " " + SpannerLanguage.Images,SpannerLanguage.Saved + " Excel " + SpannerLanguage.Classifications + " " + SpannerLanguage.Import,
                SpannerLanguage.Folder + " " + SpannerLanguage.Path + " " + SpannerLanguage.Substitutions,SpannerLanguage.Custom + " " + SpannerLanguage.Colour + " " + SpannerLanguage.Scale,SpannerLanguage.Space + " " + SpannerLanguage.Models,SpannerLanguage.Demand + " " + SpannerLanguage.Models,
                SpannerLanguage.Planogram + " " + SpannerLanguage.Comparison + " " + SpannerLanguage.Display,SpannerLanguage.Planogram + " " + SpannerLanguage.Automation + " " + SpannerLanguage.Files,SpannerLanguage.Graph + " " + SpannerLanguage.Settings,"AI " + SpannerLanguage.Settings,
                SpannerLanguage.Preset + " " + SpannerLanguage.Planograms },true);
            // The title and prompt are assembled from localized words, so their wording follows
            // the current SpannerLanguage strings.
            csel.TitleText = SpannerLanguage.Settings + " " + SpannerLanguage.to + " " + SpannerLanguage.Save;
            csel.MessageText = SpannerLanguage.Select + " " + SpannerLanguage.Settings + " " + SpannerLanguage.to + " " + SpannerLanguage.Save;
            // ShowDialog blocks until the dialog closes, so DialogResult and the ticks are final
            // when read below.
            csel.ShowDialog();
            if (csel.DialogResult == true)
            {
                // If the dialog is confirmed with no box ticked, this test fails and control drops
                // to the empty-list return at the end, the same as a cancel.
                if (csel.CheckList.Any(chk => chk.Check))
                {
                    // The fixed first line marks the content as a settings file, ahead of every
                    // optional block.
                    List<string> settingsLines = new List<string>() { "Spanner2 Settings File" };
                    // Backslash separator used only by the position-label lines below.
                    string bkslsh = "\\";

                    // The version pair is written only when the entry assembly, its name and its
                    // version are all non-null. If any step yields null, both lines are omitted
                    // and the export ID follows the header directly.
                    var asm = Assembly.GetEntryAssembly();
                    if (asm != null)
                    {
                        AssemblyName? asmName = asm.GetName();
                        if (asmName != null)
                        {
                            System.Version? ver = asmName.Version;
                            if (ver != null)
                            {
                                settingsLines.Add("Version");
                                settingsLines.Add(ver.ToString());
                            }
                        }
                    }

                    // Each export gets a fresh six-character value from
                    // SpannerFunctions.RandomUpperString, so two exports of identical settings
                    // still differ on this line.
                    settingsLines.Add("ExportID=" + SpannerFunctions.RandomUpperString(6));

                    if (csel.CheckList[0].Check)
                    {
                        settingsLines.Add("Measurement");
                        // Stores the selected item's Tag rather than its displayed text. A
                        // ComboBox with no selection would make the cast chain fail here.
                        settingsLines.Add((string)((ComboBoxItem)ComboBox_MeasurementOptions.SelectedItem).Tag);
                        settingsLines.Add("Fittings Numbering");
                        settingsLines.Add((string)((ComboBoxItem)ComboBox_CountFittings.SelectedItem).Tag);
                    }

                    if (csel.CheckList[1].Check)
                    {
                        settingsLines.Add("Image Search Methods:" + ImageMethods.Count);
                        // Each image method is an indexable record, and only its elements 0, 1 and
                        // 3 are written, pipe-joined. For example, ["A","B","C","D"] becomes
                        // "A|B|D".
                        settingsLines.AddRange(ImageMethods.Select(fn => fn[0] + "|" + fn[1] + "|" + fn[3]));
                        settingsLines.Add("Auto Image Load");
                        // Anything other than an explicit tick, including an indeterminate state,
                        // is written as "No".
                        if (CheckBox_AutoImageLoad.IsChecked == true)
                        {
                            settingsLines.Add("Yes");
                        }
                        else
                        {
                            settingsLines.Add("No");
                        }
                    }

                    if (csel.CheckList[2].Check)
                    {
                        settingsLines.Add("Shapes Search Paths:" + ShapesSearch.Count);
                        settingsLines.AddRange(ShapesSearch.Select(ss => ss.String1));
                    }

                    if (csel.CheckList[3].Check)
                    {
                        settingsLines.Add("Preset Shapes:" + SettingsShapes.Count);
                        settingsLines.AddRange(SettingsShapes.Select(ss => ss.ShapeString()));
                    }

                    if (csel.CheckList[4].Check)
                    {
                        settingsLines.Add("Position Labels:" + PositionLabels.Count);
                        // The label entry ["Y","Name","Field"] gives "Name\Field\" with a trailing
                        // backslash, while any other first element gives "Name\Field". The
                        // trailing separator is the only place that flag survives.
                        settingsLines.AddRange(PositionLabels.Select(fn => fn[1] + bkslsh + fn[2] + (fn[0] == "Y" ? bkslsh : string.Empty)));
                        // WPF reports -1 here when no item is selected, so the value may be
                        // negative.
                        settingsLines.Add("Position Display Index:" + ComboBox_PositionLabelDisplayIndex.SelectedIndex);
                    }

                    if (csel.CheckList[5].Check)
                    {
                        settingsLines.Add("Default Classifications:" + DefaultClassifications.Count);
                        settingsLines.AddRange(DefaultClassifications.Select(fn => fn[0]));
                        // The calculated strings are fetched once so the count written in the
                        // header and the lines that follow come from the same list.
                        List<String> calcStrs = CalculatedClassificationStrings();
                        settingsLines.Add("Calculated Classifications:" + calcStrs.Count);
                        // The prefix marks each calculated line so it cannot be confused with the
                        // plain default-classification names written just before.
                        settingsLines.AddRange(calcStrs.Select(s => CalculatedClassificationLinePrefix + s));
                    }

                    if (csel.CheckList[6].Check)
                    {
                        // The miscellaneous group mixes "Label:value" lines with label/value line
                        // pairs. Because several pairs below are skipped when empty, the entries
                        // in this group do not sit at fixed offsets.
                        settingsLines.Add("Undo Limit:" + undoLimit);
                        settingsLines.Add("Highlight Image Pixels:" + highlightImagePixels);
                        settingsLines.Add("Large Image Pixels:" + largeImagePixels);
                        settingsLines.Add("Time1Time2");
                        settingsLines.Add(Time1Time2());
                        settingsLines.Add("PreviousLatest");
                        settingsLines.Add(PreviousLatest());
                        // The licence key file pair is written only when the box has text, so an
                        // empty box leaves no trace in the file.
                        if (!string.IsNullOrEmpty(TextBox_LicenceKeyFile.Text))
                        {
                            settingsLines.Add("LicenceKeyFile");
                            settingsLines.Add(TextBox_LicenceKeyFile.Text);
                        }
                        // The licencing value comes from the application's stored settings, not
                        // from a control on this window.
                        settingsLines.Add($"Licencing:{Spanner2.Properties.Settings.Default.licencing}");
                        if (!string.IsNullOrEmpty(AutoUpdateSettings))
                        {
                            settingsLines.Add("Auto Update Settings");
                            settingsLines.Add(AutoUpdateSettings);
                        }
                        settingsLines.Add("Autosave Mins:" + autoSaveMins);

                        if (!string.IsNullOrEmpty(TextBox_HelpLink.Text))
                        {
                            settingsLines.Add("Help Link");
                            settingsLines.Add(TextBox_HelpLink.Text);
                        }

                        if (!string.IsNullOrEmpty(TextBox_SupportEmail.Text))
                        {
                            settingsLines.Add("Support Email");
                            settingsLines.Add(TextBox_SupportEmail.Text);
                        }

                        settingsLines.Add("Barcode Scanner Latency");
                        // The latency is copied from the text box as typed, with no parsing or
                        // culture conversion.
                        settingsLines.Add(TextBox_BarcodeScannerLatency.Text);

                        settingsLines.Add("Facade Pixels Per Metre:" + facadePPM);

                        settingsLines.Add("Animation Hardware Image Adjustment");
                        settingsLines.Add(TextBox_HardwareAdjustment.Text);

                        settingsLines.Add("Default Visual Render");
                        // Only the software radio button is tested, so any state where it is not
                        // checked is exported as "Hardware".
                        settingsLines.Add(RadioButton_DefaultSofware.IsChecked == true ? "Software" : "Hardware");

                        // The tick state is encoded as "1" or "0" on the same line as its label.
                        settingsLines.Add("Prompt Product Library Export:" + (CheckBox_PromptProductLibraryExport.IsChecked == true ? "1" : "0"));

                        // The tests read the guid and aspSite fields, but the values written come
                        // from the Guid and ASPSite members.
                        if (!string.IsNullOrEmpty(guid))
                        {
                            settingsLines.Add("GUID");
                            settingsLines.Add(Guid);
                        }

                        if (!string.IsNullOrEmpty(aspSite))
                        {
                            settingsLines.Add("ASP Site");
                            settingsLines.Add(ASPSite);
                        }
                    }

                    if (csel.CheckList[7].Check)
                    {
                        // PresetString is computed for every bay twice, once for the count and
                        // once for the lines. Items whose string is null or empty are dropped from
                        // both. For example, 5 bays with one empty string give "Preset Bays:4" and
                        // four lines.
                        settingsLines.Add("Preset Bays:" + PresetBays.Select(fn => fn.PresetString()).Where(fn => !string.IsNullOrEmpty(fn)).Count());
                        settingsLines.AddRange(PresetBays.Select(fn => fn.PresetString()).Where(fn => !string.IsNullOrEmpty(fn)));
                    }

                    if (csel.CheckList[8].Check)
                    {
                        // Same pattern as the bays: the header counts only non-empty preset
                        // strings, so it equals the number of lines that follow.
                        settingsLines.Add("Preset Shelves:" + PresetShelves.Select(fn => fn.PresetString()).Where(fn => !string.IsNullOrEmpty(fn)).Count());
                        settingsLines.AddRange(PresetShelves.Select(fn => fn.PresetString()).Where(fn => !string.IsNullOrEmpty(fn)));
                    }

                    if (csel.CheckList[9].Check)
                    {
                        // Back bars use the same filtered count-then-lines layout as the other
                        // preset fittings.
                        settingsLines.Add("Preset Bars:" + PresetBars.Select(fn => fn.PresetString()).Where(fn => !string.IsNullOrEmpty(fn)).Count());
                        settingsLines.AddRange(PresetBars.Select(fn => fn.PresetString()).Where(fn => !string.IsNullOrEmpty(fn)));
                    }

                    if (csel.CheckList[10].Check)
                    {
                        // The header label is singular ("Preset Pegboard"), and that exact text is
                        // what ends up in the file.
                        settingsLines.Add("Preset Pegboard:" + PresetPegboards.Select(fn => fn.PresetString()).Where(fn => !string.IsNullOrEmpty(fn)).Count());
                        settingsLines.AddRange(PresetPegboards.Select(fn => fn.PresetString()).Where(fn => !string.IsNullOrEmpty(fn)));
                    }

                    if (csel.CheckList[11].Check)
                    {
                        // Freezer chests follow the same filtered preset layout. The label text is
                        // "Preset Chest".
                        settingsLines.Add("Preset Chest:" + PresetChests.Select(fn => fn.PresetString()).Where(fn => !string.IsNullOrEmpty(fn)).Count());
                        settingsLines.AddRange(PresetChests.Select(fn => fn.PresetString()).Where(fn => !string.IsNullOrEmpty(fn)));
                    }

                    if (csel.CheckList[12].Check)
                    {
                        // Curved shelves use the filtered preset layout, with only non-empty
                        // preset strings counted and written.
                        settingsLines.Add("Preset Curved Shelves:" + PresetCurvedShelves.Select(fn => fn.PresetString()).Where(fn => !string.IsNullOrEmpty(fn)).Count());
                        settingsLines.AddRange(PresetCurvedShelves.Select(fn => fn.PresetString()).Where(fn => !string.IsNullOrEmpty(fn)));
                    }

                    if (csel.CheckList[13].Check)
                    {
                        // Display tables use the filtered preset layout, with only non-empty
                        // preset strings counted and written.
                        settingsLines.Add("Preset Display Tables:" + PresetDisplayTables.Select(fn => fn.PresetString()).Where(fn => !string.IsNullOrEmpty(fn)).Count());
                        settingsLines.AddRange(PresetDisplayTables.Select(fn => fn.PresetString()).Where(fn => !string.IsNullOrEmpty(fn)));
                    }

                    if (csel.CheckList[14].Check)
                    {
                        // Pallets use the filtered preset layout, with only non-empty preset
                        // strings counted and written.
                        settingsLines.Add("Preset Pallets:" + PresetPallets.Select(fn => fn.PresetString()).Where(fn => !string.IsNullOrEmpty(fn)).Count());
                        settingsLines.AddRange(PresetPallets.Select(fn => fn.PresetString()).Where(fn => !string.IsNullOrEmpty(fn)));
                    }

                    if (csel.CheckList[15].Check)
                    {
                        // The count here skips empty preset strings, as the lines below do, so
                        // the header matches the number of lines written.
                        settingsLines.Add("Points Of Sale:" + PresetPointsOfSale.Select(fn => fn.PresetString()).Where(fn => !string.IsNullOrEmpty(fn)).Count());
                        settingsLines.AddRange(PresetPointsOfSale.Select(fn => fn.PresetString()).Where(fn => !string.IsNullOrEmpty(fn)));
                    }

                    if (csel.CheckList[16].Check)
                    {
                        // Unlike the preset groups, the measures count is the raw collection size
                        // and no lines are filtered out.
                        settingsLines.Add("Measures:" + DefaultMeasures.Count);
                        settingsLines.AddRange(DefaultMeasures.Select(fn => fn.SettingsString()));
                    }

                    if (csel.CheckList[17].Check)
                    {
                        // The header counts CalculatedMeasures, while the lines come from
                        // CalculatedMeasuresStrings(), which builds them.
                        settingsLines.Add("Calculated Measures:" + CalculatedMeasures.Count);
                        settingsLines.AddRange(CalculatedMeasuresStrings());
                    }

                    if (csel.CheckList[18].Check)
                    {
                        settingsLines.Add("Inventory Model");
                        // The three inventory-model numbers are written with the invariant
                        // culture, so the decimal separator is always "." whatever the user's
                        // locale. For example: "2|7|14".
                        settingsLines.Add(CaseRule.ToString(CultureInfo.InvariantCulture) + "|" + MinimumDaysCover.ToString(CultureInfo.InvariantCulture) + "|" + DesiredDaysCover.ToString(CultureInfo.InvariantCulture));
                        settingsLines.Add("Substitution Share");
                        // Substitution share is also culture-invariant, keeping it parseable on
                        // any machine.
                        settingsLines.Add(SubstitutionShare.ToString(CultureInfo.InvariantCulture));
                        settingsLines.Add("Movements:" + DefaultMovements.Count);
                        settingsLines.AddRange(DefaultMovementStrings());
                    }

                    if (csel.CheckList[19].Check)
                    {
                        // The tables block holds two counted sub-lists in sequence: the table
                        // definitions, then the favourite table names written as they are.
                        settingsLines.Add("Tables:" + TableDefinitions.Count);
                        settingsLines.AddRange(TableDefinitions.Select(td => td.SettingsString()));
                        settingsLines.Add("Favourite Tables:" + FavouriteTables.Count);
                        settingsLines.AddRange(FavouriteTables);
                    }

                    if (csel.CheckList[20].Check)
                    {
                        // One settings line is written per visual export template, preceded by
                        // their count.
                        settingsLines.Add("Visual Exports:" + VisualExports.Count);
                        settingsLines.AddRange(VisualExports.Select(ve => ve.SettingsString()));
                    }

                    if (csel.CheckList[21].Check)
                    {
                        // The startup flag is written before the count line and is not included in
                        // it.
                        settingsLines.Add("Synchronise on Startup:" + (CheckBox_SynchroniseOnStart.IsChecked == true ? "1" : "0"));
                        settingsLines.Add("Synchronisation:" + SyncSettings.Count);
                        // Each sync entry becomes three pipe-joined fields. Values are not
                        // escaped, so a "|" inside a field adds an extra field to the line.
                        settingsLines.AddRange(SyncSettings.Select(s => s.String1 + "|" + s.String2 + "|" + s.String3));
                    }

                    if (csel.CheckList[22].Check)
                    {
                        // The count covers the four fixed lines below plus one line per path pair.
                        // For example, two site/OneDrive path pairs give "SharePoint
                        // Synchronisation:6".
                        settingsLines.Add("SharePoint Synchronisation:" + (4 + SitePathsOneDrivePaths.Count));
                        // The boolean is stored as "Y" or "N".
                        settingsLines.Add("AutoSync:" + (sharePointSiteAutoSync ? "Y" : "N"));
                        settingsLines.Add("SiteId:" + sharePointSiteId);
                        settingsLines.Add("ClientId:" + sharePointClientId);
                        settingsLines.Add("TenantId:" + sharePointTenantId);
                        settingsLines.AddRange(SitePathsOneDrivePaths.Select(s => s.String1 + "|" + s.String2));
                    }

                    if (csel.CheckList[23].Check)
                    {
                        settingsLines.Add("Custom Classification Highlight:" + CustomClassificationsHighlight.Count);
                        // Each highlight is serialised through
                        // CustomClassificationHighlightSettingsString, which produces one line per
                        // entry.
                        settingsLines.AddRange(CustomClassificationsHighlight.Select(ccH => CustomClassificationHighlightSettingsString(ccH)));
                    }

                    if (csel.CheckList[24].Check)
                    {
                        settingsLines.Add("Product Library Interfaces:" + ProductLibraryInterfaces.Count);
                        // Product library interfaces are serialised through each interface's own
                        // SettingsString, one line each.
                        settingsLines.AddRange(ProductLibraryInterfaces.Select(pli => pli.SettingsString()));
                    }

                    if (csel.CheckList[25].Check)
                    {
                        settingsLines.Add("Sales Data Interfaces:" + SalesDataInterfaces.Count);
                        // Sales data interfaces are serialised through each interface's own
                        // SettingsString, one line each.
                        settingsLines.AddRange(SalesDataInterfaces.Select(sdi => sdi.SettingsString()));
                    }

                    if (csel.CheckList[26].Check)
                    {
                        settingsLines.Add("Product Navigator Data:" + ProductSalesDataNavigators.Count);
                        // Product navigator sales data is serialised one line per navigator.
                        settingsLines.AddRange(ProductSalesDataNavigators.Select(fn => fn.SettingsString()));
                    }

                    if (csel.CheckList[27].Check)
                    {
                        settingsLines.Add("Product Classification Matrices:" + ProductMatrices.Count);
                        // Matrices are serialised by ProductMatrixSettingsString rather than by a
                        // method on the matrix itself.
                        settingsLines.AddRange(ProductMatrices.Select(fn => ProductMatrixSettingsString(fn)));
                    }

                    if (csel.CheckList[28].Check)
                    {
                        settingsLines.Add("Assortment Views:" + AssortmentProductLists.Count);
                        // Assortment views are written one line per product list, preceded by
                        // their count.
                        settingsLines.AddRange(AssortmentProductLists.Select(fn => fn.SettingsString()));
                    }

                    if (csel.CheckList[29].Check)
                    {
                        settingsLines.Add("Automation:" + Automations.Count);
                        // Automations are written one line per automation, preceded by their
                        // count.
                        settingsLines.AddRange(Automations.Select(fn => fn.SettingsString()));
                    }

                    if (csel.CheckList[30].Check)
                    {
                        settingsLines.Add("PSA Tax");
                        List<string> taxes = new List<string>();
                        // Each tax string is parsed and then rewritten in the invariant culture.
                        // Entries that fail to parse become empty fields, so every field keeps its
                        // position. For example, "20", "abc" and "5" become "20||5".
                        foreach (StringStringObj tax in PSATax)
                        {
                            Double val;
                            if (Double.TryParse(tax.String1, out val))
                            {
                                taxes.Add(val.ToString(CultureInfo.InvariantCulture));
                            }
                            else
                            {
                                taxes.Add(string.Empty);
                            }
                        }
                        settingsLines.Add(String.Join("|", taxes));

                        // The five PSA data labels serve both as the label lines written and as
                        // the keys passed to PSADataString. Changing a label's text therefore
                        // changes both.
                        List<string> psaData = new List<string>();
                        psaData.Add("PSA Price");
                        psaData.Add("PSA Cost");
                        psaData.Add("PSA Tax Out");
                        psaData.Add("PSA Movement");
                        psaData.Add("PSA Share");
                        foreach (string psa in psaData)
                        {
                            settingsLines.Add(psa);
                            settingsLines.Add(PSADataString(psa));
                        }
                        settingsLines.Add("PSA Case Unit Cost");
                        // The case unit cost is the last line of the PSA group.
                        settingsLines.Add(PSACaseUnitCost.ToString());
                    }

                    if (csel.CheckList[31].Check)
                    {
                        settingsLines.Add("Preset Images:" + PresetImages.Count);
                        // Each preset image is one pipe-joined pair. The count is the full
                        // collection, and no entries are filtered.
                        settingsLines.AddRange(PresetImages.Select(ss => ss.String1 + "|" + ss.String2));
                    }

                    if (csel.CheckList[32].Check)
                    {
                        settingsLines.Add("Saved Classifications Imports:" + SavedClassificationsImports.Count);
                        foreach (var import in SavedClassificationsImports)
                        {
                            // Every "|" inside a value is replaced by "<pipe>", so that "|" can
                            // act purely as a separator. Item1's strings come first, then each
                            // Item2 pair flattened as two fields. For example, ["a|b"] and
                            // [("x","y")] give "a<pipe>b|x|y".
                            settingsLines.Add(
                                String.Join("|", import.Item1.Select(s => s.Replace("|", "<pipe>")))
                                + "|" + String.Join("|", import.Item2.Select(ss => ss.String1.Replace("|", "<pipe>") + "|" + ss.String2.Replace("|", "<pipe>")))
                                );
                        }
                    }

                    if (csel.CheckList[33].Check)
                    {
                        // Only substitutions with both the source and the target filled are
                        // counted and written. The same filter is applied twice so the header
                        // matches the lines.
                        settingsLines.Add("Folder Path Substitutions:" + FolderPaths.Where(ss => !string.IsNullOrEmpty(ss.String1) && !string.IsNullOrEmpty(ss.String2)).Count());
                        foreach (var substitution in FolderPaths.Where(ss => !string.IsNullOrEmpty(ss.String1) && !string.IsNullOrEmpty(ss.String2)))
                        {
                            settingsLines.Add(substitution.String1 + "|" + substitution.String2);
                        }
                    }

                    if (csel.CheckList[34].Check)
                    {
                        // A scale is kept only if it has a name and at least two stops. Each
                        // stop's percentage text has "%" removed and is divided by 100. For
                        // example, name "Heat" with stops ("50%","Red") and ("100%","Green") gives
                        // "Heat|0.5|Red|1|Green".
                        List<string> sort = CustomColourScales.Where(fn => !string.IsNullOrEmpty(fn.S1) && fn.StringStrings.Count > 1).Select(fn =>
                            fn.S1 + "|" + String.Join("|", fn.StringStrings.Select(ss => (Convert.ToDouble(ss.String1.Replace("%", string.Empty)) / 100).ToString() + "|" + ss.String2))).ToList();

                        // The count is taken from the filtered list, so skipped scales are not
                        // counted.
                        settingsLines.Add("Custom Colour Scales:" + sort.Count);
                        sort.ForEach(s => settingsLines.Add(s));
                    }

                    if (csel.CheckList[35].Check)
                    {
                        settingsLines.Add("Space Models:" + SpaceModels.Count);
                        foreach (StringStringStringObj spaceModel in SpaceModels)
                        {
                            // Only String2 of each model is written. The "Y" default flag in
                            // String3 is carried by the index line that follows instead.
                            settingsLines.Add(spaceModel.String2);
                        }
                        // Records the position of the first model flagged "Y", or -1 if none is.
                        // For example, three models with only the second flagged give "Default
                        // Space Model:1". If several are flagged, only the first counts.
                        settingsLines.Add("Default Space Model:" + (!SpaceModels.Any(sm => sm.String3 == "Y") ? "-1" : SpaceModels.IndexOf(SpaceModels.First(sm => sm.String3 == "Y")).ToString()));
                    }

                    if (csel.CheckList[36].Check)
                    {
                        settingsLines.Add("Demand Models:" + DemandModels.Count);
                        foreach (StringStringStringObj demandModel in DemandModels)
                        {
                            settingsLines.Add(demandModel.String2);
                        }
                        // The default demand model uses the same first-"Y"-or-minus-one rule as
                        // the space models.
                        settingsLines.Add("Default Demand Model:" + (!DemandModels.Any(sm => sm.String3 == "Y") ? "-1" : DemandModels.IndexOf(DemandModels.First(sm => sm.String3 == "Y")).ToString()));
                        // The coverage block is written only when coverage models exist. An export
                        // without it simply ends the demand group after the default demand model
                        // line.
                        if (CoverageModels.Count > 0)
                        {
                            settingsLines.Add("Coverage Demand Models:" + CoverageModels.Count);
                            // Coverage model lines carry a prefix that sets them apart from the
                            // demand model lines earlier in the same group.
                            settingsLines.AddRange(CoverageModels.Select(cm => CoverageModelLinePrefix + cm.String2));
                            settingsLines.Add("Default Coverage Demand Model:" + (!CoverageModels.Any(cm => cm.String3 == "Y") ? "-1" : CoverageModels.IndexOf(CoverageModels.First(cm => cm.String3 == "Y")).ToString()));
                        }
                    }

                    if (csel.CheckList[37].Check)
                    {
                        settingsLines.Add("Planogram Comparison Display:" + CompareDisplaySettings.Count);
                        foreach (StringStringObj ss in CompareDisplaySettings)
                        {
                            // Comparison settings use "=" between key and value instead of the
                            // pipe used elsewhere.
                            settingsLines.Add(ss.String1 + "=" + ss.String2);
                        }
                    }

                    if (csel.CheckList[38].Check)
                    {
                        settingsLines.Add("Planogram Automation Routines:" + PlanogramAutomationRoutines.Count);
                        foreach (StringStringObj ss in PlanogramAutomationRoutines)
                        {
                            // Only the routine name has its pipes escaped to "<pipe>". The second
                            // field is written as it is, after the single separator.
                            settingsLines.Add(ss.String1.Replace("|", "<pipe>") + "|" + ss.String2);
                        }
                    }

                    if (csel.CheckList[39].Check)
                    {
                        settingsLines.Add("Graphs:" + Graphs.Count);
                        foreach (GraphDefinitionObj g in Graphs)
                        {
                            // Each graph definition provides its own settings line.
                            settingsLines.Add(g.SettingsString());
                        }
                    }

                    if (csel.CheckList[40].Check)
                    {
                        settingsLines.Add("AI Central Log");
                        settingsLines.Add(AiMasterLog);
                        settingsLines.Add("AI Retain Local Logs");
                        // Log days and minutes are written with the invariant culture so they read
                        // back the same in any locale.
                        settingsLines.Add(AiLogDays.ToString(CultureInfo.InvariantCulture));
                        settingsLines.Add("AI Consolidate Mins");
                        settingsLines.Add(AiLogMins.ToString(CultureInfo.InvariantCulture));

                        settingsLines.Add("AI Merchandising Rules:" + AIMerchandisingRules.Count);
                        // The rules' header uses the collection count, while the lines come from
                        // AIMerchandisingRulesSettings().
                        settingsLines.AddRange(AIMerchandisingRulesSettings());
                        // The permissions pair is written only while the permissions are visible.
                        // Otherwise the group goes straight from the rules to the cloud timeout.
                        if (AiPermissionsVisible)
                        {
                            settingsLines.Add("AI Permissions");
                            settingsLines.Add(AiPermissions());
                        }
                        settingsLines.Add("AI Cloud Time Mins Out");
                        settingsLines.Add(AiCloudTimeMinsOut.ToString());
                    }

                    if (csel.CheckList[41].Check)
                    {
                        // Only preset planograms with both fields non-empty are counted and
                        // written, with the same filter used for both.
                        settingsLines.Add("Preset Planograms:" + PresetPlanograms.Where(ss => !string.IsNullOrEmpty(ss.String1) && !string.IsNullOrEmpty(ss.String2)).Count());
                        foreach (StringStringObj ss in PresetPlanograms.Where(ss => !string.IsNullOrEmpty(ss.String1) && !string.IsNullOrEmpty(ss.String2)))
                        {
                            settingsLines.Add(ss.String1 + "|" + ss.String2);
                        }
                    }

                    // "END" closes every non-empty export, after whichever groups were ticked.
                    settingsLines.Add("END");

                    return settingsLines;
                }
            }
            // An empty list stands for "nothing to export", whether the dialog was cancelled or
            // confirmed with no ticks, so callers can test Count rather than a separate flag.
            return new List<string>();
        }
    }

}
