/*
 * Turns clicks from menu items and buttons into application actions, chosen by the string held in
 * the clicked element's Tag. The handler first settles on one tag from the sender or from the
 * nested menu item that raised the routed event. A single switch then maps each tag to work on
 * SpannerApp, its SelectedDocument, the selected planogram, or a dialog owned by this window. Most
 * cases first check that a document or planogram is selected, and many take an extra argument from
 * the clicked item's DataContext, CommandParameter or parent menu's Tag. Any exception raised
 * along the way is handed to SpannerApp.ProcessError.
 */
using LiveChartsCore;
using LiveChartsCore.Geo;
using LiveChartsCore.Kernel;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Extensions;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;
using SkiaSharp.HarfBuzz;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Windows.Media;

namespace Spanner2;

public partial class MainWindow : Window
{
    /// <summary>
    /// Single Click handler shared by the main menu, toolbar buttons and JellyButtons. An unknown
    /// or empty tag does nothing, because no switch case matches it. The whole body sits in one try
    /// block, so an exception in any case ends that action and is passed to ProcessError rather
    /// than reaching the WPF dispatcher.
    /// </summary>
    void MenuItem_MainMenu_Click(object sender, RoutedEventArgs e)
    {
        // Everything below runs inside the try, including dialog code and calls into the document
        // model, so the catch at the end covers all of it.
        try
        {
            // Starts empty so that a sender without a string Tag fails the IsNullOrEmpty test
            // below and no action runs.
            string menuTag = string.Empty;
            if (sender is MenuItem)
            {
                MenuItem menuItem = sender as MenuItem;
                // Reads the Tag of the menu item the handler is attached to. It is only a
                // fallback; a tagged nested item can replace it in the next step.
                if (menuItem.Tag is string)
                {
                    menuTag = menuItem.Tag as string;
                }
                // Click is a routed event that bubbles up through parent menu items.
                // OriginalSource is the item actually clicked, so a string Tag on a submenu item
                // takes precedence over the parent's Tag. For example, a handler on a parent
                // tagged "RecentFiles" whose clicked child is untagged keeps "RecentFiles".
                if (e.OriginalSource is MenuItem && ((MenuItem)e.OriginalSource).Tag is string)
                {
                    menuTag = (string)((MenuItem)e.OriginalSource).Tag;
                }
            }
            else if (sender is JellyButton)
            {
                // JellyButton is tested before Button, so a JellyButton sender takes this branch
                // even if it would also match the Button test.
                JellyButton button = sender as JellyButton;
                if (button.Tag is string)
                {
                    menuTag = (string)button.Tag;
                }
            }
            else if (sender is Button)
            {
                Button button = sender as Button;
                if (button.Tag is string)
                {
                    menuTag = (string)button.Tag;
                }
            }

            // Dispatch runs only when a tag was found and the sender is a FrameworkElement.
            // Several cases below cast the sender or read its DataContext and rely on that.
            if (!string.IsNullOrEmpty(menuTag) && sender as FrameworkElement != null)
            {
                switch (menuTag)
                {
                    // The four sales tags share one handler. The clicked item and its tag are
                    // passed to SalesHighlight only when the original source is a menu item, so a
                    // toolbar button with one of these tags does nothing.
                    case "1YA":
                    case "1TY":
                    case "2YA":
                    case "2TY":
                        if (e.OriginalSource is MenuItem)
                        {
                            SalesHighlight((MenuItem)e.OriginalSource, menuTag);
                        }
                        break;

                    case "3D with Rotations":
                        // SelectedPlanogramNotNull guards every case that calls into
                        // SelectedPlanogram, so a null planogram never reaches the call.
                        if (SelectedPlanogramNotNull)
                        {
                            SelectedPlanogram.ShowPlanogramsRotations();
                        }
                        break;
                    
                    case "About":
                        OpenAbout();
                        break;
                    
                    case "AI Chat Window":
                        OpenAIChatWindow();
                        break;
                    
                    case "AIUsage":
                        {
                            // The dialog is modal, and setting Owner ties it to this window so it
                            // opens above the main window.
                            UserAIUsageX x = new UserAIUsageX();
                            x.Owner = this;
                            x.ShowDialog();
                            break;
                        }

                    case "AI Cloud Connect":
                        {
                            // Takes no argument from the click. Each call toggles the connection
                            // state, so a second click reverses the first.
                            this.ToggleCloudMcpConnection();
                            break;
                        }

                    case "AI Merchandising Principles":
                        // The clicked submenu item carries its rule as a StringStringObj in
                        // DataContext. The rule is matched by value, not by reference, so a copy
                        // of a rule still finds its entry.
                        if (e.OriginalSource is MenuItem && ((MenuItem)e.OriginalSource).DataContext is StringStringObj)
                        {
                            // Takes a snapshot of the rules so that Any, First and IndexOf all
                            // work on the same list.
                            List<StringStringObj> list = SpannerApp.AIMerchandisingRules.ToList();
                            StringStringObj selectedObj = (StringStringObj)((MenuItem)e.OriginalSource).DataContext;
                            var isSelected = list.Any(r => r.String1 == selectedObj.String1 && r.String2 == selectedObj.String2);
                            // The index comes from the first rule whose String1 and String2 both
                            // equal the clicked pair. With rules [A,B], [C,D], a click on C,D
                            // gives index 1. If two rules are equal, the first one wins.
                            int index = isSelected ? list.IndexOf(list.First(r => r.String1 == selectedObj.String1 && r.String2 == selectedObj.String2)) : -1;
                            if (index < 0)
                            {
                                // Returning here ends the handler, which has the same effect as
                                // break because nothing follows the switch.
                                return;
                            }
                            SpannerApp.SelectedAIRuleIndex = index;
                        }
                        break;

                    case "AddViewPoint":
                        // This case checks SelectedPlanogram directly instead of
                        // SelectedPlanogramNotNull. It then passes both the animation from the
                        // clicked item and the current planogram to the document.
                        if (SelectedPlanogram != null && e.OriginalSource is MenuItem && ((MenuItem)e.OriginalSource).DataContext is AnimationObj)
                        {
                            SpannerApp.SelectedDocument.AddViewPoint(((MenuItem)e.OriginalSource).DataContext as AnimationObj, SelectedPlanogram);
                        }
                        break;

                    case "Apply Demand Model":
                        if (SpannerApp.SelectedDocument != null)
                        {
                            // The model is picked by position: the clicked item's CommandParameter
                            // must be an int. Any other type, or a non-menu source, stops the case
                            // quietly.
                            MenuItem mi = e.OriginalSource as MenuItem;
                            if (mi == null) { break; }
                            object mParam = mi.CommandParameter;
                            if (!(mParam is int)) break;
                            int modelIndex = (int)mParam;
                            // The index must fall inside the saved DemandModels settings
                            // collection. With three saved models, only 0, 1 and 2 go on to build
                            // a DemandModelObj.
                            if (modelIndex < 0 || modelIndex >= Spanner2.Properties.Settings.Default.DemandModels.Count) break;
                            // The change is wrapped in a DoingObj that records the current model
                            // as referenceObject1 and the new one as referenceObject2, and
                            // AddAndDo applies it. DoingObj exposes Undo and Redo, which the
                            // "Undo" and "Redo" cases call.
                            SpannerApp.SelectedDocument.AddAndDo(new DoingObj(SpannerApp.SelectedDocument)
                            {
                                doingAction = "Change Demand Model",
                                referenceObject1 = SpannerApp.SelectedDocument.DemandModel,
                                referenceObject2 = new DemandModelObj(Spanner2.Properties.Settings.Default.DemandModels[modelIndex]),
                            });
                        }
                        break;

                    case "Edit Coverage Model":
                        if (SpannerApp.SelectedDocument != null)
                        {
                            // Passing -1 opens the coverage model editor without a chosen entry,
                            // while "Build Coverage Model" below passes a menu-supplied index.
                            SpannerApp.SelectedDocument.EditCoverageModel(-1);
                        }
                        break;

                    case "Build Coverage Model":
                        if (SpannerApp.SelectedDocument != null)
                        {
                            MenuItem mi = e.OriginalSource as MenuItem;
                            if (mi == null) { break; }
                            object mParam = mi.CommandParameter;
                            if (!(mParam is int)) { break; }
                            // Unlike the apply cases, this index is not range-checked here. It
                            // goes to EditCoverageModel as given.
                            int dummyIndex = (int)mParam;
                            SpannerApp.SelectedDocument.EditCoverageModel(dummyIndex);
                        }
                        break;

                    case "Apply Coverage Model":
                        if (SpannerApp.SelectedDocument != null)
                        {
                            MenuItem mi = e.OriginalSource as MenuItem;
                            if (mi == null) { break; }
                            object mParam = mi.CommandParameter;
                            if (!(mParam is int)) { break; }
                            int modelIndex = (int)mParam;
                            // Range check against the saved coverage model strings, matching the
                            // check used for demand models above.
                            if (modelIndex < 0 || modelIndex >= Spanner2.Properties.Settings.Default.CoverageDemandModels.Count) break;
                            // The saved entry is a string. FromSettingsString turns it into a
                            // model, and a null result stops the case before the document is
                            // touched.
                            var modelToApply = CoverageDemandModel.FromSettingsString(Spanner2.Properties.Settings.Default.CoverageDemandModels[modelIndex]);
                            if (modelToApply == null) { break; }
                            SpannerApp.SelectedDocument.ChangeCoverageModel(modelToApply, null);
                        }
                        break;

                    case "Remove Coverage Model":
                        if (SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.CoverageModel != null)
                        {
                            // Passing null as the model removes it. The outer check makes this run
                            // only when a model is present.
                            SpannerApp.SelectedDocument.ChangeCoverageModel(null, null);
                        }
                        break;
                    
                    case "Automation":
                        if (e.OriginalSource is MenuItem && ((MenuItem)e.OriginalSource).DataContext is AutomationObj)
                        {
                            // The automation to run travels in the clicked item's DataContext.
                            // "RunAutomation" below accepts any FrameworkElement as the source,
                            // not only a menu item.
                            SpannerApp.RunAutomation((AutomationObj)((MenuItem)e.OriginalSource).DataContext);
                        }
                        break;

                    case "BarcodeScanner":
                        // Flips a single flag, so the same menu entry both turns the scanner on
                        // and off.
                        SpannerApp.UsingBarcodeScanner = !SpannerApp.UsingBarcodeScanner;
                        break;

                    case "Calculate":
                        if (SpannerApp.SelectedDocument != null)
                        {
                            SpannerApp.SelectedDocument.Calculate();
                        }
                        break;

                    case "Cancel Product Image Search":
                        if (SpannerApp.SelectedDocument != null)
                        {
                            SpannerApp.SelectedDocument.ProductImageSearch.Clear();
                        }
                        break;

                    case "ClassificationsFromExcel":
                        RunClassificationsImport();
                        break;

                    case "Clear3D":
                        if (SelectedPlanogramNotNull)
                        {
                            SelectedPlanogram.Clear3D();
                        }
                        break;

                    case "Clear3D_Doc":
                        if (SpannerApp.SelectedDocument != null)
                        {
                            // Only planograms whose 3D view has been initialised are cleared.
                            // Planograms never shown in 3D are skipped.
                            foreach (PlanogramObj planogram in SpannerApp.SelectedDocument.Planograms)
                            {
                                if (planogram.Is3DInitialised)
                                {
                                    planogram.Clear3D();
                                }
                            }
                        }
                        break;

                    case "ClearAllImages":
                        if (SpannerApp.SelectedDocument != null)
                        {
                            SpannerApp.SelectedDocument.ClearAllImages();
                        }
                        break;

                    case "ClearTransparent3D":
                        if (SelectedPlanogramNotNull)
                        {
                            SelectedPlanogram.ClearTransparent3D();
                        }
                        break;
                    
                    case "Clipboard Automation Script":
                        SpannerApp.RunClipboardAutomation();
                        break;

                    case "CloneAnimation":
                        if (SpannerApp.SelectedDocument != null && e.OriginalSource is MenuItem)
                        {
                            // The animation comes from the clicked item's DataContext. A source
                            // whose DataContext is not an AnimationObj yields null, and the case
                            // does nothing.
                            AnimationObj viewPoint = ((MenuItem)e.OriginalSource).DataContext as AnimationObj;
                            if (viewPoint != null)
                            {
                                SpannerApp.SelectedDocument.CloneAnimation(viewPoint);
                            }
                        }
                        break;

                    case "CloseDocument":
                        if (SpannerApp.SelectedDocument != null)
                        {
                            SpannerApp.SelectedDocument.CloseDocument();
                        }
                        break;

                    case "CommonCommands":
                        if (SpannerApp.SelectedDocument != null)
                        {
                            // The dialog opens only when a document is selected, centred on this
                            // window.
                            CommonCommands x = new CommonCommands();
                            x.Owner = this;
                            x.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                            x.ShowDialog();
                        }
                        break;

                    case "CustomHighlightClassification":
                        if (e.OriginalSource is MenuItem)
                        {
                            MenuItem mi = e.OriginalSource as MenuItem;
                            // The clicked item's DataContext is a three-part tuple. Item2 and
                            // Item3 decide the action: "+" with no list means create, "_" with no
                            // list means edit, and anything else is a saved highlight to apply.
                            if (mi.DataContext is Tuple<string, string, List<StringStringObj>> && SpannerApp.SelectedDocument != null)
                            {
                                Tuple<string, string, List<StringStringObj>> tpl = mi.DataContext as Tuple<string, string, List<StringStringObj>>;
                                if (tpl.Item2 == "+" && tpl.Item3 == null)
                                {
                                    // Passing null as the highlight opens the creation dialog in
                                    // its blank form.
                                    new CreateCustomClassificationHighlight(SpannerApp.SelectedDocument, null) { Owner = this }.ShowDialog();
                                }
                                else if (tpl.Item2 == "_" && tpl.Item3 == null)
                                {
                                    // Counts saved highlights that have a list and whose Item2
                                    // heading appears in the document's ClassificationHeadings.
                                    // When exactly one qualifies, it is opened for editing at once
                                    // without asking the user.
                                    if (SpannerApp.CustomClassificationHighlights.Where(tpl => tpl.Item3 != null && SpannerApp.SelectedDocument.ClassificationHeadings.Contains(tpl.Item2)).Count() == 1)
                                    {
                                        new CreateCustomClassificationHighlight(SpannerApp.SelectedDocument, SpannerApp.CustomClassificationHighlights.Where(tpl => tpl.Item3 != null &&  SpannerApp.SelectedDocument.ClassificationHeadings.Contains(tpl.Item2)).First()) { Owner = this }.ShowDialog();
                                    }
                                    else
                                    {
                                        // With zero or several document-matching highlights, the
                                        // picker offers the Item1 names of every saved highlight
                                        // with a list. This list is not limited to the document's
                                        // headings.
                                        List<string> speedLinks = SpannerApp.CustomClassificationHighlights.Where(tpl => tpl.Item3 != null).Select(tpl => tpl.Item1).ToList();
                                        // The prompt is built from separate language strings
                                        // joined by spaces, so it follows the current interface
                                        // language.
                                        ComboChoice choose = new ComboChoice(SpannerLanguage.Select + " " + SpannerLanguage.Custom + " " + SpannerLanguage.Highlight + " " + SpannerLanguage.to + " " + SpannerLanguage.Edit, speedLinks);
                                        choose.ShowDialog();
                                        // DialogResult is a nullable bool. Closing or cancelling
                                        // the picker gives false or null, and both end the case.
                                        if (choose.DialogResult != true) { break; }
                                        // Looks the highlight up again by its Item1 name. If two
                                        // share a name, the first is edited, and an unknown name
                                        // yields null and stops.
                                        Tuple<string, string, List<StringStringObj>> chosenTpl = SpannerApp.CustomClassificationHighlights.FirstOrDefault(tpl => tpl.Item1 == choose.ChoiceMade);
                                        if (chosenTpl == null) { break; }
                                        new CreateCustomClassificationHighlight(SpannerApp.SelectedDocument, chosenTpl) { Owner = this }.ShowDialog();
                                    }
                                }
                                else
                                {
                                    // Any other tuple is applied as a planogram highlight.
                                    SpannerApp.SelectedDocument.CustomHighlightClassification(tpl, "Planogram");
                                }
                            }
                        }
                        break;

                    case "DebugAutomationCommand":
                        if (SpannerApp.SelectedDocument != null)
                        {
                            // Opens only when a document is selected. No arguments are passed to
                            // the dialog.
                            DebugAutomationCommandX x = new DebugAutomationCommandX();
                            x.Owner = this;
                            x.ShowDialog();
                        }
                        break;

                    case "DeleteAnimation":
                        if (SpannerApp.SelectedDocument != null && e.OriginalSource is MenuItem)
                        {
                            AnimationObj viewPoint = ((MenuItem)e.OriginalSource).DataContext as AnimationObj;
                            if (viewPoint != null)
                            {
                                // Same shape as the clone case: the null-checked animation from
                                // DataContext is what gets deleted.
                                SpannerApp.SelectedDocument.DeleteAnimation(((MenuItem)e.OriginalSource).DataContext as AnimationObj);
                            }
                        }
                        break;

                    case "Delete Planograms":
                        // Requires a selected planogram as well as a document. The document's
                        // DeletePlanograms is called without arguments.
                        if (SpannerApp.SelectedDocument != null && SelectedPlanogramNotNull)
                        {
                            SpannerApp.SelectedDocument.DeletePlanograms();
                        }
                        break;

                    case "DeleteSelectedObjects":
                        // These planogram cases reach the planogram through
                        // SpannerApp.SelectedDocument rather than the SelectedPlanogram member, so
                        // both the document and its selection are checked.
                        if (SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.SelectedPlanogram != null)
                        {
                            SpannerApp.SelectedDocument.SelectedPlanogram.DeleteSelectedObjects();
                        }
                        break;

                    case "DeSelectAll":
                        if (SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.SelectedPlanogram != null)
                        {
                            SpannerApp.SelectedDocument.SelectedPlanogram.DeSelectAll();
                        }
                        break;

                    case "Distribute Positions":
                        if (SelectedPlanogramNotNull)
                        {
                            SelectedPlanogram.DistributePositions();
                        }
                        break;

                    case "EditAnimation":
                        if (SpannerApp.SelectedDocument != null && e.OriginalSource is MenuItem)
                        {
                            AnimationObj viewPoint = ((MenuItem)e.OriginalSource).DataContext as AnimationObj;
                            if (viewPoint != null)
                            {
                                SpannerApp.SelectedDocument.EditAnimation(((MenuItem)e.OriginalSource).DataContext as AnimationObj);
                            }
                        }
                        break;

                    case "Enclose Shelves with Point of Sale":
                        if (SelectedPlanogramNotNull)
                        {
                            SelectedPlanogram.EncloseShelvesWithPointofSale();
                        }
                        break;

                    case "EnterAutomationCommand":
                        {
                            // Starts a manual automation action with no argument from the click.
                            SpannerApp.RunManualAction();
                            break;
                        }

                    case "Edit Demand Model with Substitutes":
                        // Needs a document that already has a demand model and a substitutes list.
                        if (SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.DemandModel != null && SpannerApp.SelectedDocument.Substitutes != null)
                        {
                            MenuItem mi = e.OriginalSource as MenuItem;
                            if (mi == null) { break; }
                            object mParam = mi.CommandParameter;
                            if (!(mParam is int)) { break; }
                            int subsIndex = (int)mParam;
                            // The CommandParameter indexes the document's Substitutes list. With
                            // two entries, only 0 and 1 pass.
                            if (subsIndex < 0 || subsIndex >= SpannerApp.SelectedDocument.Substitutes.Count) break;
                            SpannerApp.SelectedDocument.EditDemandModel(subsIndex);
                        }
                        break;

                    case "Edit Demand Model without Substitutes":
                        if (SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.DemandModel != null)
                        {
                            // Passing -1 opens the demand model editor without using any
                            // substitutes entry.
                            SpannerApp.SelectedDocument.EditDemandModel(-1);
                        }
                        break;

                    case "EditFront2DShapes":
                        {
                            // The shape editor takes no document, so it opens even when no
                            // document is selected.
                            FlatShapeEditor dlgt = new FlatShapeEditor();
                            dlgt.Owner = this;
                            dlgt.ShowDialog();
                        }
                        break;

                    case "EditSelectedDocument":
                        if (SpannerApp.SelectedDocument != null)
                        {
                            SpannerApp.EditSelectedDocument();
                        }
                        break;

                    case "EditSelectedPlanogram":
                        if (SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.SelectedPlanogram != null)
                        {
                            // The selected planogram is passed back to its own document's editor.
                            SpannerApp.SelectedDocument.EditPlanogram(SpannerApp.SelectedDocument.SelectedPlanogram);
                        }
                        break;

                    case "Exit":
                        // Closing the main window goes through the window's normal closing path.
                        this.Close();
                        break;

                    case "Export Document Image Zip":
                        if (SpannerApp.SelectedDocument != null)
                        {
                            // Two export tags lead to two different document methods: a zip of
                            // images here and an image package file in the next case.
                            SpannerApp.SelectedDocument.WriteOutImagesZipFile();
                        }
                        break;
                    
                    case "ExportDocumentImages":
                        if (SpannerApp.SelectedDocument != null)
                        {
                            SpannerApp.SelectedDocument.WriteOutImagePackageFile();
                        }
                        break;

                    case "ExportFacade":
                        if (SelectedPlanogramNotNull)
                        {
                            SelectedPlanogram.ExportFacade();
                        }
                        break;

                    case "ExportPlanogram3DModel":
                        if (SelectedPlanogramNotNull)
                        {
                            // The export dialog is constructed without arguments. The check only
                            // stops it from opening when no planogram is selected.
                            Planogram3DModelExport pdm3de = new Planogram3DModelExport();
                            pdm3de.Owner = this;
                            pdm3de.ShowDialog();
                        }
                        break;

                    case "ExportPSA":
                        if (SelectedPlanogramNotNull)
                        {
                            // The planogram check gates the export, but the call goes to the
                            // selected document rather than to the planogram.
                            SpannerApp.SelectedDocument.ExportPSA();
                        }
                        break;

                    case "Export Scorecard":
                        if (SelectedPlanogramNotNull)
                        {
                            // The scorecard dialog receives the whole selected document, and it
                            // opens only while a planogram is selected.
                            ExportScorecardX escx = new ExportScorecardX(SpannerApp.SelectedDocument);
                            escx.Owner = this;
                            escx.ShowDialog();
                        }
                        break;
                    
                    case "Export StoreScape":
                        if (SelectedPlanogramNotNull)
                        {
                            SelectedPlanogram.ExportStoreScape();
                        }
                        break;
                    
                    case "ExtractDocumentImagePackage":
                        // Unpacking an image package needs no open document.
                        SpannerApp.UnPackImagesFile();
                        break;
                    
                    case "FacingsDesiredMinimum":
                        if (SelectedPlanogramNotNull)
                        {
                            // The flag picks the variant: true for the desired-minimum tag, false
                            // for the minimum-minimum tag.
                            SelectedPlanogram.AllPositionsMinimumFacings(true);
                        }
                        break;

                    case "FacingsMinimumMinimum":
                        if (SelectedPlanogramNotNull)
                        {
                            SelectedPlanogram.AllPositionsMinimumFacings(false);
                        }
                        break;

                    case "FittingLabels 0":
                    case "FittingLabels 1":
                    case "FittingLabels 2":
                    case "FittingLabels 3":
                    case "FittingLabels 4":
                        // The digit after the space becomes the label index unchanged, so
                        // "FittingLabels 3" sets index 3 and the valid range is 0 to 4.
                        SpannerApp.FittingLabelDisplayIndex = System.Convert.ToInt32(menuTag.Split(" ")[1]);
                        break;

                    case "FittingLabelsDisplay 1":
                    case "FittingLabelsDisplay 2":
                    case "FittingLabelsDisplay 3":
                    case "FittingLabelsDisplay 4":
                        // These tags count from 1, so the parsed digit is reduced by one.
                        // "FittingLabelsDisplay 2" sets background index 1, giving indices 0 to 3.
                        SpannerApp.FittingBackgroundDisplayIndex = System.Convert.ToInt32(menuTag.Split(" ")[1]) - 1;
                        break;

                    case "FolderFiles":
                        {
                            Dir dir = new Dir();
                            dir.Owner = this;
                            dir.ShowDialog();
                        }
                        break;

                    case "GraphicsHardware":
                        // RenderOptions.ProcessRenderMode is a WPF setting for the whole process.
                        // Default allows hardware rendering, and SoftwareOnly in the later case
                        // forces software rendering for every window.
                        RenderOptions.ProcessRenderMode = RenderMode.Default;
                        // Both property names are raised so that bindings showing the graphics
                        // mode and its index refresh after the mode changes.
                        SpannerApp.CallPropertyChanged("GraphicsMode");
                        SpannerApp.CallPropertyChanged("GraphicsModeIndex");
                        break;

                    case "GraphicsHardware60s":
                        // The timed hardware mode is handled by HardwareFor60s, which takes no
                        // argument here.
                        HardwareFor60s();
                        break;

                    case "GraphicsSoftware":
                        RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
                        SpannerApp.CallPropertyChanged("GraphicsMode");
                        SpannerApp.CallPropertyChanged("GraphicsModeIndex");
                        break;

                    case "ImageFolderProcess":
                        // Keeps one image-processing window open at a time. An existing one is
                        // brought forward; otherwise a new one is created.
                        if (Application.Current.Windows.OfType<MassImageFunctions>().Count() > 0)
                        {
                            Application.Current.Windows.OfType<MassImageFunctions>().First().Activate();
                        }
                        else
                        {
                            MassImageFunctions massImageWindow = new MassImageFunctions();
                            // Show, not ShowDialog, so this window is modeless and no Owner is
                            // set. The main window stays usable while it is open.
                            massImageWindow.Show();
                        }
                        break;
                    
                    case "ImageErrors":
                        SpannerApp.ImageErrorCheck();
                        break;

                    case "ImageSearchMethods":
                        // The dialog is built with SpannerApp, and the Owner is set in the object
                        // initializer before it is shown.
                        new ImageSearchMethodsX(SpannerApp) { Owner = this }.ShowDialog();
                        break;
                    
                    case "ImagesOnOff":
                        if (SpannerApp.SelectedDocument != null)
                        {
                            // Toggles image display on the selected document. A second click
                            // restores the previous state.
                            SpannerApp.SelectedDocument.ShowImages = !SpannerApp.SelectedDocument.ShowImages;
                        }
                        break;
                    
                    case "ImportPlans":
                        if (SpannerApp.SelectedDocument != null)
                        {
                            SpannerApp.SelectedDocument.ImportPlanograms();
                        }
                        break;

                    case "HighlightCalculatedMeasure":
                        if (SpannerApp.SelectedDocument != null && e.OriginalSource is MenuItem && ((MenuItem)e.OriginalSource).DataContext is CalculatedMeasureObj)
                        {
                            // The measure object from DataContext is applied as a planogram
                            // highlight, and the last argument is passed as null.
                            SpannerApp.SelectedDocument.HighlightCalculatedMeasure((CalculatedMeasureObj)((MenuItem)e.OriginalSource).DataContext, "Planogram", null);
                        }
                        break;

                    case "HighlightClashes":
                        if (SelectedPlanogramNotNull)
                        {
                            // Like ExportPSA, this is gated on a selected planogram but runs on
                            // the selected document.
                            SpannerApp.SelectedDocument.HighlightClashes("Planogram");
                        }
                        break;

                    case "HighlightDemandSegment":
                        if (SelectedPlanogramNotNull)
                        {
                            // The three substitution cases below call the same static Highlight
                            // method and differ only in the mode string: "Circle", "Data" or
                            // "Substitutes".
                            DemandSegmentHighlight.Highlight(SpannerApp.SelectedDocument, "Planogram");
                        }
                        break;

                    case "HighlightSubstitutionCircle":
                        if (SelectedPlanogramNotNull)
                        {
                            SubstitutionHighlight.Highlight(SpannerApp.SelectedDocument, "Circle");
                        }
                        break;
                    
                    case "HighlightSubstitutionData":
                        if (SelectedPlanogramNotNull)
                        {
                            SubstitutionHighlight.Highlight(SpannerApp.SelectedDocument, "Data");
                        }
                        break;

                    case "HighlightSubstitutes":
                        if (SelectedPlanogramNotNull)
                        {
                            SubstitutionHighlight.Highlight(SpannerApp.SelectedDocument, "Substitutes");
                        }
                        break;

                    case "HighlightClassification":
                        if (e.OriginalSource is MenuItem)
                        {
                            MenuItem mi = e.OriginalSource as MenuItem;
                            if (mi.DataContext is string && SpannerApp.SelectedDocument != null)
                            {
                                // The classification heading to highlight is the clicked item's
                                // DataContext string.
                                SpannerApp.SelectedDocument.HighlightClassification((string)mi.DataContext, "Planogram");
                            }
                        }
                        break;

                    case "HighlightDaysCover":
                        if (SpannerApp.SelectedDocument != null)
                        {
                            // Passing NaN for all three numbers is the plain days-cover highlight.
                            // The two variants below pass the fixed values 0, 3.5, 0.5 and 0, 7.0,
                            // 1.0.
                            SpannerApp.SelectedDocument.HighlightDaysCover(Double.NaN, Double.NaN, Double.NaN, "Planogram");
                        }
                        break;

                    case "HighlightDaysCover035":
                        if (SpannerApp.SelectedDocument != null)
                        {
                            SpannerApp.SelectedDocument.HighlightDaysCover(0, 3.5, 0.5, "Planogram");
                        }
                        break;

                    case "HighlightDaysCover07":
                        if (SpannerApp.SelectedDocument != null)
                        {
                            SpannerApp.SelectedDocument.HighlightDaysCover(0, 7.0, 1.0, "Planogram");
                        }
                        break;

                    case "HighlightInventoryModel":
                        if (SpannerApp.SelectedDocument != null)
                        {
                            SpannerApp.SelectedDocument.HighlightInventoryModel("Planogram");
                        }
                        break;

                    case "HighlightMerchandisingStyle":
                        if (SpannerApp.SelectedDocument != null)
                        {
                            // HighlightMerchandisngStyle is called by that exact spelling.
                            SpannerApp.SelectedDocument.HighlightMerchandisngStyle("Planogram");
                        }
                        break;

                    case "HighlightNone":
                        if (SpannerApp.SelectedDocument != null)
                        {
                            // Removes whatever highlight the other Highlight cases applied to the
                            // document.
                            SpannerApp.SelectedDocument.ClearHighlight();
                        }
                        break;

                    case "HighlightProductFilter":
                        if (SpannerApp.SelectedDocument != null)
                        {
                            SpannerApp.SelectedDocument.HighlightProductFilter("Planogram");
                        }
                        break;

                    case "HighlightProperty":
                        if (SpannerApp.SelectedDocument != null)
                        {
                            SpannerApp.SelectedDocument.HighlightProperty();
                        }
                        break;

                    case "HiResPositions":
                        if (SelectedPlanogramNotNull)
                        {
                            SelectedPlanogram.ExportHiResPositions();
                        }
                        break;

                    case "HiResPositionsSelected":
                        if (SelectedPlanogramNotNull)
                        {
                            // Unlike HiResPositions above, only the selected objects are exported.
                            SelectedPlanogram.ExportHiResPositionsForSelectedObjects();
                        }
                        break;

                    case "Help":
                        // Prepare the process to run
                        ProcessStartInfo start = new ProcessStartInfo();
                        // ProcessStartInfo, start and the other locals declared directly in a case
                        // section share the whole switch block's scope. Their names must therefore
                        // differ from those in every other section, which is why dialog variables
                        // such as dlgcl, dlg and se all have distinct names.
                        start.FileName = SpannerApp.HelpLink;
                        // UseShellExecute must be true so that the link opens through the shell
                        // with its associated handler. In .NET Core and later the default is
                        // false, which would try to run it as an executable.
                        start.UseShellExecute = true;
                        System.Diagnostics.Process.Start(start);
                        break;

                    case "ImagesPositionsOnly":
                        if (SpannerApp.SelectedDocument != null)
                        {
                            // The flag separates two modes. false here loads position images, and
                            // true in "MissingImagesPositionsOnly" loads only the missing ones.
                            SpannerApp.SelectedDocument.LoadImagesForPositionsOnly(false);
                        }
                        break;

                    case "ImagesMissingProductsOnly":
                        if (SpannerApp.SelectedDocument != null)
                        {
                            SpannerApp.SelectedDocument.LoadMissingProductImages();
                        }
                        break;

                    case "ImageString":
                        // Image code is made only for a selected object that is not a position and
                        // has at least one image. Positions and objects without images are
                        // skipped.
                        if (SelectedObject != null && SelectedObject.typeIndex != PhysicalObj.TypeIndexPosition && SelectedObject.ImagesDictionary().Count > 0)
                        {
                            SelectedObject.MakeImageCode();
                        }
                        // Returns instead of breaking. The effect is the same because nothing
                        // follows the switch.
                        return;
                    
                    case "ImportFixture":
                        ImportFixtureTemplate();
                        break;

                    case "ImportSubstituteData":
                        if (SpannerApp.SelectedDocument != null)
                        {
                            SpannerApp.SelectedDocument.ImportSubstituteData();
                        }
                        break;

                    case "LabelsContent":
                        {
                            string selContent;
                            MenuItem mi = e.OriginalSource as MenuItem;
                            if (mi == null) { break; }
                            selContent = mi.DataContext as string;
                            if (selContent == null) { break; }
                            // The labelling content is the clicked item's DataContext string. Any
                            // other DataContext ends the case.
                            SpannerApp.ChangePositionLabelling(selContent);
                        }
                        break;

                    case "JoinImagesToVideo":
                        JoinImagesIntoVideo();
                        break;

                    case "LabelsDisplay 1":
                    case "LabelsDisplay 2":
                    case "LabelsDisplay 3":
                    case "LabelsDisplay 4":
                        // As with fitting backgrounds, the tag digit counts from 1, so
                        // "LabelsDisplay 4" sets index 3.
                        SpannerApp.PositionLabelDisplayIndex = System.Convert.ToInt32(menuTag.Split(" ")[1]) - 1;
                        break;

                    case "Language":
                        ChooseLanguage dlgcl = new ChooseLanguage();
                        dlgcl.Owner = this;
                        dlgcl.ShowDialog();
                        break;

                    case "LoadMissingShapes":
                        SpannerApp.LoadMissingShapes();
                        break;

                    case "LoadedShapes":
                        // The viewer is given SpannerApp and opens regardless of whether a
                        // document is selected.
                        ShapesViewer dlg = new ShapesViewer(this.SpannerApp);
                        dlg.Owner = this;
                        dlg.ShowDialog();
                        break;

                    case "Manage Images":
                        if (SpannerApp.SelectedDocument != null)
                        {
                            ConsolidateImages ci = new ConsolidateImages(SpannerApp.SelectedDocument);
                            ci.Owner = this;
                            ci.ShowDialog();
                        }
                        break;

                    case "ManageLicences":
                        if (Spanner2.Properties.Settings.Default.licencing == 0) // Multiple user managed
                        {
                            MultiLicencesX lX = new MultiLicencesX();
                            lX.Owner = this;
                            lX.ShowDialog();
                        }
                        else
                        {
                            // In the other licensing mode, the dialog opens only if its isOK flag
                            // is set after construction. Otherwise nothing is shown.
                            ManageLicences ml = new ManageLicences(this.SpannerApp);
                            ml.Owner = this;
                            if (ml.isOK)
                            {
                                ml.ShowDialog();
                            }
                        }
                        break;

                    case "Manage Substitutes":
                        if (SpannerApp.SelectedDocument != null)
                        {
                            MenuItem mi = e.OriginalSource as MenuItem;
                            if (mi == null) { break; }
                            string subsEntry = mi.DataContext as string;
                            if (subsEntry == null) { break; }
                            // IndexOf gives -1 when the clicked entry is not in the document's
                            // Substitutes, and that value is passed to the dialog as is.
                            ManageSubstituteData msd = new ManageSubstituteData(SpannerApp.SelectedDocument.Substitutes.IndexOf(subsEntry));
                            msd.Owner = this;
                            msd.ShowDialog();
                        }
                        break;

                    case "Merch Style To Unit":
                    case "Merch Style To Tray":
                    case "Merch Style To Case":
                    case "Merch Style To Other":
                        if (SelectedPlanogramNotNull)
                        {
                            // Every tag here has four words, so sets[3] is the style. "Merch Style
                            // To Tray" splits into Merch, Style, To, Tray and passes "Tray".
                            string[] sets = menuTag.Split(" ");
                            if (sets.Length != 4)
                                break;
                            SelectedPlanogram.ChangeAllPositionsMerchStyle(sets[3]);
                        }
                        break;

                    case "MergeProducts":
                        {
                            // Merging needs at least two products. Both this count and the
                            // dialog's own DocumentProducts count must exceed one before it is
                            // shown.
                            if (SpannerApp.SelectedDocument == null || SpannerApp.SelectedDocument.Products.Count <= 1)
                            {
                                break;
                            }
                            MergeProducts mp = new MergeProducts(SpannerApp.SelectedDocument);
                            mp.Owner = this;
                            if (mp.DocumentProducts.Count > 1)
                            {
                                mp.ShowDialog();
                            }
                        }
                        break;

                    case "MissingImagesPositionsOnly":
                        if (SpannerApp.SelectedDocument != null)
                        {
                            SpannerApp.SelectedDocument.LoadImagesForPositionsOnly(true);
                        }
                        break;

                    case "MultiEdit":
                        if (SelectedPlanogramNotNull)
                        {
                            // Repeats the planogram's last recorded action.
                            SelectedPlanogram.RepeatLastDoing();
                        }
                        break;

                    case "Fittings Up":
                    case "Fittings Down":
                    case "MoveAllFittings":
                        // The Tag read here comes from the clicked item under "Move All Fittings",
                        // so "Fittings Up" or "Fittings Down" passes its own tag text as the direction.
                        if (e.OriginalSource is MenuItem && ((MenuItem)e.OriginalSource).Tag is string && SelectedPlanogramNotNull)
                        {
                            // MoveAllFittings receives the clicked item's Tag text, not menuTag,
                            // although both come from the same item when it is the original
                            // source.
                            SelectedPlanogram.MoveAllFittings((string)((MenuItem)e.OriginalSource).Tag);
                        }
                        break;

                    case "NewAnimation":
                        // The animation is added to SpannerApp.SelectedDocument, with the
                        // SelectedPlanogram check as the only guard.
                        if (SelectedPlanogram != null)
                        {
                            SpannerApp.SelectedDocument.AddAnimation();
                        }
                        break;

                    case "NewBar":
                        // These fixture-adding cases take an int from Item2 of a Tuple<string,
                        // int> in the clicked element's DataContext. Pattern variables declared in
                        // if conditions share the switch block's scope, so each case uses a
                        // different variable name.
                        if (SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.SelectedPlanogram != null && e.OriginalSource is FrameworkElement && ((FrameworkElement)e.OriginalSource).DataContext is Tuple<string, int> tplStringString)
                        {
                            // Item2 is passed to the planogram's add method, and Item1 is not
                            // used.
                            SpannerApp.SelectedDocument.SelectedPlanogram.AddBar(tplStringString.Item2);
                        }
                        break;

                    case "NewBay":
                        if (SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.SelectedPlanogram != null && e.OriginalSource is FrameworkElement && ((FrameworkElement)e.OriginalSource).DataContext is Tuple<string, int> tplStringInt)
                        {
                            SpannerApp.SelectedDocument.SelectedPlanogram.AddBay(tplStringInt.Item2);
                        }
                        break;

                    case "NewChest":
                        if (SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.SelectedPlanogram != null && e.OriginalSource is FrameworkElement && ((FrameworkElement)e.OriginalSource).DataContext is Tuple<string, int> tplStringMultiple)
                        {
                            SpannerApp.SelectedDocument.SelectedPlanogram.AddChest(tplStringMultiple.Item2);
                        }
                        break;

                    case "New Curved Shelf":
                        if (SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.SelectedPlanogram != null && e.OriginalSource is FrameworkElement && ((FrameworkElement)e.OriginalSource).DataContext is Tuple<string, int> tplStringMultipline1)
                        {
                            SpannerApp.SelectedDocument.SelectedPlanogram.AddCurvedShelf(tplStringMultipline1.Item2);
                        }
                        break;

                    case "New Display Table":
                        if (SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.SelectedPlanogram != null && e.OriginalSource is FrameworkElement && ((FrameworkElement)e.OriginalSource).DataContext is Tuple<string, int> tplStringMultipline)
                        {
                            SpannerApp.SelectedDocument.SelectedPlanogram.AddDisplayTable(tplStringMultipline.Item2);
                        }
                        break;

                    case "New Pallet":
                        if (SelectedPlanogramNotNull && e.OriginalSource is FrameworkElement && ((FrameworkElement)e.OriginalSource).DataContext is Tuple<string, int> tplStringMultiplePL)
                        {
                            // Uses SelectedPlanogram and SelectedPlanogramNotNull rather than the
                            // document path used by the other fixture cases.
                            SelectedPlanogram.AddPallet(tplStringMultiplePL.Item2);
                        }
                        break;

                    case "NewDocument":
                        SpannerApp.AddNewDocument();
                        break;

                    case "NewPegboard":
                        if (SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.SelectedPlanogram != null && e.OriginalSource is FrameworkElement && ((FrameworkElement)e.OriginalSource).DataContext is Tuple<string, int> tplStringIntml)
                        {
                            SpannerApp.SelectedDocument.SelectedPlanogram.AddPegboard(tplStringIntml.Item2);
                        }
                        break;

                    case "NewProductLibraryInterface":
                        AddNewProductLibrary();
                        break;

                    case "NewSalesDataInterface":
                        SpannerApp.AddNewSalesDataInterface();
                        break;

                    case "NewShelf":
                        if (SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.SelectedPlanogram != null && e.OriginalSource is FrameworkElement && ((FrameworkElement)e.OriginalSource).DataContext is Tuple<string, int> tplStringIntl)
                        {
                            SpannerApp.SelectedDocument.SelectedPlanogram.AddShelf(tplStringIntl.Item2);
                            // After a shelf is added, focus moves to the main tab control. This is
                            // the only fixture case that does so.
                            TabControl_Main.Focus();
                        }
                        break;

                    case "NewPlanogram":
                        AddNewPlanogram();
                        break;

                    case "NewPointOfSale":
                        if (SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.SelectedPlanogram != null && e.OriginalSource is FrameworkElement && ((FrameworkElement)e.OriginalSource).DataContext is Tuple<string, int> tplStringInt1)
                        {
                            SpannerApp.SelectedDocument.SelectedPlanogram.AddPointOfSale(tplStringInt1.Item2);
                        }
                        break;

                    case "NewProduct":
                    if (SpannerApp.SelectedDocument != null)
                    {
                        // Both arguments are null, so the product is added without any preset data
                        // from this handler.
                        SpannerApp.SelectedDocument.AddProduct(null, null);
                    }
                    break;

                    case "NewTable":
                        SpannerApp.AddNewTable();
                        break;

                    case "NumberFormat":
                        if (SpannerApp.SelectedDocument != null)
                        {
                            MenuItem mi = e.OriginalSource as MenuItem;
                            if ( mi == null) { break; }
                            // The clicked item's Tag pairs a measure with a number format. The
                            // format is assigned to the measure before anything is refreshed.
                            Tuple<MeasureObj, NumberFormatObj> tpl = mi.Tag as Tuple<MeasureObj, NumberFormatObj>;
                            if (tpl == null) { break; }
                            tpl.Item1.SelectedNumberFormat = tpl.Item2;
                            // After the format change, the navigator sales data is refreshed,
                            // sales are predicted again, and the report and product matrix are
                            // refreshed where shown, in that order.
                            SpannerApp.SelectedDocument.RefreshNavigatorSalesData();
                            SpannerApp.SelectedDocument.PredictSales();
                            SpannerApp.RefreshReportIfShown();
                            SpannerApp.RefeshProductMatrixIfShown();
                        }
                        break;

                    case "OpenDocument":
                        OpenDocument();
                        break;

                    case "OpenLocalAppData":
                        // Opens Explorer on the Spanner folder under the user's local application
                        // data path.
                        Process.Start("explorer", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Spanner");
                        break;

                    case "OpenProductLibrary":
                        // Product library cases use the sender's logical Parent menu item, whose
                        // Tag holds the library interface chosen in the menu.
                        if (sender is MenuItem && ((MenuItem)sender).Parent is MenuItem)
                        {
                            MenuItem parentMI = (MenuItem)((MenuItem)sender).Parent as MenuItem;
                            // With exactly one configured library it is used directly, without
                            // reading the parent Tag. This branch also needs a selected document.
                            if (SpannerApp.ProductLibraries.Count == 1 && SpannerApp.SelectedDocument != null)
                            {
                                SpannerApp.OpenProductLibrary(SpannerApp.ProductLibraries.First());
                                break;
                            }
                            if (parentMI.Tag is ProductLibraryInterfaceObj && SpannerApp.SelectedDocument != null)
                            {
                                SpannerApp.OpenProductLibrary((ProductLibraryInterfaceObj)parentMI.Tag);
                            }
                        }
                        break;

                    case "OpenPLNX":
                        SpannerApp.OpenPLNX();
                        break;

                    case "OpenPSA":
                        SpannerApp.OpenPSA();
                        break;

                    case "OpenSalesDataInterface":
                        if (sender is MenuItem && ((MenuItem)sender).Parent is MenuItem)
                        {
                            MenuItem parentMI = (MenuItem)((MenuItem)sender).Parent as MenuItem;
                            // The sales interface comes from the parent menu's Tag, and a selected
                            // document must exist before it is opened.
                            if (parentMI.Tag is SalesDataInterfaceObj && SpannerApp.SelectedDocument != null)
                            {
                                SpannerApp.OpenSalesDataInterface((SalesDataInterfaceObj)parentMI.Tag);
                            }
                        }
                        break;

                    case "Paste":
                        // Paste runs only when a document is open and the application clipboard
                        // holds at least one item.
                        if (SpannerApp.SelectedDocument != null && SpannerApp.SpannerClipboard.Count > 0)
                        {
                            SpannerApp.PasteSpannerClipboard();
                        }
                        break;

                    case "Planogram Automation":
                        if (SpannerApp.SelectedDocument != null && e.OriginalSource is MenuItem && ((MenuItem)e.OriginalSource).DataContext is string)
                        {
                            // The automation file path is the clicked item's DataContext string,
                            // read by the selected document.
                            SpannerApp.SelectedDocument.ReadPlanogramAutomationFile((string)((MenuItem)e.OriginalSource).DataContext);
                        }
                        break;

                    case "PlanogramsDetails":
                        if (SpannerApp.SelectedDocument != null)
                        {
                            SpannerApp.SelectedDocument.EditPlanogramsDetails();
                        }
                        break;

                    case "PlanogramToAutomation":
                        if (SelectedPlanogramNotNull)
                        {
                            SelectedPlanogram.AutomationCode();
                        }
                        break;

                    case "PlanogramToPreset":
                        if (SelectedPlanogramNotNull)
                        {
                            SelectedPlanogram.CreatePlanogramPreset();
                        }
                        break;

                    case "Position Labels Hide":
                    case "Position Labels Show":
                    case "Position Labels Hide on Images":
                        // Maps the three tags to visibility indices: "Position Labels Hide" gives
                        // -1, "Position Labels Hide on Images" gives 0, and "Position Labels Show"
                        // gives 1.
                        SpannerApp.PositionLabelVisibilityIndex = menuTag == "Position Labels Hide" ? -1 : (menuTag == "Position Labels Hide on Images" ? 0 : 1);
                        break;

                    case "PresetPlanogram":
                        if (SpannerApp.SelectedDocument != null && e.OriginalSource is MenuItem && ((MenuItem)e.OriginalSource).DataContext is Tuple<string, int> tplStringInt2)
                        {
                            // The preset index is Item2 of the clicked item's Tuple<string, int>,
                            // and the preset is added to the document as a new planogram.
                            SpannerApp.SelectedDocument.AddPresetPlanogram(tplStringInt2.Item2);
                        }
                        break;

                    case "Product Image Search":
                    case "Positions Product Image Search":
                        if (SpannerApp.SelectedDocument != null)
                        {
                            // Both tags share one search. Only "Positions Product Image Search"
                            // starts with "Positions", so it passes true and the other passes
                            // false.
                            SpannerApp.SelectedDocument.ProductByProductSearch(menuTag.StartsWith("Positions"));
                        }
                        break;

                    case "ProductLibraryExportNewEdit":
                        if (SpannerApp.SelectedDocument != null && sender is MenuItem && ((MenuItem)sender).Parent is MenuItem)
                        {
                            MenuItem parentMI = (MenuItem)((MenuItem)sender).Parent as MenuItem;
                            if (SpannerApp.ProductLibraries.Count == 1)
                            {
                                // The three library cases that follow use the same rule: a single
                                // library is used without a menu choice; otherwise the parent
                                // item's Tag picks one.
                                ChangesToProductLibrary.ExportNewEdited(SpannerApp.SelectedDocument, SpannerApp.ProductLibraries.First());
                                break;
                            }
                            if (parentMI.Tag is ProductLibraryInterfaceObj && SpannerApp.SelectedDocument != null)
                            {
                                ChangesToProductLibrary.ExportNewEdited(SpannerApp.SelectedDocument, (ProductLibraryInterfaceObj)parentMI.Tag);
                            }
                        }
                        break;

                    case "ProductLibraryGetAll":
                        if (SpannerApp.SelectedDocument != null && sender is MenuItem && ((MenuItem)sender).Parent is MenuItem)
                        {
                            MenuItem parentMI = (MenuItem)((MenuItem)sender).Parent as MenuItem;
                            if (SpannerApp.ProductLibraries.Count == 1 && SpannerApp.SelectedDocument != null)
                            {
                                SpannerApp.SelectedDocument.ProductLibraryGetAll(SpannerApp.ProductLibraries.First());
                                break;
                            }
                            if (parentMI.Tag is ProductLibraryInterfaceObj && SpannerApp.SelectedDocument != null)
                            {
                                SpannerApp.SelectedDocument.ProductLibraryGetAll((ProductLibraryInterfaceObj)parentMI.Tag);
                            }
                        }
                        break;

                    case "ProductLibrarySendAll":
                        if (SpannerApp.SelectedDocument != null && sender is MenuItem && ((MenuItem)sender).Parent is MenuItem)
                        {
                            MenuItem parentMI = (MenuItem)((MenuItem)sender).Parent as MenuItem;
                            if (SpannerApp.ProductLibraries.Count == 1 && SpannerApp.SelectedDocument != null)
                            {
                                SpannerApp.SelectedDocument.ProductLibrarySendAll(SpannerApp.ProductLibraries.First());
                                break;
                            }
                            if (parentMI.Tag is ProductLibraryInterfaceObj && SpannerApp.SelectedDocument != null)
                            {
                                SpannerApp.SelectedDocument.ProductLibrarySendAll((ProductLibraryInterfaceObj)parentMI.Tag);
                            }
                        }
                        break;

                    case "ProductLibraryUpdate":
                        if (SpannerApp.SelectedDocument != null && sender is MenuItem && ((MenuItem)sender).Parent is MenuItem)
                        {
                            MenuItem parentMI = (MenuItem)((MenuItem)sender).Parent as MenuItem;
                            if (SpannerApp.ProductLibraries.Count == 1 && SpannerApp.SelectedDocument != null)
                            {
                                SpannerApp.SelectedDocument.ProductLibraryUpdate(SpannerApp.ProductLibraries.First());
                                break;
                            }
                            if (parentMI.Tag is ProductLibraryInterfaceObj && SpannerApp.SelectedDocument != null)
                            {
                                SpannerApp.SelectedDocument.ProductLibraryUpdate((ProductLibraryInterfaceObj)parentMI.Tag);
                            }
                        }
                        break;

                    // The range tools tag launches the assortment tools; no document check is made
                    // here.
                    case "RangeTools":
                        LaunchAssortmentTools();
                        break;

                    case "RecentFiles":
                        if (e.OriginalSource is MenuItem && ((MenuItem)e.OriginalSource).DataContext is Tuple<string, string>)
                        {
                            Tuple<string, string> tpl = ((MenuItem)e.OriginalSource).DataContext as Tuple<string, string>;
                            // The recent-file tuple's Item2 is the path. Opening is attempted
                            // first, and the entry is removed from the recent list only if the
                            // file is then not found on disk.
                            SpannerApp.OpenDocument(tpl.Item2);
                            if (!File.Exists(tpl.Item2))
                            {
                                SpannerApp.RemoveFromRecentFiles(tpl.Item2);
                            }
                        }
                        break;

                    case "ReDraw":
                        if (SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.SelectedPlanogram != null)
                        {
                            SpannerApp.SelectedDocument.SelectedPlanogram.ReDraw();
                        }
                        break;

                    case "Redo":
                        if (SpannerApp.SelectedDocument != null && e.OriginalSource is MenuItem && ((MenuItem)e.OriginalSource).DataContext is DoingObj)
                        {
                            ((DoingObj)((MenuItem)e.OriginalSource).DataContext).Redo();
                        }
                        break;

                    case "ReLabel":
                        // Labelling is loaded before the relabel, so ReLabel works with the
                        // freshly loaded settings.
                        SpannerApp.LoadLabelling();
                        SpannerApp.ReLabel();
                        break;

                    case "ReLoadImages":
                        if (SpannerApp.SelectedDocument != null)
                        {
                            SpannerApp.SelectedDocument.ReLoadProductImages();
                        }
                        break;

                    case "Remove Demand Model":
                        if (SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.DemandModel != null)
                        {
                            // Removal is recorded the same way as a model change. The current
                            // model is kept as referenceObject1, and referenceObject2 is null as
                            // the new state.
                            SpannerApp.SelectedDocument.AddAndDo(new DoingObj(SpannerApp.SelectedDocument)
                            {
                                doingAction = "Delete Demand Model",
                                referenceObject1 = SpannerApp.SelectedDocument.DemandModel,
                                referenceObject2 = null,
                            });
                        }
                        break;

                    case "RemoveUnUsedProducts":
                        if (SpannerApp.SelectedDocument != null)
                        {
                            SpannerApp.SelectedDocument.RemoveUnusedProducts();
                        }
                        break;

                    case "RunAutomation":
                        // Accepts any FrameworkElement as the original source, so buttons as well
                        // as menu items can run an automation held in their DataContext.
                        if (e.OriginalSource is FrameworkElement)
                        {
                            FrameworkElement fe = e.OriginalSource as FrameworkElement;
                            if (fe == null) { break; }
                            AutomationObj automation = fe.DataContext as AutomationObj;
                            if (automation == null) { break; }
                            SpannerApp.RunAutomation(automation);
                        }
                        break;

                    case "SalesDataInterfaceLoad":
                        if (sender is MenuItem && ((MenuItem)sender).Parent is MenuItem)
                        {
                            MenuItem parentMI = (MenuItem)((MenuItem)sender).Parent as MenuItem;
                            if (parentMI.Tag is SalesDataInterfaceObj && SpannerApp.SelectedDocument != null)
                            {
                                // Loads from the interface held in the parent menu item's Tag, and
                                // only while a document is selected.
                                SpannerApp.LoadFromSalesDataInterface((SalesDataInterfaceObj)parentMI.Tag);
                            }
                        }
                        break;

                    case "Saved Classifications Import":
                        if (SpannerApp.SelectedDocument != null && SpannerApp.SelectedDocument.Products.Count > 0)
                        {
                            // The direct cast expects the original source to be a MenuItem. Any
                            // other source throws, and the catch sends the exception to
                            // ProcessError.
                            StringStringObj sso = ((MenuItem)e.OriginalSource).DataContext as StringStringObj;
                            if (sso == null)
                            {
                                break;
                            }
                            // The saved entry's String2 is split on "|", and each "<pipe>" marker
                            // is then turned back into a literal pipe inside its part.
                            List<string> headings = sso.String2.Split("|", StringSplitOptions.None).Select(s => s.Replace("<pipe>", "|")).ToList();
                            // Fewer than seven parts ends the case. With exactly seven, the first
                            // part is dropped and six headings go on to the import.
                            if (headings.Count <= 6)
                            {
                                break;
                            }
                            headings.RemoveAt(0);
                            // Only the construction runs; the ClassificationImport instance is not
                            // kept.
                            new ClassificationImport(headings, SpannerApp.SelectedDocument);
                        }
                        break;
                    
                    case "SaveDocument":
                        if (SpannerApp.SelectedDocument != null)
                        {
                            // A document with no file path goes through the window's
                            // WriteOutDocumentFile, the same call that "SaveAs" always uses. A
                            // document with a path saves itself to that path.
                            if (string.IsNullOrEmpty(SpannerApp.SelectedDocument.filePath))
                            {
                                WriteOutDocumentFile();
                            }
                            else
                            {
                                SpannerApp.SelectedDocument.WriteOutDocumentFile();
                            }
                        }
                        break;

                    case "SaveAs":
                        if (SpannerApp.SelectedDocument != null)
                        {
                            WriteOutDocumentFile();
                        }
                        break;

                    case "SavePlanImageHiResSelected":
                        if (SelectedPlanogramNotNull && SelectedPlanogram.SelectedObjects.Count > 0)
                        {
                            // The image is framed by the bounding box of all non-null drawings of
                            // the selected objects: the smallest X, the largest X plus Width, the
                            // smallest Y and the largest Y plus Height. Drawings at X 10 width 20
                            // and X 50 width 5 give edges 10 and 55. With no drawings, Min throws
                            // and the catch takes over.
                            SpannerApp.SaveImage(SelectedPlanogram.FrontOnDrawingsImage(4096, null, SelectedPlanogram.SelectedObjects.SelectMany(obj => obj.NonNullDrawings).Min(fod => fod.X), SelectedPlanogram.SelectedObjects.SelectMany(obj => obj.NonNullDrawings).Max(fod => fod.X + fod.Width), SelectedPlanogram.SelectedObjects.SelectMany(obj => obj.NonNullDrawings).Min(fod => fod.Y), SelectedPlanogram.SelectedObjects.SelectMany(obj => obj.NonNullDrawings).Max(fod => fod.Y + fod.Height)));
                        }
                        break;

                    case "Save Viewpoint":
                        if (SelectedPlanogramNotNull)
                        {
                            SelectedPlanogram.SaveViewPoint();
                        }
                        break;

                    case "SelectClashGroupAll":
                    case "SelectClashGroupKey":
                        // The clash group comes from the sender's DataContext: the key object is
                        // Item1 and the others are in Item2. The selection is always cleared
                        // first.
                        if (sender as FrameworkElement != null && ((FrameworkElement)sender).DataContext is Tuple<PhysicalObj, ObservableCollection<PhysicalObj>> clashGroup && SelectedPlanogram != null)
                        {
                            SelectedPlanogram.DeSelectAll();
                            SelectedPlanogram.SelectObject(clashGroup.Item1);
                            // "SelectClashGroupKey" stops after selecting the key object. The
                            // "All" tag then adds every object in the group.
                            if (menuTag == "SelectClashGroupAll")
                            {
                                foreach (PhysicalObj clashObj in clashGroup.Item2)
                                {
                                    SelectedPlanogram.SelectObject(clashObj);
                                }
                            }
                        }
                        break;

                    case "SelectDataContext":
                        if (sender as FrameworkElement != null && ((FrameworkElement)sender).DataContext is PhysicalObj && SelectedPlanogram != null)
                        {
                            SelectedPlanogram.DeSelectAll();
                            SelectedPlanogram.SelectObject((PhysicalObj)((FrameworkElement)sender).DataContext);
                        }
                        break;

                    case "SelectDisAppear":
                        if (e.OriginalSource is MenuItem && ((MenuItem)e.OriginalSource).DataContext as PointOfSaleObj != null)
                        {
                            // Selection is made on the point of sale's own planogram, which may
                            // not be the currently selected one.
                            PointOfSaleObj pos = ((MenuItem)e.OriginalSource).DataContext as PointOfSaleObj;
                            pos.Planogram.DeSelectAll();
                            pos.Planogram.SelectObject(pos);
                        }
                        break;

                    case "SelectFitting":
                        // Reads the sender's DataContext, not the original source's, and selects
                        // the fitting on the fitting's own planogram after clearing it.
                        if (sender is MenuItem && ((MenuItem)sender).DataContext is FittingObj)
                        {
                            ((FittingObj)((MenuItem)sender).DataContext).Planogram.DeSelectAll();
                            ((FittingObj)((MenuItem)sender).DataContext).Planogram.SelectObject((FittingObj)((MenuItem)sender).DataContext);
                        }
                        break;

                    case "SelectItem1Item2":
                    case "SelectItem1":
                    case "SelectItem2":
                        // Needs a Button sender whose DataContext is a pair of clashing objects.
                        // The inner switch reuses menuTag to choose one, the other, or both.
                        if (sender is Button && ((Button)sender).DataContext is Tuple<PhysicalObj, PhysicalObj> && SelectedPlanogram != null)
                        {
                            Tuple<PhysicalObj, PhysicalObj> clashTpl = ((Button)sender).DataContext as Tuple<PhysicalObj, PhysicalObj>;
                            switch (menuTag)
                            {
                                case "SelectItem1":
                                    SelectedPlanogram.DeSelectAll();
                                    SelectedPlanogram.SelectObject(clashTpl.Item1);
                                    break;

                                case "SelectItem2":
                                    SelectedPlanogram.DeSelectAll();
                                    SelectedPlanogram.SelectObject(clashTpl.Item2);
                                    break;

                                case "SelectItem1Item2":
                                    SelectedPlanogram.DeSelectAll();
                                    SelectedPlanogram.SelectObject(clashTpl.Item1);
                                    SelectedPlanogram.SelectObject(clashTpl.Item2);
                                    break;
                            }
                        }
                        break;

                    case "Facings":
                    case "Spread Even":
                    case "Right to Left":
                    case "Left to Right":
                    case "Manual":
                        // The tag text itself is the flow name, so "Spread Even" passes "Spread
                        // Even". Planograms without fittings are skipped.
                        if (SelectedPlanogramNotNull && SelectedPlanogram.Fittings.Count > 0)
                        {
                            SelectedPlanogram.SetAllFittingsFlow(menuTag);
                        }
                        break;

                    case "ScreenGrab3D":
                        ScreenGrab3D();
                        break;

                    case "SetAllBays":
                        if (e.OriginalSource is MenuItem && ((MenuItem)e.OriginalSource).DataContext is Tuple<string, int> && SelectedPlanogramNotNull)
                        {
                            SelectedPlanogram.SetAllBays(((Tuple<string, int>)((MenuItem)e.OriginalSource).DataContext).Item2);
                        }
                        break;

                    case "Settings":
                        SettingsEditor se = new SettingsEditor(this.SpannerApp);
                        se.Owner = this;
                        se.ShowDialog();
                        break;

                    case "SavePlanImage":
                        // Tag-to-argument map for saved images: plain is (0, 0), HiRes is (1, 0),
                        // HiResShading is (1, 1), UltraHiRes is (2, 0) and UltraHiResShading is
                        // (2, 1). The snapshot cases below use the same pairs.
                        SavePlanogramImage(0, 0.0);
                        break;

                    case "SavePlanImageHiRes":
                        SavePlanogramImage(1, 0.0);
                        break;

                    case "SavePlanImageHiResShading":
                        SavePlanogramImage(1, 1.0);
                        break;

                    case "SavePlanImageUltraHiRes":
                        SavePlanogramImage(2, 0);
                        break;

                    case "SavePlanImageUltraHiResShading":
                        SavePlanogramImage(2, 1);
                        break;

                    case "SharePointSync":
                        SpannerApp.SynchroniseSharePoint();
                        break;

                    case "Snapshot":
                        TakeSnapshot(0, 0.0);
                        break;

                    case "SnapshotHiRes":
                        TakeSnapshot(1, 0.0);
                        break;

                    case "SnapshotHiResSelected":
                        if (SelectedPlanogramNotNull && SelectedPlanogram.SelectedObjects.Count > 0)
                        {
                            // Uses the same selection bounding box as
                            // "SavePlanImageHiResSelected", but places the image on the system
                            // clipboard instead of saving it.
                            System.Windows.Clipboard.SetImage(SelectedPlanogram.FrontOnDrawingsImage(4096, null, SelectedPlanogram.SelectedObjects.SelectMany(obj => obj.NonNullDrawings).Min(fod => fod.X), SelectedPlanogram.SelectedObjects.SelectMany(obj => obj.NonNullDrawings).Max(fod => fod.X + fod.Width), SelectedPlanogram.SelectedObjects.SelectMany(obj => obj.NonNullDrawings).Min(fod => fod.Y), SelectedPlanogram.SelectedObjects.SelectMany(obj => obj.NonNullDrawings).Max(fod => fod.Y + fod.Height)));
                        }
                        break;

                    case "SnapshotHiResShading":
                        TakeSnapshot(1, 1.0);
                        break;

                    case "SnapshotUltraHiRes":
                        TakeSnapshot(2, 0.0);
                        break;

                    case "SnapshotUltraHiResShading":
                        TakeSnapshot(2, 1.0);
                        break;

                    case "SupportEmail":
                        SpannerApp.SendSupportEmail();
                        break;

                    case "SVG":
                        // The SVG source follows the visible tab. The front view, report and graph
                        // are tested in that order, and a tab without a matching selection copies
                        // nothing.
                        if (TabItem_FrontView.IsSelected && SelectedPlanogramNotNull)
                        {
                            SpannerFunctions.SVGToClipboard(SelectedPlanogram.SVG(false));
                        }
                        else if (TabItem_Report.IsSelected && SpannerApp.focusTable != null)
                        {
                            SpannerFunctions.SVGToClipboard(SpannerApp.focusTable.SVG());
                        }
                        else if (TabItem_Graph.IsSelected && SpannerApp.SelectedGraph != null)
                        {
                            SpannerFunctions.SVGToClipboard(GetChartAsSvg());
                        }
                        break;

                    case "Synchronise":
                        // false is passed as the only argument. "SharePointSync" above calls a
                        // separate synchronise method.
                        SpannerApp.Synchronise(false);
                        break;

                    case "TestAIX":
                        {
                            AITestX x = new AITestX();
                            x.Owner = this;
                            x.ShowDialog();
                        }
                        break;

                    case "Undo":
                        if (SpannerApp.SelectedDocument != null && e.OriginalSource is MenuItem && ((MenuItem)e.OriginalSource).DataContext is DoingObj)
                        {
                            ((DoingObj)((MenuItem)e.OriginalSource).DataContext).Undo();
                        }
                        break;

                    case "VisualExportPPT":
                    case "VisualExportPDF":
                        // An export in the clicked item's DataContext runs directly. Otherwise the
                        // tag's type is used, but only when exactly one export of that type
                        // exists; with none or several, nothing runs.
                        if (e.OriginalSource is MenuItem && ((MenuItem)e.OriginalSource).DataContext is VisualExportObj)
                        {
                            ((VisualExportObj)((MenuItem)e.OriginalSource).DataContext).Export();
                        }
                        else if (menuTag == "VisualExportPPT" && SpannerApp.VisualExports.Where(ve => ve.Type == "PPT").Count() == 1)
                        {
                            SpannerApp.VisualExports.Where(ve => ve.Type == "PPT").First().Export();
                        }
                        else if (menuTag == "VisualExportPDF" && SpannerApp.VisualExports.Where(ve => ve.Type == "PDF").Count() == 1)
                        {
                            SpannerApp.VisualExports.Where(ve => ve.Type == "PDF").First().Export();
                        }
                        break;

                    case "vrPlanograms":
                        // The VR dialog opens only when Licence is above zero.
                        if (SpannerApp.Licence > 0)
                        {
                            {
                                VRPlanograms vr = new VRPlanograms();
                                vr.Owner = this;
                                vr.ShowDialog();
                                // After the modal dialog closes, the main window is activated so
                                // that it returns to the foreground.
                                this.Activate();
                            }
                        }
                        break;

                    case "YAxisShape":
                        {
                            // No document check is made here, so the dialog receives whatever
                            // SelectedDocument holds, including null.
                            YAxisShape xUpdate = new YAxisShape(SpannerApp.SelectedDocument);
                            xUpdate.Owner = this;
                            xUpdate.ShowDialog();
                        }
                        break;
                }
            }
        }
        catch (Exception exception)
        {
            // Every exception from the dispatch ends here. It is passed to ProcessError, and the
            // handler returns normally.
            SpannerApp.ProcessError(exception);
        }
    }
}
